// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class View3D : View
    {
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) => document.Add(new View3D { TypeId = viewFamilyTypeId });
        private ViewOrientation3D _orientation = new ViewOrientation3D(new XYZ(-1, -1, 1), new XYZ(1, 1, 2).Normalize(), new XYZ(1, 1, -1).Normalize());
        private ViewDisplayModel _displayModel = new ViewDisplayModel();
        private BoundingBoxXYZ _sectionBox;
        public bool IsPerspective { get; set; }
        public bool IsSectionBoxActive { get; set; }
        public ViewOrientation3D GetOrientation() => _orientation;
        public void SetOrientation(ViewOrientation3D newViewOrientation3D) => _orientation = newViewOrientation3D;
        public ViewDisplayModel GetViewDisplayModel() => new ViewDisplayModel { Transparency = _displayModel.Transparency };
        public void SetViewDisplayModel(ViewDisplayModel displayModel) => _displayModel = displayModel;
        public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ) => _sectionBox = boundingBoxXYZ;
    }
}
