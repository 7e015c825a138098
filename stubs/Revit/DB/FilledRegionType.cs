// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FilledRegionType : ElementType
    {
        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color ForegroundPatternColor { get; set; }
        public ElementId BackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        public bool IsMasking { get; set; }
        public Color BackgroundPatternColor { get; set; } = new Color(255, 255, 255);
    }
}
