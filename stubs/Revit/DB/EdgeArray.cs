// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> _edges = new();
        public int Size => _edges.Count;
        public void Append(Edge edge) => _edges.Add(edge);
        public IEnumerator<Edge> GetEnumerator() => _edges.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
