// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class IndependentTag : Element
    {
        public XYZ TagHeadPosition { get; set; } = XYZ.Zero;
        public Reference Referencia { get; set; }
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
            => document.Add(new IndependentTag { OwnerViewId = ownerDBViewId, Referencia = referenceToTag, TagHeadPosition = pnt });
        public string TagText { get; set; }
    }
}
