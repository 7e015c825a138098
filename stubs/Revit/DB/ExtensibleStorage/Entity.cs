// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Entity
    {
        private readonly Dictionary<string, object> _values = new();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public T Get<T>(Field field) => field != null && _values.TryGetValue(field.FieldName, out var v) ? (T)v : default;
        public void Set<T>(Field field, T value) { if (field != null) _values[field.FieldName] = value; }
    }
}
