// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<BuiltInCategory> _categorias;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categorias = new HashSet<BuiltInCategory>(categories); }
        public override bool PassesFilter(Element element) => element.Category != null && _categorias.Contains(element.Category.BuiltInCategory);
    }
}
