// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>The pieces of a curve inside a solid.</summary>
    public class SolidCurveIntersection
    {
        private readonly List<Curve> _segments;
        public SolidCurveIntersection(IEnumerable<Curve> segments) { _segments = segments.ToList(); }
        public int SegmentCount => _segments.Count;
        public Curve GetCurveSegment(int index) => _segments[index];
    }
}
