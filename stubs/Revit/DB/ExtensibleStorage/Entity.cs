// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>Values of one schema's fields stored on an element; an entity without schema is not valid.</summary>
    public class Entity
    {
        private readonly Dictionary<string, object> _valores = new();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public void Set<T>(Field field, T value) => _valores[field.FieldName] = value;
        public T Get<T>(Field field) => _valores.TryGetValue(field.FieldName, out var v) ? (T)v : default;
        public T Get<T>(string fieldName) => _valores.TryGetValue(fieldName, out var v) ? (T)v : default;
    }
}
