// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FailureMessageAccessor
    {
        public FailureMessageAccessor(FailureSeverity severity, string description) { Severity = severity; Description = description; }

        public FailureSeverity Severity { get; }
        public string Description { get; }

        public FailureSeverity GetSeverity() => Severity;
        public string GetDescriptionText() => Description;
        private readonly FailureSeverity _severity;
        /// <summary>Stand-in only: a failure message of the given severity.</summary>
        public FailureMessageAccessor(FailureSeverity severity) { _severity = severity; }
        public string DescriptionText { get; set; } = "";
    }
}
