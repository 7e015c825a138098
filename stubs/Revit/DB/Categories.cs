// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>The categories of a document, by built-in category.</summary>
    public class Categories
    {
        private readonly Document _doc;
        internal Categories(Document document) { _doc = document; }
        public Category get_Item(BuiltInCategory category) => Category.GetCategory(_doc, category);
    }
}
