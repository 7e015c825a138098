// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class LinePattern
    {
        private List<LinePatternSegment> _segmentos = new();
        public LinePattern(string name) { Name = name; }
        public string Name { get; }
        public void SetSegments(IList<LinePatternSegment> segments) => _segmentos = segments.ToList();
        public IList<LinePatternSegment> GetSegments() => _segmentos.ToList();
    }
}
