// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public double BaseOffset { get; set; }
        public double UnboundedHeight { get; set; }
    }
}
