// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class LogicalOrFilter : ElementFilter
    {
        private readonly ElementFilter _a, _b;
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { _a = filter1; _b = filter2; }
        public override bool PassesFilter(Element element) => _a.PassesFilter(element) || _b.PassesFilter(element);
    }
}
