// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ElementMulticlassFilter : ElementFilter
    {
        private readonly List<Type> _types;
        public ElementMulticlassFilter(IList<Type> typeList) { _types = typeList.ToList(); }
        public override bool PassesFilter(Element element) => _types.Any(t => t.IsInstanceOfType(element));
    }
}
