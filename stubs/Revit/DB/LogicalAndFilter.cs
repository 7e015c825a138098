// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class LogicalAndFilter : ElementFilter
    {
        public LogicalAndFilter(IList<ElementFilter> filters) { Filters = filters.ToList(); }
        public IList<ElementFilter> Filters { get; }
        public override bool PassesFilter(Element element) => Filters.All(f => f.PassesFilter(element));
    }
}
