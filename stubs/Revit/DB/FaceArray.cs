// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _items = new();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Face get_Item(int index) => _items[index];
        public void Append(Face item) => _items.Add(item);

        public IEnumerator<Face> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        private readonly List<Face> _faces = new();
    }
}
