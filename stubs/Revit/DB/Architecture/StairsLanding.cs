// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Architecture
{
    public class StairsLanding : Element
    {
        /// <summary>Stand-in: the plan outline a test gives the landing.</summary>
        public CurveLoop Footprint { get; set; }
        public CurveLoop GetFootprintBoundary() => Footprint ?? throw new Exceptions.InvalidOperationException("The landing has no footprint.");
        public ElementId StairsId { get; set; } = ElementId.InvalidElementId;
        public Stairs GetStairs() => Document?.GetElement(StairsId) as Stairs;
    }
}
