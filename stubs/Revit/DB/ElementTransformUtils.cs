// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class ElementTransformUtils
    {
        /// <summary>Copies the elements into the destination, moved by the transform; only bars are copied here.</summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy, Document destinationDocument, Transform transform, CopyPasteOptions options)
            => elementsToCopy.Select(id => sourceDocument.GetElement(id) is Structure.Rebar r
                    ? destinationDocument.Add(r.CopyTransformed(transform)).Id
                    : throw new NotSupportedException("Only bars are copied by the stand-in.")).ToList();
    }
}
