// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            if (document.GetElement(elementId) is ScheduleSheetInstance s) s.Point = s.Point + translation;
        }
    }
}
