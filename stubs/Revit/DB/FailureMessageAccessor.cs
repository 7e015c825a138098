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
        public FailureMessageAccessor(FailureSeverity severity, string description, params FailureResolutionType[] resolutions)
        { Severity = severity; Description = description; Resolutions = resolutions; }
        public FailureResolutionType[] Resolutions { get; }
        public FailureResolutionType CurrentResolutionType { get; private set; }
        public bool HasResolutionOfType(FailureResolutionType type) => Resolutions.Contains(type);
        public void SetCurrentResolutionType(FailureResolutionType type) => CurrentResolutionType = type;
    }
}
