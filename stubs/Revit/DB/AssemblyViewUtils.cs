// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public static class AssemblyViewUtils
    {
        /// <summary>
        /// The direction is ignored, so every section made here is alike, whereas Revit orients the
        /// detail section by it.
        /// </summary>
        public static ViewSection CreateDetailSection(Document document, ElementId assemblyInstanceId, AssemblyDetailViewOrientation direction)
            => document.Add(new ViewSection { ViewType = ViewType.Section, AssociatedAssemblyInstanceId = assemblyInstanceId });
        public static View3D Create3DOrthographic(Document document, ElementId assemblyInstanceId)
            => document.Add(new View3D { AssociatedAssemblyInstanceId = assemblyInstanceId });
        public static ViewSchedule CreateSingleCategorySchedule(Document document, ElementId assemblyInstanceId, ElementId scheduleCategoryId)
        {
            var s = ViewSchedule.CreateSchedule(document, scheduleCategoryId);
            s.AssociatedAssemblyInstanceId = assemblyInstanceId;
            return s;
        }
        public static ViewSheet CreateSheet(Document document, ElementId assemblyInstanceId, ElementId titleBlockId)
        {
            var h = ViewSheet.Create(document, titleBlockId);
            h.AssociatedAssemblyInstanceId = assemblyInstanceId;
            return h;
        }
    }
}
