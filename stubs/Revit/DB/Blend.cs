// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Blend : GenericForm
    {
        public CurveArray BottomProfile { get; internal set; }
        public CurveArray TopProfile { get; internal set; }
    }
}
