// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class ElementTransformUtils
    {
            /// <summary>Stand-in: copies schedules (the only elements the job copies) between documents.</summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy, Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
        var ids = new List<ElementId>();
        foreach (var s in elementsToCopy.Select(sourceDocument.GetElement).OfType<ViewSchedule>())
        {
        var copy = ViewSchedule.CreateSchedule(destinationDocument, s.Definition.CategoryId);
        copy.Name = s.Name;
        copy.Definition = s.Definition.Copy(copy);
        ids.Add(copy.Id);
        }
        if (ids.Count != elementsToCopy.Count) throw new NotSupportedException("The stand-in copies schedules only.");
        return ids;
        }
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            if (document.GetElement(elementId) is ScheduleSheetInstance s) s.Point = s.Point + translation;
        }
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            if (document.GetElement(elementId) is ElevationMarker m)
            {
                m.Giro += angle;
                foreach (var v in Enumerable.Range(0, 4).Select(m.GetViewId).Select(document.GetElement).OfType<View>())
                {
                    var r = Transform.CreateRotation(XYZ.BasisZ, angle);
                    v.ViewDirection = r.OfVector(v.ViewDirection); v.RightDirection = r.OfVector(v.RightDirection);
                v.CropBox.Transform.BasisX = v.RightDirection; v.CropBox.Transform.BasisZ = v.ViewDirection;
                }
            }
            else if (document.GetElement(elementId)?.Location is LocationPoint p) p.Rotation += angle;
        }
    }
}
