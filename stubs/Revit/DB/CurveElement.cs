// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class CurveElement : Element
    {
        public Curve GeometryCurve { get; set; }
        public Element LineStyle { get; set; }
        public CurveElementType CurveElementType { get; set; } = CurveElementType.ModelCurve;
    }
}
