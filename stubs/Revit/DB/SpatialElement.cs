// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class SpatialElement : Element
    {
        public double Area { get; set; }
        public string Number { get; set; } = "";
        public Level Level => Document?.GetElement(LevelId) as Level;
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => (this as Architecture.Room)?.Boundary ?? new List<IList<BoundarySegment>>();
    }
}
