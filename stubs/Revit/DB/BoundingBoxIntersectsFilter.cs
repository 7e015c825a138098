// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>Passes elements whose bounding box meets the outline.</summary>
    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline _outline;
        public BoundingBoxIntersectsFilter(Outline outline) { _outline = outline; }
        public override bool PassesFilter(Element element)
        {
            var b = element.get_BoundingBox(null);
            XYZ mn = _outline.MinimumPoint, mx = _outline.MaximumPoint;
            return b != null && b.Min.X <= mx.X && b.Max.X >= mn.X && b.Min.Y <= mx.Y && b.Max.Y >= mn.Y && b.Min.Z <= mx.Z && b.Max.Z >= mn.Z;
        }
    }
}
