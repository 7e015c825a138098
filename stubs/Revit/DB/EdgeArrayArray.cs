// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class EdgeArrayArray : IEnumerable<EdgeArray>
    {
        private readonly List<EdgeArray> _items = new();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public EdgeArray get_Item(int index) => _items[index];
        public void Append(EdgeArray item) => _items.Add(item);

        public IEnumerator<EdgeArray> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        [System.Runtime.CompilerServices.IndexerName("Elemento")]
        public EdgeArray this[int index] => _items[index];
        private readonly List<EdgeArray> _loops = new();
    }
}
