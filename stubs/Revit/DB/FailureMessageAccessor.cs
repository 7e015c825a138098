// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FailureMessageAccessor
    {
        private readonly FailureSeverity _severity;
        /// <summary>Stand-in only: a failure message of the given severity.</summary>
        public FailureMessageAccessor(FailureSeverity severity) { _severity = severity; }
        public FailureSeverity GetSeverity() => _severity;
    }
}
