// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class SolidCurveIntersection
    {
        private readonly List<Curve> _segments;

        public SolidCurveIntersection(IEnumerable<Curve> segments) { _segments = segments.ToList(); }

        public int SegmentCount => _segments.Count;
        public Curve GetCurveSegment(int index) => _segments[index];
        internal SolidCurveIntersection(List<Curve> segments) { _segments = segments; }
        /// <summary>Stand-in only: the curve that was intersected (segment extents are in its parameters).</summary>
        internal Curve Curva { get; set; }
        public CurveExtents GetCurveSegmentExtents(int index) =>
            new CurveExtents(Curva.Project(_segments[index].GetEndPoint(0)).Parameter, Curva.Project(_segments[index].GetEndPoint(1)).Parameter);
    }
}
