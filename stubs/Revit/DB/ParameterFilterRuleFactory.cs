// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateNotEqualsRule(ElementId parameter, ElementId value) => new FilterRule(parameter, v => !(v is ElementId id && id == value));
        public static FilterRule CreateHasValueParameterRule(ElementId parameter) => new FilterRule(parameter, v => v != null);
    }
}
