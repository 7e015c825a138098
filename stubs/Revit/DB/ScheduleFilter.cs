// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ScheduleFilter
    {
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) { FieldId = fieldId; FilterType = filterType; _value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, ElementId value) { FieldId = fieldId; FilterType = filterType; _value = value; }
        private readonly object _value;
        public ScheduleFieldId FieldId { get; }
        public ScheduleFilterType FilterType { get; }
        internal bool Passes(object value) => FilterType switch
        {
        ScheduleFilterType.Contains => (value?.ToString() ?? "").IndexOf(_value?.ToString() ?? "", StringComparison.OrdinalIgnoreCase) >= 0,
        ScheduleFilterType.NotContains => (value?.ToString() ?? "").IndexOf(_value?.ToString() ?? "", StringComparison.OrdinalIgnoreCase) < 0,
        _ => !Equals(value, _value),
        };
    }
}
