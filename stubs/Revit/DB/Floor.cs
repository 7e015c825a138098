// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Floor : Element
    {
        public IList<CurveLoop> Profile { get; private set; } = new List<CurveLoop>();
        public Line SlopeArrow { get; private set; }
        public double Slope { get; private set; }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool isStructural, Line slopeArrow, double slope)
        {
            var f = new Floor { Profile = profile, TypeId = floorTypeId, LevelId = levelId, SlopeArrow = slopeArrow, Slope = slope,
                Category = Category.GetCategory(document, BuiltInCategory.OST_Floors) };
            f.AddParameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, 0d);
            f.AddParameter(new Parameter(BuiltInParameter.ALL_MODEL_MARK, null, StorageType.String));
            f.AddParameter(new Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, null, StorageType.String));
            return document.Add(f);
        }

        /// <summary>The box of its outline, at the level's height plus its offset.</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var pts = Profile.SelectMany(l => l).Select(c => c.GetEndPoint(0)).ToList();
            if (pts.Count == 0) return null;
            double z = (Document?.GetElement(LevelId) as Level)?.Elevation ?? 0;
            z += get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0;
            return new BoundingBoxXYZ { Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), z), Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), z) };
        }
    }
}
