// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
using System.IO;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A document holds its elements by id. Add is the stand-in's way in (creation methods and tests
    /// call it); Delete takes them out; transactions snapshot the set to roll back.
    /// </summary>
    public class Document
    {
        private readonly Dictionary<long, Element> _elements = new();
        private long _next = 1000;
        internal int OpenTransactions;
        private bool _cerrado;

        public string Title { get; set; } = "Proyecto";
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsModifiable => OpenTransactions > 0;
        public bool IsValidObject => !_cerrado;

        /// <summary>Every element the document holds, in the order they were added.</summary>
        public IEnumerable<Element> Elements => _elements.Values;

        public T Add<T>(T element) where T : Element
        {
            if (element.Document == this && Contains(element)) return element;
            element.Id = new ElementId(_next++);
            element.UniqueId = Guid.NewGuid().ToString();
            element.Document = this;
            _elements[element.Id.Value] = element;
            return element;
        }

        public bool Contains(Element element) => _elements.TryGetValue(element.Id.Value, out var e) && ReferenceEquals(e, element);

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        public ICollection<ElementId> Delete(ElementId id)
        {
            var gone = new List<ElementId>();
            if (_elements.Remove(id.Value)) gone.Add(id);
            return gone;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids) => ids.ToList().SelectMany(Delete).ToList();

        public void Regenerate() { }

        private FamilyManager _familyManager;
        private FamilyItemFactory _familyCreate;

        public FamilyManager FamilyManager => IsFamilyDocument ? _familyManager ??= new FamilyManager(this) : null;
        public FamilyItemFactory FamilyCreate => IsFamilyDocument ? _familyCreate ??= new FamilyItemFactory(this) : null;

        /// <summary>Saves a family document as a small JSON file: its name, types and their values.</summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (File.Exists(filepath) && options?.OverwriteExistingFile != true) throw new Exceptions.InvalidOperationException("The file already exists.");
            var fm = FamilyManager;
            var tipos = fm?.Types.Select(t => new System.Text.Json.Nodes.JsonObject
            {
                ["nombre"] = t.Name,
                ["valores"] = new System.Text.Json.Nodes.JsonObject(t.Values.Select(kv => KeyValuePair.Create(kv.Key.Definition.Name, (System.Text.Json.Nodes.JsonNode)System.Text.Json.Nodes.JsonValue.Create(kv.Value?.ToString())))),
            }).ToArray() ?? Array.Empty<System.Text.Json.Nodes.JsonObject>();
            var raiz = new System.Text.Json.Nodes.JsonObject { ["titulo"] = Title, ["tipos"] = new System.Text.Json.Nodes.JsonArray(tipos), ["elementos"] = _elements.Count };
            File.WriteAllText(filepath, raiz.ToJsonString());
            PathName = filepath;
            Title = Path.GetFileNameWithoutExtension(filepath);
        }

        public bool Close(bool saveModified)
        {
            if (_cerrado) throw new Exceptions.InvalidOperationException("The document is already closed.");
            _cerrado = true;
            return true;
        }

        /// <summary>Loads a family saved by SaveAs: a Family and one FamilySymbol per type.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            if (!File.Exists(filename)) return false;
            var raiz = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(filename));
            string nombre = Path.GetFileNameWithoutExtension(filename);
            if (Elements.OfType<Family>().Any(f => f.Name == nombre)) return false;
            family = Add(new Family { Name = nombre });
            foreach (var t in raiz?["tipos"]?.AsArray() ?? new System.Text.Json.Nodes.JsonArray())
            {
                var simbolo = Add(new FamilySymbol { Name = t?["nombre"]?.GetValue<string>() ?? nombre, Family = family });
                // The type's values, as SaveAs wrote them.
                foreach (var kv in t?["valores"]?.AsObject() ?? new System.Text.Json.Nodes.JsonObject())
                    simbolo.AddParameter(kv.Key, double.TryParse(kv.Value?.GetValue<string>(), out double d) ? d : kv.Value?.GetValue<string>());
            }
            return true;
        }

        /// <summary>What a roll back restores: the elements and the joins.</summary>
        internal sealed record Estado(Dictionary<long, Element> Elementos, List<(ElementId Cutting, ElementId Cut)> Uniones);
        internal Estado Snapshot() => new(new(_elements), Joins.ToList());
        internal void Restore(Estado snapshot)
        {
            _elements.Clear();
            foreach (var kv in snapshot.Elementos) _elements[kv.Key] = kv.Value;
            Joins.Clear();
            Joins.AddRange(snapshot.Uniones);
        }

        public ApplicationServices.Application Application { get; set; } = new ApplicationServices.Application();
        public View ActiveView { get; set; }
        public BindingMap ParameterBindings { get; } = new BindingMap();
        /// <summary>Stand-in only: the warnings a test sets.</summary>
        public List<FailureMessage> Warnings { get; } = new();
        public IList<FailureMessage> GetWarnings() => Warnings.ToList();
        /// <summary>Stand-in only: geometry joins, the cutting element first.</summary>
        internal List<(ElementId Cutting, ElementId Cut)> Joins { get; } = new();
        public SiteLocation SiteLocation { get; set; } = new SiteLocation();
        public ProjectLocation ActiveProjectLocation { get; set; }
        private Creation.Document _create;
        public Creation.Document Create => _create ??= new Creation.Document(this);
        public ProjectInfo ProjectInformation { get; set; }
        /// <summary>Stand-in only: the default type id per group (tests set them).</summary>
        public Dictionary<ElementTypeGroup, ElementId> TiposPorDefecto { get; } = new();
        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) => TiposPorDefecto.TryGetValue(defaultTypeId, out var id) ? id : ElementId.InvalidElementId;
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);
        public Architecture.Room GetRoomAtPoint(XYZ point) => Elements.OfType<Architecture.Room>().FirstOrDefault(r => r.get_BoundingBox(null) is BoundingBoxXYZ b && point.X >= b.Min.X && point.X <= b.Max.X && point.Y >= b.Min.Y && point.Y <= b.Max.Y && point.Z >= b.Min.Z && point.Z <= b.Max.Z);
        public Architecture.Room GetRoomAtPoint(XYZ point, Phase phase) => GetRoomAtPoint(point);
        private Family _ownerFamily;
        public Family OwnerFamily => IsFamilyDocument ? _ownerFamily ??= Add(new Family()) : null;
        public void ExportImage(ImageExportOptions options) => throw new NotSupportedException("Image export renders views in the host; the stand-in has no renderer.");
        public bool LoadFamilySymbol(string filename, string name, out FamilySymbol symbol) { symbol = null; return false; }
        /// <summary>Joins the forms of a family: every form after the first cuts the first (stand-in).</summary>
        public void CombineElements(CombinableElementArray members)
        {
            if (members == null || members.Count < 2) throw new Exceptions.ArgumentException("Two or more elements are needed.");
            foreach (var m in members.Skip(1)) Joins.Add((m.Id, members[0].Id));
        }
        /// <summary>Stand-in only: the default type of each group, as a test sets it.</summary>
        public Dictionary<ElementTypeGroup, ElementId> DefaultTypes { get; } = new();
        private Settings _settings;
        public Settings Settings => _settings ??= new Settings(this);
        /// <summary>The stand-in has no printer or DWG writer.</summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options) => throw new NotSupportedException("The stand-in exports no PDF.");
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options) => throw new NotSupportedException("The stand-in exports no DWG.");
        public List<Phase> Fases { get; } = new();
        public PhaseArray Phases { get { var a = new PhaseArray(); a.AddRange(Fases); return a; } }
        /// <summary>Stand-in only: the default family type of each category, as a test sets it.</summary>
        public Dictionary<long, ElementId> DefaultFamilyTypes { get; } = new();
        public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId) => DefaultFamilyTypes.TryGetValue(familyCategoryId.Value, out var id) ? id : ElementId.InvalidElementId;
        /// <summary>Stand-in only: the family document each family opens to, as a test gives it.</summary>
        public Dictionary<ElementId, Document> FamilyDocuments { get; } = new();
        public Document EditFamily(Family loadedFamily) =>
            FamilyDocuments.TryGetValue(loadedFamily.Id, out var d) ? d : FamilyDocuments[loadedFamily.Id] = new Document { IsFamilyDocument = true };
    }
}
