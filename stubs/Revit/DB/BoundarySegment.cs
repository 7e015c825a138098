// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class BoundarySegment
    {
        public BoundarySegment() { }
        public BoundarySegment(Curve curve, ElementId elementId, ElementId linkElementId) { Curve = curve; ElementId = elementId; LinkElementId = linkElementId; }
        /// <summary>Stand-in only: the curve of the segment.</summary>
        public Curve Curve { get; set; }
        public Curve GetCurve() => Curve;
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;
        public ElementId LinkElementId { get; set; } = ElementId.InvalidElementId;
    }
}
