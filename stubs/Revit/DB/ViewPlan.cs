// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ViewPlan : View
    {
        public Level GenLevel { get; set; }
        public PlanViewRange ViewRange { get; set; } = new PlanViewRange();
        public PlanViewRange GetViewRange() => ViewRange;
    }
}
