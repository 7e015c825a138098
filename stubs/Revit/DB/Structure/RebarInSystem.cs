// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    public class RebarInSystem : Element
    {
        public ElementId GetHostId() => HostId;
        public double TotalLength { get; set; }
        public int Quantity { get; set; } = 1;
        public ElementId SystemId { get; set; } = ElementId.InvalidElementId;
        public List<Curve> Centerline { get; set; } = new();
        public List<Transform> Positions { get; set; } = new() { Transform.Identity };
        public int NumberOfBarPositions => Positions.Count;
        public bool DoesBarExistAtPosition(int barPosition) => barPosition >= 0 && barPosition < Positions.Count;
        public Transform GetBarPositionTransform(int barPositionIndex) => Positions[barPositionIndex];
        /// <summary>
        /// GetCenterlineCurves ignores its three flags and always returns a copy of Centerline,
        /// unlike Revit, where suppressHooks drops the hook segments.
        /// </summary>
        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius) => Centerline.ToList();
        public Dictionary<ElementId, bool> UnobscuredIn { get; } = new();
        public void SetUnobscuredInView(View view, bool unobscured) => UnobscuredIn[view.Id] = unobscured;
    }
}
