// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ConnectorSet : IEnumerable<Connector>
    {
        private readonly List<Connector> _items = new();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Insert(Connector connector) => _items.Add(connector);

        public IEnumerator<Connector> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
