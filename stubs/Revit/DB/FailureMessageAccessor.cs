// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>One failure posted in a transaction; the stand-in posts those a test gives it.</summary>
    public class FailureMessageAccessor
    {
        public FailureMessageAccessor(FailureSeverity severity, string description, params FailureResolutionType[] resolutions)
        { Severity = severity; Description = description; Resolutions = resolutions; }

        public FailureSeverity Severity { get; }
        public string Description { get; }
        public FailureResolutionType[] Resolutions { get; }
        public FailureResolutionType CurrentResolutionType { get; private set; }

        public FailureSeverity GetSeverity() => Severity;
        public string GetDescriptionText() => Description;
        public bool HasResolutionOfType(FailureResolutionType type) => Resolutions.Contains(type);
        public void SetCurrentResolutionType(FailureResolutionType type) => CurrentResolutionType = type;
    }
}
