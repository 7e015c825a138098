// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ViewPlan : View
    {
        public Level GenLevel { get; set; }
        public PlanViewRange ViewRange { get; set; } = new PlanViewRange();
        public PlanViewRange GetViewRange() => ViewRange;
        public void SetViewRange(PlanViewRange newViewRange) => ViewRange = newViewRange;
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
            => document.Add(new ViewPlan { TypeId = viewFamilyTypeId, GenLevel = document.GetElement(levelId) as Level, LevelId = levelId, ViewType = ViewType.FloorPlan });
    }
}
