// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ScheduleDefinition
    {
            internal ViewSchedule Schedule { get; set; }
        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        private List<ScheduleField> _fields = new();
        private List<ScheduleFilter> _filters = new();
        private List<ScheduleSortGroupField> _sortGroups = new();
        private int _nextField;
        public bool IsItemized { get; set; } = true;
        public bool ShowGrandTotal { get; set; }
        public bool ShowGrandTotalTitle { get; set; }
        public bool ShowGrandTotalCount { get; set; }
        public string GrandTotalTitle { get; set; } = "Grand total";
        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[index];
        /// <summary>The count field and every parameter the category's elements (or their types) hold.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
        // Only parameters found on elements already in the document are offered, so a category
        // with no elements yields just the count field; Revit lists a category's fields whether or
        // not any elements exist.
        var list = new List<SchedulableField> { new SchedulableField(ScheduleFieldType.Count, ElementId.InvalidElementId) };
        foreach (Element e in Elements())
        foreach (Parameter p in e.Parameters.Cast<Parameter>().Concat(e.Document.GetElement(e.GetTypeId())?.Parameters.Cast<Parameter>() ?? Enumerable.Empty<Parameter>()))
        {
        ElementId id = p.BuiltIn != BuiltInParameter.INVALID ? new ElementId(p.BuiltIn)
        : e.Document.Elements.OfType<SharedParameterElement>().FirstOrDefault(s => s.GuidValue == p.GUID && p.IsShared)?.Id;
        if (id != null && !list.Any(f => f.ParameterId == id)) list.Add(new SchedulableField(ScheduleFieldType.Instance, id));
        }
        return list;
        }
        public ScheduleField AddField(SchedulableField field)
        {
        var f = new ScheduleField(new ScheduleFieldId(_nextField++), field.FieldType, field.ParameterId, null);
        _fields.Add(f);
        return f;
        }
        /// <summary>Stand-in only: a calculated field as a template's schedule holds it.</summary>
        public ScheduleField AddCalculatedField(string name)
        {
        var f = new ScheduleField(new ScheduleFieldId(_nextField++), ScheduleFieldType.Instance, ElementId.InvalidElementId, name);
        _fields.Add(f);
        return f;
        }
        public void SetFieldOrder(IList<ScheduleFieldId> ids) => _fields = ids.Select(i => _fields.First(f => f.FieldId == i)).ToList();
        public void AddFilter(ScheduleFilter filter) => _filters.Add(filter);
        public void ClearFilters() => _filters.Clear();
        public void AddSortGroupField(ScheduleSortGroupField field) => _sortGroups.Add(field);
        public void ClearSortGroupFields() => _sortGroups.Clear();
        internal ScheduleDefinition Copy(ViewSchedule owner) => new ScheduleDefinition
        {
        Schedule = owner, CategoryId = CategoryId, _fields = _fields.Select(f => f.Copy()).ToList(), _filters = _filters.ToList(),
        _sortGroups = _sortGroups.ToList(), _nextField = _nextField, IsItemized = IsItemized, ShowGrandTotal = ShowGrandTotal,
        ShowGrandTotalTitle = ShowGrandTotalTitle, ShowGrandTotalCount = ShowGrandTotalCount, GrandTotalTitle = GrandTotalTitle,
        };
        private IEnumerable<Element> Elements() => Schedule.Document.Elements.Where(e => e is not ElementType && e.Category?.Id == CategoryId);
        internal List<string[]> Body()
        {
        var visibles = _fields.Where(f => !f.IsHidden).ToList();
        var rows = new List<string[]> { visibles.Select(f => f.ColumnHeading).ToArray() };
        var elements = Elements().Where(e => _filters.All(x => x.Passes(_fields.First(f => f.FieldId == x.FieldId).Value(e)))).ToList();
        var keys = _sortGroups.Select(g => _fields.First(f => f.FieldId == g.FieldId)).ToList();
        var groups = IsItemized ? elements.Select(e => new[] { e }.AsEnumerable())
        : elements.GroupBy(e => string.Join("\u0001", keys.Select(k => k.Text(e)))).Select(g => g.AsEnumerable());
        // Groups are always ordered ascending by the ordinal text of the sort fields, and no sort
        // order on the fields is read, unlike Revit, which can sort descending.
        foreach (var g in groups.OrderBy(g => string.Join("\u0001", keys.Select(k => k.Text(g.First()))), StringComparer.Ordinal))
        rows.Add(visibles.Select(f => f.Cell(g.ToList())).ToArray());
        if (ShowGrandTotal)
        rows.Add(visibles.Select((f, i) => f.DisplayType == ScheduleFieldDisplayType.Totals ? f.Cell(elements) : i == 0 && ShowGrandTotalTitle ? GrandTotalTitle : "").ToArray());
        return rows;
        }
        private readonly List<ScheduleSortGroupField> _sorts = new();
        public void ClearFields() => _fields.Clear();
        public ScheduleField AddField(ScheduleFieldType fieldType) => AddField(new SchedulableField(fieldType, ElementId.InvalidElementId));
    }
}
