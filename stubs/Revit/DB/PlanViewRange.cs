// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class PlanViewRange
    {
        private readonly Dictionary<PlanViewPlane, ElementId> _niveles = new();
        private readonly Dictionary<PlanViewPlane, double> _desfases = new();
        public ElementId GetLevelId(PlanViewPlane planViewPlane) => _niveles.TryGetValue(planViewPlane, out var id) ? id : ElementId.InvalidElementId;
        public void SetLevelId(PlanViewPlane planViewPlane, ElementId levelId) => _niveles[planViewPlane] = levelId;
        public double GetOffset(PlanViewPlane planViewPlane) => _desfases.TryGetValue(planViewPlane, out var d) ? d : 0.0;
        public void SetOffset(PlanViewPlane planViewPlane, double offset) => _desfases[planViewPlane] = offset;
    }
}
