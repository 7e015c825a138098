// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class BoundarySegment
    {
        public BoundarySegment(Curve curve, ElementId elementId, ElementId linkElementId) { _curve = curve; ElementId = elementId; LinkElementId = linkElementId; }
        private readonly Curve _curve;
        public ElementId ElementId { get; }
        public ElementId LinkElementId { get; }
        public Curve GetCurve() => _curve;
        public BoundarySegment() { }
        /// <summary>Stand-in only: the curve of the segment.</summary>
        public Curve Curve { get; set; }
    }
}
