// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline _outline;
        public BoundingBoxIntersectsFilter(Outline outline) { _outline = outline; }
        public override bool PassesFilter(Element element) => element.get_BoundingBox(null) is BoundingBoxXYZ b && b.Min.X <= _outline.MaximumPoint.X && b.Max.X >= _outline.MinimumPoint.X && b.Min.Y <= _outline.MaximumPoint.Y && b.Max.Y >= _outline.MinimumPoint.Y && b.Min.Z <= _outline.MaximumPoint.Z && b.Max.Z >= _outline.MinimumPoint.Z;
    }
}
