// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A named line pattern in a document; the solid pattern is no element (id -3000010).</summary>
    public class LinePatternElement : Element
    {
        private LinePattern _patron;
        public LinePattern GetLinePattern() => _patron;
        public static ElementId GetSolidPatternId() => new ElementId(-3000010);
        public static LinePatternElement GetLinePatternElementByName(Document document, string name) =>
            document.Elements.OfType<LinePatternElement>().FirstOrDefault(e => e.Name == name);
        public static LinePatternElement Create(Document document, LinePattern linePattern) =>
            document.Add(new LinePatternElement { Name = linePattern.Name, _patron = linePattern });
    }
}
