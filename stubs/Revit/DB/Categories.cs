// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Categories : IEnumerable<Category>
    {
        [System.Runtime.CompilerServices.IndexerName("Categoria")]
        public Category this[BuiltInCategory categoryId] => get_Item(categoryId);
        public Category get_Item(BuiltInCategory categoryId) => Category.GetCategory(null, categoryId);
        public Category NewSubcategory(Category parentCategory, string name)
        {
            var sub = new Category(parentCategory, name);
            parentCategory.Subcategorias.Add(sub);
            return sub;
        }
        public IEnumerator<Category> GetEnumerator() => Enum.GetValues<BuiltInCategory>().Distinct().Select(get_Item).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
