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
        /// <summary>Stand-in: the element's geometry (solids) as a test or creation method gives it.</summary>
        public GeometryElement Geometry { get; set; }
        public GeometryElement get_Geometry(Options options) => Geometry;
        /// <summary>Stand-in: a box a test sets; otherwise the box of the element's solids (or of a bar's bars).</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (BoundingBox != null) return BoundingBox;
            if (this is Structure.Rebar r) return r.BarsBoundingBox();
            var pts = (Geometry ?? new GeometryElement()).OfType<Solid>().SelectMany(s => s.Edges.SelectMany(e => e.Tessellate())).ToList();
            if (pts.Count == 0) return null;
            return new BoundingBoxXYZ { Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)) };
        }
    }
}
