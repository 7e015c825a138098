// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// An element of a document. It holds its parameters plainly; Document.Add gives it its id.
    /// </summary>
    public class Element : IDisposable
    {
        private readonly List<Parameter> _parameters = new();
        private string _name = "";

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = "";
        public Document Document { get; internal set; }
        public virtual string Name { get => _name; set => _name = value ?? ""; }
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        public bool IsValidObject => Document != null && Document.Contains(this);
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;

        public ParameterSet Parameters { get { var s = new ParameterSet(); s.AddRange(_parameters); return s; } }

        public virtual ElementId GetTypeId() => TypeId;
        public virtual ElementId ChangeTypeId(ElementId typeId) { TypeId = typeId; return typeId; }

        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter parameterId) => _parameters.FirstOrDefault(p => p.BuiltIn == parameterId);
        public Parameter get_Parameter(Guid guid) => _parameters.FirstOrDefault(p => p.GUID == guid);
        public Parameter get_Parameter(Definition definition) => _parameters.FirstOrDefault(p => p.Definition.Name == definition?.Name);

        /// <summary>Stand-in only: gives the element a parameter (tests and creation methods use it).</summary>
        public Parameter AddParameter(Parameter parameter) { parameter.Element = this; _parameters.Add(parameter); return parameter; }
        public Parameter AddParameter(string name, object value) => AddParameter(new Parameter(name, value));
        public Parameter AddParameter(BuiltInParameter parameterId, object value) => AddParameter(new Parameter(parameterId, value));

        public void Dispose() { }
        public override string ToString() => $"{GetType().Name} {Id} {Name}";

        public Location Location { get; set; }

        /// <summary>The box of its location: a point, or the ends of its curve.</summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (Location is LocationPoint p) return new BoundingBoxXYZ { Min = p.Point, Max = p.Point };
            if (Location is not LocationCurve { Curve: { } c }) return null;
            XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1);
            return new BoundingBoxXYZ { Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)), Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)) };
        }
    }
}
