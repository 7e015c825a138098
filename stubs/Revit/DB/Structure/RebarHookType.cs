// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    public class RebarHookType : ElementType
    {
        public double HookAngle { get; set; }
        public double StraightLineMultiplier { get; set; }
        public RebarStyle Style { get; set; }
    }
}
