// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ScheduleField
    {
        public ScheduleField(ScheduleFieldId fieldId, SchedulableField schedulableField)
        {
            FieldId = fieldId;
            SchedulableField = schedulableField;
        }

        public ScheduleFieldId FieldId { get; }
        public SchedulableField SchedulableField { get; }
        public string ColumnHeading { get; set; } = "";
        public bool IsHidden { get; set; }
        public double SheetColumnWidth { get; set; }
        public ScheduleFieldDisplayType DisplayType { get; set; }
    }
}
