// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class SpatialElement : Element
    {
        public string Number { get; set; } = "";
        public double Area { get; set; }
        public Level Level => Document?.GetElement(LevelId) as Level;
        /// <summary>Stand-in only: the boundary loops the element answers with.</summary>
        public IList<IList<BoundarySegment>> Contorno { get; set; } = new List<IList<BoundarySegment>>();
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => Contorno;
    }
}
