// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Wall : HostObject
    {
        public WallType WallType => Document?.GetElement(GetTypeId()) as WallType;
        public XYZ Orientation { get; set; } = XYZ.BasisY;
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            var muro = new Wall { Location = new LocationCurve(curve), TypeId = wallTypeId, LevelId = levelId, Category = new Category(BuiltInCategory.OST_Walls) };
            muro.AddParameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM, height);
            muro.AddParameter(BuiltInParameter.WALL_BASE_OFFSET, offset);
            return document.Add(muro);
        }
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) => GetDependentElements(null);
    }
}
