// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ViewPlan : View
    {
        public Level GenLevel { get; set; }
        private PlanViewRange _range = new PlanViewRange();
        public PlanViewRange GetViewRange() => _range;
        public void SetViewRange(PlanViewRange newViewRange) => _range = newViewRange;
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
            => document.Add(new ViewPlan { TypeId = viewFamilyTypeId, GenLevel = document.GetElement(levelId) as Level, LevelId = levelId, ViewType = ViewType.FloorPlan });
    }
}
