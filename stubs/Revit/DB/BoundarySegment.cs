// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class BoundarySegment
    {
        /// <summary>Stand-in only: the curve of the segment.</summary>
        public Curve Curve { get; set; }
        public Curve GetCurve() => Curve;
    }
}
