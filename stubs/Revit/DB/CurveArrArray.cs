// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class CurveArrArray : IEnumerable<CurveArray>
    {
        private readonly List<CurveArray> _items = new();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public CurveArray get_Item(int index) => _items[index];
        public void Append(CurveArray item) => _items.Add(item);

        public IEnumerator<CurveArray> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        private readonly List<CurveArray> _loops = new();
    }
}
