// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ViewSchedule : View
    {
        public ScheduleDefinition Definition { get; internal set; } = new ScheduleDefinition();
        public bool IsTitleblockRevisionSchedule { get; set; }
        public bool IsInternalKeynoteSchedule { get; set; }
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
        var s = document.Add(new ViewSchedule());
        s.Definition.Schedule = s; s.Definition.CategoryId = categoryId;
        s.Name = "Schedule " + s.Id;
        return s;
        }
        public override ElementId Duplicate(ViewDuplicateOption option)
        {
        var s = Document.Add(new ViewSchedule { Name = Name + " copy" });
        s.Definition = Definition.Copy(s);
        return s.Id;
        }
        /// <summary>Body: row 0 the headings of the visible fields, one row per element (or per group when not itemized), then the grand total.</summary>
        public TableData GetTableData() => new TableData(this);
        public string GetCellText(SectionType sectionType, int row, int column) => GetTableData().GetSectionData(sectionType).Cells[row][column];
    }
}
