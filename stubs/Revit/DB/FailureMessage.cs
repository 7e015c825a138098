// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FailureMessage
    {
        public FailureMessage(FailureDefinitionId id) { _id = id; }
        private readonly FailureDefinitionId _id;
        private readonly List<ElementId> _failing = new();
        public FailureDefinitionId GetFailureDefinitionId() => _id;
        public FailureMessage SetFailingElements(ICollection<ElementId> ids) { _failing.Clear(); _failing.AddRange(ids); return this; }
        public ICollection<ElementId> GetFailingElements() => _failing.ToList();
        private readonly string _text;
        public FailureMessage(string text, IEnumerable<ElementId> failingElements) { _text = text; _failing = failingElements.ToList(); }
        public string GetDescriptionText() => _text;
        /// <summary>Stand-in only: the text of the warning, as a test sets it.</summary>
        public string DescriptionText { get; set; } = "";
        public FailureSeverity Severity { get; set; } = FailureSeverity.Warning;
        public FailureSeverity GetSeverity() => Severity;
    }
}
