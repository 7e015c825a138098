// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class IndependentTag : Element
    {
        public ICollection<ElementId> TaggedLocalElementIds { get; set; } = new List<ElementId>();
        public ICollection<ElementId> GetTaggedLocalElementIds() => TaggedLocalElementIds.ToList();
        public string TagText { get; set; } = "";
        public TagOrientation TagOrientation { get; set; }
        public XYZ TagHeadPosition { get; set; }

        /// <summary>A tag of the given type in the view, on the referenced element, at the given point.</summary>
        public static IndependentTag Create(Document document, ElementId tagTypeId, ElementId ownerViewId, Reference referenceToTag, bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            var tag = new IndependentTag { TypeId = tagTypeId, OwnerViewId = ownerViewId, TagOrientation = tagOrientation, TagHeadPosition = pnt };
            tag.TaggedLocalElementIds.Add(referenceToTag.ElementId);
            tag.TagText = document.GetElement(referenceToTag.ElementId)?.Name ?? "";
            return document.Add(tag);
        }
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            var tag = new IndependentTag { OwnerViewId = ownerDBViewId, TagOrientation = tagOrientation, TagHeadPosition = pnt };
            tag.TaggedLocalElementIds.Add(referenceToTag.ElementId);
            tag.TagText = document.GetElement(referenceToTag.ElementId)?.Name ?? "";
            return document.Add(tag);
        }
    }
}
