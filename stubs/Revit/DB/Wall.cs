// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Wall : HostObject
    {
        public WallType WallType => Document?.GetElement(TypeId) as WallType;
        public Structure.StructuralWallUsage StructuralUsage { get; set; }
        private List<XYZ> _profile;
        private double _profileBase;
        internal bool[] UnionAllowed = { true, true };
        public double Width => WallType?.Width ?? 0;
        public WallCrossSection CrossSection { get; set; }

        /// <summary>
        /// The flip and structural arguments are ignored, so Flipped stays false and
        /// StructuralUsage is left unset, unlike Revit.
        /// </summary>
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            var wall = new Wall { TypeId = wallTypeId, LevelId = levelId, Location = new LocationCurve(curve), Category = Category.GetCategory(document, BuiltInCategory.OST_Walls) };
            document.Add(wall);
            wall.AddParameter(BuiltInParameter.WALL_BASE_CONSTRAINT, levelId);
            wall.AddParameter(BuiltInParameter.WALL_BASE_OFFSET, offset);
            wall.AddParameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM, height);
            wall.AddParameter(BuiltInParameter.WALL_SINGLE_SLANT_ANGLE_FROM_VERTICAL, 0.0);
            wall.AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "");
            return wall;
        }

        /// <summary>
        /// Builds a plain straight wall over the profile's extent and ignores structural, whereas
        /// Revit shapes the wall to the profile.
        /// </summary>
        public static Wall Create(Document document, IList<Curve> profile, ElementId wallTypeId, ElementId levelId, bool structural, XYZ normal)
        {
            var pts = profile.Select(c => c.GetEndPoint(0)).ToList();
            XYZ dir = new XYZ(-normal.Y, normal.X, 0).Normalize();
            double t0 = pts.Min(p => p.DotProduct(dir)), t1 = pts.Max(p => p.DotProduct(dir));
            XYZ o = pts[0] - dir * pts[0].DotProduct(dir);
            double zMin = pts.Min(p => p.Z);
            var level = document.GetElement(levelId) as Level;
            Wall wall = Create(document, Line.CreateBound(new XYZ(o.X, o.Y, zMin) + dir * t0, new XYZ(o.X, o.Y, zMin) + dir * t1), wallTypeId, levelId,
                pts.Max(p => p.Z) - zMin, zMin - (level?.ProjectElevation ?? 0), false, structural);
            wall._profile = pts;
            wall._profileBase = zMin - (level?.ProjectElevation ?? 0);
            return wall;
        }

        protected internal override IEnumerable<GeometryObject> BuildGeometry()
        {
            if (!(Location is LocationCurve lc) || Width <= 0) return Geometria;
            XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
            XYZ d = new XYZ(b.X - a.X, b.Y - a.Y, 0).Normalize();
            XYZ n = new XYZ(-d.Y, d.X, 0) * (Width / 2);
            double z = ((Document?.GetElement(get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).AsElementId()) as Level)?.ProjectElevation ?? 0)
                + get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble();
            XYZ P(XYZ p, XYZ s) => new XYZ(p.X + s.X, p.Y + s.Y, z);
            return new GeometryObject[] { new Solid(new[] { P(a, n), P(b, n), P(b, -n), P(a, -n) }, get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble()) };
        }
        /// <summary>Towards the exterior face, as whoever builds the wall sets it.</summary>
        public XYZ Orientation { get; set; } = XYZ.BasisY;
        /// <summary>Stand-in: the ids of the doors and windows a test puts in the wall.</summary>
        public List<ElementId> Inserts { get; } = new();
        /// <summary>
        /// All four flags are ignored and the ids a test added are returned, whereas Revit filters
        /// the inserts by these flags.
        /// </summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) => Inserts.ToList();
        public bool Flipped { get; private set; }
    }
}
