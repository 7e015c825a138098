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
        public BoundingBoxXYZ BoundingBox { get; set; }
        public GeometryElement Geometry { get; set; }

        /// <summary>The box the element was given, else the box of its solids.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (BoundingBox != null || Geometry == null) return BoundingBox;
            var boxes = Geometry.OfType<Solid>().Select(s => s.GetBoundingBox()).ToList();
            if (boxes.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
                Max = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z))
            };
        }

        public GeometryElement get_Geometry(Options options) => Geometry;

        private readonly Dictionary<Guid, ExtensibleStorage.Entity> _entities = new();
        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) =>
            schema != null && _entities.TryGetValue(schema.GUID, out var e) ? e : new ExtensibleStorage.Entity();
        public void SetEntity(ExtensibleStorage.Entity entity) => _entities[entity.Schema.GUID] = entity;

        public bool Pinned { get; set; }

        /// <summary>The elements that depend on this one: those it hosts (their HostId is its id) and passing the filter.</summary>
        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            Document?.Elements.Where(e => e is Structure.Rebar r && r.HostId == Id && (filter == null || filter.PassesFilter(e))).Select(e => e.Id).ToList() ?? new List<ElementId>();
    }
}
