// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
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

        public string Title { get; set; } = "Proyecto";
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsModifiable => OpenTransactions > 0;
        public bool IsValidObject => true;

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

        internal Dictionary<long, Element> Snapshot() => new(_elements);
        internal void Restore(Dictionary<long, Element> snapshot)
        {
            _elements.Clear();
            foreach (var kv in snapshot) _elements[kv.Key] = kv.Value;
        }

        public Autodesk.Revit.Creation.Document Create => new Autodesk.Revit.Creation.Document(this);
        public ApplicationServices.Application Application { get; set; } = new ApplicationServices.Application();

        /// <summary>Family files can't be read off the host: nothing is loaded.</summary>
        public bool LoadFamily(string filename, out Family family) { family = null; return false; }
        public bool LoadFamilySymbol(string filename, string name, out FamilySymbol symbol) { symbol = null; return false; }
    }
}
