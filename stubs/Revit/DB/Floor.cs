// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Floor : HostObject
    {
        public FloorType FloorType => Document?.GetElement(TypeId) as FloorType;
        public ElementId SketchId { get; set; } = ElementId.InvalidElementId;
        public double SpanDirectionAngle { get; set; }
        private List<XYZ> _outline;
        /// <summary>Stand-in only: the slope given at creation.</summary>
        public double Pendiente { get; private set; }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            // Only the start points of the first loop's curves are kept, so arcs become chords and
            // inner loops are dropped.
            var floor = new Floor { TypeId = floorTypeId, LevelId = levelId, _outline = profile[0].Select(c => c.GetEndPoint(0)).ToList(), Category = Category.GetCategory(document, BuiltInCategory.OST_Floors) };
            document.Add(floor);
            floor.AddParameter(BuiltInParameter.LEVEL_PARAM, levelId);
            floor.AddParameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, 0.0);
            floor.AddParameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, 0);
            floor.AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "");
            return floor;
        }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool structural, Line slopeArrow, double slope)
        {
            // structural and slopeArrow are ignored, so the structural parameter stays 0 and the
            // built geometry stays flat.
            Floor floor = Create(document, profile, floorTypeId, levelId);
            floor.Pendiente = slope;
            return floor;
        }

        protected internal override IEnumerable<GeometryObject> BuildGeometry()
        {
            double grosor = FloorType?.Grosor ?? 0;
            if (_outline == null || grosor <= 0) return Geometria;
            double top = ((Document?.GetElement(get_Parameter(BuiltInParameter.LEVEL_PARAM).AsElementId()) as Level)?.ProjectElevation ?? 0)
                + get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble();
            return new GeometryObject[] { new Solid(_outline.Select(p => new XYZ(p.X, p.Y, top - grosor)).ToList(), grosor) };
        }
        /// <summary>Stand-in only: the outline the floor was created with.</summary>
        public List<CurveLoop> Contorno { get; set; } = new();
        public IList<CurveLoop> Profile { get; private set; } = new List<CurveLoop>();
        public Line SlopeArrow { get; private set; }
        public double Slope { get; private set; }

    }
}
