// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>For each group (segments, elbows, tees...) the parts a pipe type routes with, in order.</summary>
    public class RoutingPreferenceManager
    {
        public Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>> Rules { get; } = new();

        public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) => Rules.TryGetValue(groupType, out var r) ? r.Count : 0;
        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType groupType, int index) => Rules[groupType][index];
    }
}
