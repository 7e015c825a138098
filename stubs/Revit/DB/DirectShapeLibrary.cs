// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>The document's named shape definitions (one library per document).</summary>
    public class DirectShapeLibrary
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, DirectShapeLibrary> Libraries = new();
        private readonly Dictionary<string, ElementId> _types = new();

        public static DirectShapeLibrary GetDirectShapeLibrary(Document document) => Libraries.GetValue(document, _ => new DirectShapeLibrary());

        public ElementId FindDefinitionType(string id) => _types.TryGetValue(id, out var t) ? t : ElementId.InvalidElementId;
        public void AddDefinitionType(string id, ElementId typeId) => _types[id] = typeId;
    }
}
