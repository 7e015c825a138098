// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class LinkNode
    {
        public LinkNode(Document document, Transform transform) { _document = document; _transform = transform; }
        private readonly Document _document;
        private readonly Transform _transform;
        public Document GetDocument() => _document;
        public Transform GetTransform() => _transform;
    }
}
