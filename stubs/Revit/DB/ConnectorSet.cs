// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ConnectorSet : List<Connector>
    {
        public int Size => Count;
        private readonly List<Connector> _items = new();
        public bool IsEmpty => _items.Count == 0;
        public void Insert(Connector connector) => _items.Add(connector);

        public IEnumerator<Connector> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
