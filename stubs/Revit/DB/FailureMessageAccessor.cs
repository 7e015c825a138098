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
    }
}
