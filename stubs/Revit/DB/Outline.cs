// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }

        public bool Intersects(Outline other, double tolerance) =>
            MinimumPoint.X <= other.MaximumPoint.X + tolerance && MaximumPoint.X >= other.MinimumPoint.X - tolerance
            && MinimumPoint.Y <= other.MaximumPoint.Y + tolerance && MaximumPoint.Y >= other.MinimumPoint.Y - tolerance
            && MinimumPoint.Z <= other.MaximumPoint.Z + tolerance && MaximumPoint.Z >= other.MinimumPoint.Z - tolerance;
    }
}
