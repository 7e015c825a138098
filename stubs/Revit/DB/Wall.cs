// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A wall: its location line, width and exterior side; its type gives its kind.</summary>
    public class Wall : Element
    {
        public double Width { get; set; }
        /// <summary>Towards the exterior face, as whoever builds the wall sets it.</summary>
        public XYZ Orientation { get; set; } = XYZ.BasisY;
        public WallType WallType => Document?.GetElement(GetTypeId()) as WallType;
        /// <summary>Stand-in: the ids of the doors and windows a test puts in the wall.</summary>
        public List<ElementId> Inserts { get; } = new();
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) => Inserts.ToList();
    }
}
