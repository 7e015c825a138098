// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    public class Rebar : Element
    {
        /// <summary>Stand-in only: the centerline of the first bar and the transform of each bar position.</summary>
        public List<Curve> Centerline { get; set; } = new();
        public List<Transform> Positions { get; set; } = new() { Transform.Identity };
        public ElementId ShapeId { get; set; } = ElementId.InvalidElementId;
        public int NumberOfBarPositions => Positions.Count;
        public bool DoesBarExistAtPosition(int barPosition) => barPosition >= 0 && barPosition < Positions.Count;
        public ElementId GetShapeId() => ShapeId;
        public IList<Curve> GetTransformedCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius, MultiplanarOption multiplanarOption, int barPositionIndex) => Centerline.Select(c => c.CreateTransformed(Positions[barPositionIndex])).ToList();
        public ElementId GetHostId() => HostId;
    }
}
