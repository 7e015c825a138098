// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Wall : Element
    {
        public WallType WallType => Document?.GetElement(TypeId) as WallType;
        public bool Flipped { get; private set; }
        public bool StructuralUsage { get; private set; }

        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            var w = new Wall { TypeId = wallTypeId, LevelId = levelId, Location = new LocationCurve { Curve = curve }, Flipped = flip, StructuralUsage = structural,
                Category = Category.GetCategory(document, BuiltInCategory.OST_Walls) };
            w.AddParameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM, height);
            w.AddParameter(BuiltInParameter.WALL_BASE_OFFSET, offset);
            w.AddParameter(new Parameter(BuiltInParameter.WALL_HEIGHT_TYPE, ElementId.InvalidElementId));
            w.AddParameter(BuiltInParameter.WALL_TOP_OFFSET, 0d);
            w.AddParameter(new Parameter(BuiltInParameter.ALL_MODEL_MARK, null, StorageType.String));
            w.AddParameter(new Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, null, StorageType.String));
            return document.Add(w);
        }
    }
}
