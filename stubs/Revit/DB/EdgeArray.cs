// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> _items = new();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Edge get_Item(int index) => _items[index];
        public void Append(Edge item) => _items.Add(item);

        public IEnumerator<Edge> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        private readonly List<Edge> _edges = new();
    }
}
