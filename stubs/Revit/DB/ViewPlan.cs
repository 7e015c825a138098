// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ViewPlan : View
    {
        public ElementId GenLevelId { get; private set; } = ElementId.InvalidElementId;

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
            => document.Add(new ViewPlan { TypeId = viewFamilyTypeId, GenLevelId = levelId });
        public PlanViewRange ViewRange { get; set; } = new PlanViewRange();
        public PlanViewRange GetViewRange() => ViewRange;
        public void SetViewRange(PlanViewRange newViewRange) => ViewRange = newViewRange;
    }
}
