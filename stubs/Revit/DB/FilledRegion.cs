// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class FilledRegion : Element
    {
        public IList<CurveLoop> Contornos { get; private set; }
        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> profileLoops)
            => document.Add(new FilledRegion { TypeId = typeId, OwnerViewId = viewId, Contornos = profileLoops });
    }
}
