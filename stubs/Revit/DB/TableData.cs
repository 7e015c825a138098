// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class TableData
    {
        public TableData(ViewSchedule schedule) { _schedule = schedule; }
        private readonly ViewSchedule _schedule;
        public TableSectionData GetSectionData(SectionType sectionType) => sectionType == SectionType.Header
        ? new TableSectionData(new List<string[]> { new[] { _schedule.Name } })
        : new TableSectionData(_schedule.Definition.Body());
    }
}
