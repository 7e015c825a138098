// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> _items = new();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Curve get_Item(int index) => _items[index];
        public void Append(Curve item) => _items.Add(item);

        public IEnumerator<Curve> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        private readonly List<Curve> _curves = new();
    }
}
