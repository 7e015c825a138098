// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>The planes of a plan view: each one a level and an offset (ft) above it.</summary>
    public class PlanViewRange
    {
        private readonly Dictionary<PlanViewPlane, (ElementId Level, double Offset)> _planos = new();
        public double GetOffset(PlanViewPlane plane) => _planos.TryGetValue(plane, out var p) ? p.Offset : 0.0;
        public void SetOffset(PlanViewPlane plane, double offset) => _planos[plane] = (GetLevelId(plane), offset);
        public ElementId GetLevelId(PlanViewPlane plane) => _planos.TryGetValue(plane, out var p) ? p.Level : ElementId.InvalidElementId;
        public void SetLevelId(PlanViewPlane plane, ElementId levelId) => _planos[plane] = (levelId, GetOffset(plane));
        /// <summary>A copy, as the host hands out: edits reach the view only through SetViewRange.</summary>
        internal PlanViewRange Copia() { var c = new PlanViewRange(); foreach (var p in _planos) c._planos[p.Key] = p.Value; return c; }
    }
}
