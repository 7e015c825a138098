// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FilterRule
    {
        public FilterRule(ElementId parameter, Func<object, bool> cumple) { Parameter = parameter; Cumple = cumple; }
        public ElementId Parameter { get; }
        /// <summary>Stand-in only: whether a parameter value passes the rule.</summary>
        public Func<object, bool> Cumple { get; }
    }
}
