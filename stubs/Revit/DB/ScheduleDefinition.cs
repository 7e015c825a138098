// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The fields, sorting, filters and totals of a schedule. The schedulable fields are the count
    /// and every built-in parameter.
    /// </summary>
    public class ScheduleDefinition
    {
        private readonly List<ScheduleField> _fields = new();
        private readonly List<ScheduleSortGroupField> _sorts = new();
        private readonly List<ScheduleFilter> _filters = new();

        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        public bool IsItemized { get; set; } = true;
        public bool ShowGrandTotal { get; set; }
        public bool ShowGrandTotalTitle { get; set; }
        public bool ShowGrandTotalCount { get; set; }

        public IList<SchedulableField> GetSchedulableFields()
        {
            var fields = new List<SchedulableField> { new SchedulableField(ScheduleFieldType.Count, ElementId.InvalidElementId, "Count") };
            foreach (BuiltInParameter p in Enum.GetValues(typeof(BuiltInParameter)))
                if (p != BuiltInParameter.INVALID) fields.Add(new SchedulableField(ScheduleFieldType.Instance, new ElementId(p), p.ToString()));
            return fields;
        }

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            var field = new ScheduleField(new ScheduleFieldId(_fields.Count), schedulableField);
            _fields.Add(field);
            return field;
        }

        public void AddSortGroupField(ScheduleSortGroupField field) => _sorts.Add(field);
        public void AddFilter(ScheduleFilter filter) => _filters.Add(filter);
    }
}
