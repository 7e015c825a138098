// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    public class RebarShape : ElementType
    {
        public RebarStyle RebarStyle { get; set; }
        public RebarShapeDefinition Definition { get; set; }
        public IList<Curve> BrowserCurves { get; set; } = new List<Curve>();

        public RebarShapeDefinition GetRebarShapeDefinition() => Definition;
        public IList<Curve> GetCurvesForBrowser() => BrowserCurves;
    }
}
