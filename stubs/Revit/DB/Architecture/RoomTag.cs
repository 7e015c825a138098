// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Architecture
{
    public class RoomTag : SpatialElementTag
    {
        public ElementId RoomId { get; set; } = ElementId.InvalidElementId;
    }
}
