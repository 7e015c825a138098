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
        public virtual BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (BoundingBox != null || Caja != null) return BoundingBox ?? Caja;
            var boxes = get_Geometry(null).OfType<Solid>().Where(s => s.Volume > 0).Select(s => s.GetBoundingBox()).ToList();
            if (boxes.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
                Max = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z))
            };
        }

        public GeometryElement get_Geometry(Options options) => Geometry ?? new GeometryElement(BuildGeometry());

        private readonly Dictionary<Guid, ExtensibleStorage.Entity> _entities = new();
        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) =>
            schema != null && _entities.TryGetValue(schema.GUID, out var e) ? e : new ExtensibleStorage.Entity();
        public void SetEntity(ExtensibleStorage.Entity entity) => _entities[entity.Schema.GUID] = entity;
        /// <summary>Stand-in only: the element's solids, as a test or a creation method gives them.</summary>
        public List<GeometryObject> Geometria { get; } = new();
        /// <summary>Stand-in only: the geometry get_Geometry hands out (creation methods build theirs).</summary>
        protected internal virtual IEnumerable<GeometryObject> BuildGeometry() => Geometria;
        /// <summary>Stand-in only: the same list as Geometria.</summary>
        public List<GeometryObject> GeometryObjects => Geometria;
        /// <summary>Stand-in only: volume (ft³) of each material the element is made of.</summary>
        public Dictionary<ElementId, double> MaterialVolumes { get; } = new();
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => returnPaintMaterials ? new List<ElementId>() : MaterialVolumes.Keys.ToList();
        public double GetMaterialVolume(ElementId materialId) => MaterialVolumes.TryGetValue(materialId, out var v) ? v : 0.0;
        /// <summary>Stand-in only: the element's extent in model coordinates (null: no geometry).</summary>
        public BoundingBoxXYZ Caja { get; set; }
        public IList<ElementId> GetDependentElements(ElementFilter filter) => Document == null ? new List<ElementId>() : Document.Elements.Where(e => e.HostId == Id).Select(e => e.Id).ToList();
        /// <summary>Stand-in only: the element that hosts this one.</summary>
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
        public IList<Guid> GetEntitySchemaGuids() => _entities.Keys.ToList();
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public bool Pinned { get; set; }
        public bool CanBeHidden(View view) => view != null && Category != null && !(this is View);
        public bool IsHidden(View view) => view != null && view.IsElementHidden(Id);
        public virtual GeometryObject GetGeometryObjectFromReference(Reference reference) => reference?.Objeto;
        public ElementId AssemblyInstanceId { get; set; } = ElementId.InvalidElementId;
    }
}
