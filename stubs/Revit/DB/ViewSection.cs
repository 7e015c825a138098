// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ViewSection : View
    {
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            var t = sectionBox.Transform;
            return document.Add(new ViewSection { TypeId = viewFamilyTypeId, ViewType = ViewType.Section, CropBox = sectionBox, CropBoxActive = true, Origin = t.Origin, RightDirection = t.BasisX, UpDirection = t.BasisY, ViewDirection = t.BasisZ });
        }
    }
}
