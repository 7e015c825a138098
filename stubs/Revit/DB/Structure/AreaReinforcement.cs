// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    public class AreaReinforcement : Element
    {
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
        public XYZ Direction { get; set; } = XYZ.BasisX;
        public List<ElementId> CurveIds { get; } = new();
        public ElementId GetHostId() => HostId;
        public IList<ElementId> GetBoundaryCurveIds() => CurveIds.ToList();
    }
}
