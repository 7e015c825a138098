// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ScheduleField
    {
        internal ScheduleField(ScheduleFieldId id, ScheduleFieldType fieldType, ElementId parameterId, string calculatedName)
        { FieldId = id; FieldType = fieldType; ParameterId = parameterId; _calculated = calculatedName; ColumnHeading = calculatedName ?? (fieldType == ScheduleFieldType.Count ? "Count" : parameterId.ToString()); }
        private readonly string _calculated;
        public ScheduleFieldId FieldId { get; }
        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        public bool IsCalculatedField => _calculated != null;
        public string GetName() => _calculated ?? ColumnHeading;
        public string ColumnHeading { get; set; }
        public bool IsHidden { get; set; }
        public double GridColumnWidth { get; set; } = 0.1;
        public ScheduleHorizontalAlignment HorizontalAlignment { get; set; }
        public ScheduleFieldDisplayType DisplayType { get; set; }
        private FormatOptions _format = new FormatOptions();
        public void SetFormatOptions(FormatOptions format) => _format = format;
        /// <summary>Any field may show totals; a text column's total cell stays as its common text.</summary>
        public bool CanTotal() => true;
        internal ScheduleField Copy() => new ScheduleField(FieldId, FieldType, ParameterId, _calculated)
        { ColumnHeading = ColumnHeading, IsHidden = IsHidden, GridColumnWidth = GridColumnWidth, HorizontalAlignment = HorizontalAlignment, DisplayType = DisplayType, _format = _format };
        internal Parameter Param(Element e)
        {
        if (ParameterId.Value < 0) return e.get_Parameter((BuiltInParameter)ParameterId.Value) ?? e.Document.GetElement(e.GetTypeId())?.get_Parameter((BuiltInParameter)ParameterId.Value);
        var guid = (e.Document.GetElement(ParameterId) as SharedParameterElement)?.GuidValue ?? Guid.Empty;
        return e.get_Parameter(guid) ?? e.Document.GetElement(e.GetTypeId())?.get_Parameter(guid);
        }
        internal object Value(Element e) => FieldType == ScheduleFieldType.Count ? 1 : Param(e) is { } p
        ? p.StorageType switch { StorageType.String => p.AsString(), StorageType.ElementId => p.AsElementId(), StorageType.Integer => p.AsInteger(), _ => (object)p.AsDouble() } : null;
        internal string Text(Element e) => Format(Value(e));
        internal string Cell(List<Element> elements)
        {
        var values = elements.Select(Value).ToList();
        if (FieldType == ScheduleFieldType.Count) return elements.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (values.Count > 0 && values.All(v => v is double || v is int) && (DisplayType == ScheduleFieldDisplayType.Totals || values.Count == 1))
        return Format(values.Sum(v => Convert.ToDouble(v)));
        var texts = values.Select(Format).Distinct().ToList();
        return texts.Count == 1 ? texts[0] : "";
        }
        private string Format(object v) => v switch
        {
        null => "",
        double d => _format.Convert(d).ToString(_format.Accuracy >= 1 ? "0" : "0." + new string('0', (int)Math.Round(-Math.Log10(_format.Accuracy))), System.Globalization.CultureInfo.InvariantCulture),
        ElementId id => id.ToString(),
        _ => v.ToString(),
        };
    }
}
