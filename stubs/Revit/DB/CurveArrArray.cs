// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class CurveArrArray : IEnumerable<CurveArray>
    {
        private readonly List<CurveArray> _loops = new();
        public int Size => _loops.Count;
        public void Append(CurveArray loop) => _loops.Add(loop);
        public IEnumerator<CurveArray> GetEnumerator() => _loops.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
