// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FailureMessage
    {
        private readonly string _text;
        private readonly List<ElementId> _failing;
        public FailureMessage(string text, IEnumerable<ElementId> failingElements) { _text = text; _failing = failingElements.ToList(); }
        public string GetDescriptionText() => _text;
        public ICollection<ElementId> GetFailingElements() => _failing.ToList();
    }
}
