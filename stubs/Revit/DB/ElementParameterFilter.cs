// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ElementParameterFilter : ElementFilter
    {
        public ElementParameterFilter(FilterRule rule) { Rule = rule; }
        public FilterRule Rule { get; }
        public override bool PassesFilter(Element element)
        {
            var p = element.get_Parameter((BuiltInParameter)(int)Rule.Parameter.Value);
            return Rule.Cumple(p == null || !p.HasValue ? null : p.StorageType == StorageType.ElementId ? p.AsElementId() : p.AsValueString());
        }
    }
}
