// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A shape placed in the model: a type's shape moved by a transform.</summary>
    public class DirectShape : Element
    {
        public string ApplicationId { get; set; } = "";
        public string ApplicationDataId { get; set; } = "";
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

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            var shape = new DirectShape { Category = new Category((BuiltInCategory)categoryId.Value) };
            return document.Add(shape);
        }

        public void SetShape(IList<GeometryObject> shape) => Geometry = new GeometryElement(shape);
    }
}
