// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Extrusion : GenericForm
    {
        public CurveArrArray Profile { get; internal set; }
        public double StartOffset => get_Parameter(BuiltInParameter.EXTRUSION_START_PARAM).AsDouble();
        public double EndOffset => get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM).AsDouble();
    }
}
