// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class TextNote : TextElement
    {
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
            => document.Add(new TextNote { OwnerViewId = viewId, Coord = position, Text = text, TypeId = options.TypeId });
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
            => document.Add(new TextNote { OwnerViewId = viewId, Coord = position, Text = text, TypeId = typeId });
    }
}
