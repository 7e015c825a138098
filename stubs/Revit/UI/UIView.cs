// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.UI
{
    public class UIView
    {
        public UIView(Autodesk.Revit.DB.ElementId viewId) { ViewId = viewId; }
        public Autodesk.Revit.DB.ElementId ViewId { get; }
        public (Autodesk.Revit.DB.XYZ, Autodesk.Revit.DB.XYZ) Zoom { get; private set; }
        public void ZoomAndCenterRectangle(Autodesk.Revit.DB.XYZ viewCorner1, Autodesk.Revit.DB.XYZ viewCorner2) => Zoom = (viewCorner1, viewCorner2);
        public void ZoomToFit() => Zoom = (null, null);
    }
}
