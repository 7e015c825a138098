// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Todos = new();
        internal Schema(Guid guid, string name, IEnumerable<string> fields) { GUID = guid; SchemaName = name; foreach (var f in fields) _fields[f] = new Field(this, f); Todos[guid] = this; }
        private readonly Dictionary<string, Field> _fields = new();
        public Guid GUID { get; }
        public string SchemaName { get; }
        public static Schema Lookup(Guid guid) => Todos.TryGetValue(guid, out var s) ? s : null;
        public Field GetField(string fieldName) => _fields.TryGetValue(fieldName, out var f) ? f : null;
    }
}
