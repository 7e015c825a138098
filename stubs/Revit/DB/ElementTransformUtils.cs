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
    }
}
