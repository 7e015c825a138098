// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class PolyLine : GeometryObject
    {
        private readonly List<XYZ> _points;
        public PolyLine(IEnumerable<XYZ> points) { _points = points.ToList(); }
        public int NumberOfCoordinates => _points.Count;
        public IList<XYZ> GetCoordinates() => _points.ToList();
    }
}
