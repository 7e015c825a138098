// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>The failures a transaction raised (a test or the stand-in adds them).</summary>
    public class FailuresAccessor
    {
        public List<FailureMessageAccessor> Messages { get; } = new();

        public IList<FailureMessageAccessor> GetFailureMessages() => Messages.ToList();
        public void DeleteWarning(FailureMessageAccessor failure) => Messages.Remove(failure);
    }
}
