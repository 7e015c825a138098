// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>The failures a transaction met (the stand-in's creation methods raise none).</summary>
    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _messages = new();
        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();
        public void DeleteWarning(FailureMessageAccessor failure) => _messages.Remove(failure);
    }
}
