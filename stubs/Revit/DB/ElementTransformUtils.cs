// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// In this stub, CopyElements copies only schedules and rebar and throws on anything else,
    /// MoveElement moves only schedule sheet instances, and RotateElement always turns about a
    /// vertical axis; Revit copies, moves and rotates most element kinds, about the axis line as
    /// given.
    /// </summary>
    public static class ElementTransformUtils
    {
            /// <summary>Stand-in: copies schedules between documents, and bars moved by the transform.</summary>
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
        foreach (var r in elementsToCopy.Select(sourceDocument.GetElement).OfType<Structure.Rebar>())
        ids.Add(destinationDocument.Add(r.CopyTransformed(transform)).Id);
        if (ids.Count != elementsToCopy.Count) throw new NotSupportedException("The stand-in copies schedules and bars only.");
        return ids;
        }
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            if (document.GetElement(elementId) is ScheduleSheetInstance s) s.Point = s.Point + translation;
        }
        /// <summary>Turns the element's location about a vertical axis through the axis line's start.</summary>
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            var e = document.GetElement(elementId);
            var giro = Transform.CreateRotationAtPoint(XYZ.BasisZ, angle, axis.GetEndPoint(0));
            if (e?.Location is LocationPoint p) { p.Point = giro.OfPoint(p.Point); p.Rotation += angle; }
            else if (e?.Location is LocationCurve c) c.Curve = c.Curve.CreateTransformed(giro);
        }
        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
        {
            foreach (var id in elementsToMove)
            {
                var e = document.GetElement(id);
                if (e is TextElement t) t.Coord = t.Coord + translation;
                else if (e?.Location is LocationPoint p) p.Point = p.Point + translation;
                else MoveElement(document, id, translation);
            }
        }
}
}
