// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class BuiltInFailures
    {
        public static class JoinElementsFailures
        {
        public static FailureDefinitionId JoiningDisjointWarn { get; } = new FailureDefinitionId(new Guid("6b1a6a3e-0f8e-4c55-9b73-3a0a6d0c1a01"));
        }
    }
}
