// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FailureMessageAccessor
    {
        public FailureMessageAccessor(FailureSeverity severity) { _severity = severity; }
        private readonly FailureSeverity _severity;
        public FailureSeverity GetSeverity() => _severity;
        public string DescriptionText { get; set; } = "";
        public string GetDescriptionText() => DescriptionText;
    }
}
