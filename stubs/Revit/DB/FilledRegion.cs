// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FilledRegion : Element
    {
        public IList<CurveLoop> Contornos { get; private set; }
        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> profileLoops)
            => document.Add(new FilledRegion { TypeId = typeId, OwnerViewId = viewId, Contornos = profileLoops });
        /// <summary>Stand-in only: the boundary loops of the region.</summary>
        public IList<CurveLoop> Boundaries { get; private set; } = new List<CurveLoop>();
        public ElementId LineStyleId { get; private set; } = ElementId.InvalidElementId;
        public void SetLineStyleId(ElementId lineStyleId) => LineStyleId = lineStyleId;
    }
}
