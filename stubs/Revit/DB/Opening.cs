// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Opening : Element
    {
        public bool IsRectBoundary { get; set; }
        public IList<XYZ> BoundaryRect { get; set; } = new List<XYZ>();
        public CurveArray BoundaryCurves { get; set; } = new CurveArray();
    }
}
