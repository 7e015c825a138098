// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class View3D : View
    {
        /// <summary>
        /// ViewType stays Undefined and GetOrientation gives null until it is set, unlike a Revit
        /// isometric view.
        /// </summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) => document.Add(new View3D { TypeId = viewFamilyTypeId });
        public bool IsSectionBoxActive { get; set; }
        private BoundingBoxXYZ _caja;
        private ViewOrientation3D _orientacion;
        public void SetSectionBox(BoundingBoxXYZ boundingBox) { _caja = boundingBox; IsSectionBoxActive = true; }
        public BoundingBoxXYZ GetSectionBox() => _caja;
        public void SetOrientation(ViewOrientation3D newViewOrientation3D) => _orientacion = newViewOrientation3D;
        public ViewOrientation3D GetOrientation() => _orientacion;
        public bool IsPerspective { get; set; }
        public ViewOrientation3D Orientation { get; set; } = new ViewOrientation3D(XYZ.Zero, XYZ.BasisY, XYZ.BasisZ.Negate());
        private ViewOrientation3D _orientation = new ViewOrientation3D(new XYZ(-1, -1, 1), new XYZ(1, 1, 2).Normalize(), new XYZ(1, 1, -1).Normalize());
    }
}
