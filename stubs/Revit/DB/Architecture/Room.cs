// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public double Area { get; set; }
        public double BaseOffset { get; set; }
        public double UnboundedHeight { get; set; }
        public Level Level => Document?.GetElement(LevelId) as Level;
        /// <summary>Stand-in only: the boundary loops of the room.</summary>
        public List<IList<BoundarySegment>> Boundary { get; } = new();
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => Boundary;
    }
}
