// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class View3D : View
    {
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) => document.Add(new View3D { TypeId = viewFamilyTypeId });
        public bool IsSectionBoxActive { get; set; }
        public bool IsPerspective { get; set; }
        private BoundingBoxXYZ _sectionBox;
        public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ) { _sectionBox = boundingBoxXYZ; IsSectionBoxActive = boundingBoxXYZ != null; }
        public BoundingBoxXYZ GetSectionBox() => _sectionBox;
    }
}
