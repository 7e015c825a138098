// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FilledRegion : Element
    {
        public ElementId LineStyleId { get; private set; } = ElementId.InvalidElementId;
        public void SetLineStyleId(ElementId lineStyleId) => LineStyleId = lineStyleId;
        public IList<CurveLoop> Contornos { get; } = new List<CurveLoop>();
        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            var r = document.Add(new FilledRegion { TypeId = typeId, OwnerViewId = viewId });
            foreach (var b in boundaries) r.Contornos.Add(b);
            return r;
        }
    }
}
