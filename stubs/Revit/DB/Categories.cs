// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>The categories of a document, by built-in category.</summary>
    public class Categories
    {
        private readonly Document _doc;
        internal Categories(Document document) { _doc = document; }
        public Category get_Item(BuiltInCategory category) => Category.GetCategory(_doc, category);
        [System.Runtime.CompilerServices.IndexerName("Categoria")]
        public Category this[BuiltInCategory categoryId] => get_Item(categoryId);
        public Category NewSubcategory(Category parentCategory, string name)
        {
            var sub = new Category(parentCategory, name);
            parentCategory.SubCategories.Add(sub);
            return sub;
        }
        public IEnumerator<Category> GetEnumerator() => Enum.GetValues<BuiltInCategory>().Distinct().Select(get_Item).GetEnumerator();
    }
}
