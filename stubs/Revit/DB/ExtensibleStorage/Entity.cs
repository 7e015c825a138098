// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>Values of a schema's fields kept on an element; an entity without a schema is not valid.</summary>
    public class Entity
    {
        private readonly Dictionary<string, object> _values = new();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }

        public Schema Schema { get; }

        public bool IsValid() => Schema != null;
        public void Set<T>(string fieldName, T value) => _values[fieldName] = value;
        public T Get<T>(string fieldName) => _values.TryGetValue(fieldName, out var v) ? (T)v : default;
        private readonly Dictionary<string, object> _valores = new();
        public void Set<T>(Field field, T value) => _valores[field.FieldName] = value;
        public T Get<T>(Field field) => _valores.TryGetValue(field.FieldName, out var v) ? (T)v : default;
    }
}
