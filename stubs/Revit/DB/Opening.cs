// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Opening : Element
    {
        public bool IsRectBoundary { get; set; }
        public IList<XYZ> BoundaryRect { get; set; } = new List<XYZ>();
        public CurveArray BoundaryCurves { get; set; } = new CurveArray();
        public Element Host { get; set; }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var pts = BoundaryCurves?.Select(c => c.GetEndPoint(0)).ToList();
            return pts == null || pts.Count == 0 ? null
                : new BoundingBoxXYZ { Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)) };
        }
    }
}
