// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FailuresAccessor
    {
        public List<FailureMessageAccessor> Messages { get; } = new();

        public IList<FailureMessageAccessor> GetFailureMessages() => Messages.ToList();
        public void DeleteWarning(FailureMessageAccessor failure) => Messages.Remove(failure);
        private readonly List<FailureMessageAccessor> _messages = new();
        public FailuresAccessor(IEnumerable<FailureMessageAccessor> messages) { _messages = messages.ToList(); }
        public void ResolveFailure(FailureMessageAccessor failure) => _messages.Remove(failure);
    }
}
