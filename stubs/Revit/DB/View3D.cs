// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class View3D : View
    {
        public bool IsPerspective { get; set; }
        public ViewOrientation3D Orientation { get; set; } = new ViewOrientation3D(XYZ.Zero, XYZ.BasisY, XYZ.BasisZ.Negate());
        public ViewOrientation3D GetOrientation() => Orientation;
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) => document.Add(new View3D { TypeId = viewFamilyTypeId, ViewType = ViewType.ThreeD });
    }
}
