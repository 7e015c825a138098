// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    public class RebarInSystem : Element
    {
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetHostId() => HostId;
        public double TotalLength { get; set; }
        public int Quantity { get; set; } = 1;
        public Dictionary<ElementId, bool> UnobscuredIn { get; } = new();
        public void SetUnobscuredInView(View view, bool unobscured) => UnobscuredIn[view.Id] = unobscured;
    }
}
