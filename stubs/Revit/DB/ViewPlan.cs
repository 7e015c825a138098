// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ViewPlan : View
    {
        public ElementId GenLevelId { get; private set; } = ElementId.InvalidElementId;

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
            => document.Add(new ViewPlan { TypeId = viewFamilyTypeId, GenLevelId = levelId });
        public PlanViewRange ViewRange { get; set; } = new PlanViewRange();
        public PlanViewRange GetViewRange() => ViewRange.Copia();
        /// <summary>Refuses planes out of order (top clip below the cut, bottom clip above it, depth above the
        /// bottom clip), each plane at its level's elevation plus its offset; the view keeps its range.</summary>
        public void SetViewRange(PlanViewRange newViewRange)
        {
            double Cota(PlanViewPlane p) => (((Document?.GetElement(newViewRange.GetLevelId(p)) ?? Document?.GetElement(GenLevelId)) as Level)?.Elevation ?? 0) + newViewRange.GetOffset(p);
            if (Cota(PlanViewPlane.TopClipPlane) < Cota(PlanViewPlane.CutPlane) || Cota(PlanViewPlane.BottomClipPlane) > Cota(PlanViewPlane.CutPlane)
                || Cota(PlanViewPlane.ViewDepthPlane) > Cota(PlanViewPlane.BottomClipPlane))
                throw new Exceptions.ArgumentException("The view range planes are out of order.");
            ViewRange = newViewRange.Copia();
        }
    }
}
