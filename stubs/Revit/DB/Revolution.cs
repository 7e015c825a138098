// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Revolution : GenericForm
    {
        public CurveArrArray Profile { get; internal set; }
        public Line Axis { get; internal set; }
    }
}
