// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A named set of values, one per family parameter.</summary>
    public class FamilyType
    {
        internal FamilyType(string name) { Name = name; }
        public string Name { get; internal set; }
        internal Dictionary<FamilyParameter, object> Values { get; } = new();

        public bool HasValue(FamilyParameter parameter) => Values.ContainsKey(parameter);
        public double? AsDouble(FamilyParameter parameter) => Values.TryGetValue(parameter, out var v) && v is IConvertible c ? c.ToDouble(null) : null;
        public int? AsInteger(FamilyParameter parameter) => Values.TryGetValue(parameter, out var v) && v is IConvertible c ? c.ToInt32(null) : null;
        public string AsString(FamilyParameter parameter) => Values.TryGetValue(parameter, out var v) ? v as string : null;
        public ElementId AsElementId(FamilyParameter parameter) => Values.TryGetValue(parameter, out var v) ? v as ElementId : null;
    }
}
