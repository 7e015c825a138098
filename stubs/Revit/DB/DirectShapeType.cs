// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class DirectShapeType : ElementType
    {
        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        public IList<GeometryObject> Shape { get; private set; } = new List<GeometryObject>();

        public static DirectShapeType Create(Document document, string name, ElementId categoryId) =>
            document.Add(new DirectShapeType { Name = name, CategoryId = categoryId });

        public void SetShape(IList<GeometryObject> shape) => Shape = shape.ToList();
    }
}
