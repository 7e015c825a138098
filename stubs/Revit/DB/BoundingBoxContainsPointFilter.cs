// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class BoundingBoxContainsPointFilter : ElementFilter
    {
        public BoundingBoxContainsPointFilter(XYZ point, double tolerance) { Point = point; Tolerance = tolerance; }
        public XYZ Point { get; }
        public double Tolerance { get; }
        public override bool PassesFilter(Element element)
        {
            var b = element.get_BoundingBox(null);
            return b != null && Point.X >= b.Min.X - Tolerance && Point.X <= b.Max.X + Tolerance && Point.Y >= b.Min.Y - Tolerance
                && Point.Y <= b.Max.Y + Tolerance && Point.Z >= b.Min.Z - Tolerance && Point.Z <= b.Max.Z + Tolerance;
        }
    }
}
