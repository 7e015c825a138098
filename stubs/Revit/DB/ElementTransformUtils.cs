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
        /// <summary>Stand-in: turns a family form's sketch (or solid) about the axis.</summary>
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.GetEndPoint(0));
            CurveArray Turn(CurveArray a) { var r = new CurveArray(); foreach (var c in a) r.Append(c.CreateTransformed(t)); return r; }
            CurveArrArray TurnAll(CurveArrArray a) { var r = new CurveArrArray(); foreach (var c in a) r.Append(Turn(c)); return r; }
            switch (document.GetElement(elementId))
            {
                case Extrusion e: e.Profile = TurnAll(e.Profile); break;
                case Blend b: b.BottomProfile = Turn(b.BottomProfile); b.TopProfile = Turn(b.TopProfile); break;
                case Revolution r: r.Profile = TurnAll(r.Profile); r.Axis = (Line)r.Axis.CreateTransformed(t); break;
                case FreeFormElement f: f.Solid = SolidUtils.CreateTransformed(f.Solid, t); break;
                default: throw new NotSupportedException("The stand-in rotates family forms only.");
            }
        }
    }
}
