// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class DirectShape : Element
    {
            public string ApplicationId { get; set; } = "";
        public string ApplicationDataId { get; set; } = "";
        /// <summary>Stand-in only: the geometry given to SetShape.</summary>
        public List<GeometryObject> Shape => Geometria;

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            var ds = new DirectShape { Category = new Category((BuiltInCategory)categoryId.Value) };
            document.Add(ds);
            ds.AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "");
            return ds;
        }

        /// <summary>
        /// Any defined BuiltInCategory passes and the document is ignored, unlike Revit, which
        /// accepts only categories that direct shapes allow.
        /// </summary>
        public static bool IsValidCategoryId(ElementId categoryId, Document document) => Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value);

        public void SetShape(IList<GeometryObject> shape) { Shape.Clear(); Shape.AddRange(shape); }
        protected internal override IEnumerable<GeometryObject> BuildGeometry() => Shape;
        public Transform Transform { get; set; } = Transform.Identity;

        public static DirectShape CreateElementInstance(Document document, ElementId typeId, ElementId categoryId, string definitionId, Transform transform)
        {
            var shape = new DirectShape { TypeId = typeId, Transform = transform };
            shape.Category = new Category((BuiltInCategory)categoryId.Value);
            document.Add(shape);
            shape.AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "");
            if (document.GetElement(typeId) is DirectShapeType type)
                shape.Geometry = new GeometryElement(type.Shape.Select(o => o is Solid s ? (GeometryObject)SolidUtils.CreateTransformed(s, transform) : o));
            return shape;
        }

        public void SetTypeId(ElementId typeId) => TypeId = typeId;
}
}
