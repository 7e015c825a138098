// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>
    /// Lookup finds a schema only if Finish built it in this process, whereas Revit also finds
    /// schemas held by loaded documents.
    /// </summary>
    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new();

        internal Schema(Guid guid, string name, IEnumerable<string> fields)
        {
            GUID = guid;
            SchemaName = name;
            FieldNames = fields.ToList();
            Registered[guid] = this;
        }

        public Guid GUID { get; }
        public string SchemaName { get; }
        public IList<string> FieldNames { get; }

        public static Schema Lookup(Guid guid) => Registered.TryGetValue(guid, out var s) ? s : null;
        internal static readonly Dictionary<Guid, Schema> Registradas = new();
        internal Schema(Guid guid) { GUID = guid; }
        internal Dictionary<string, Field> Campos { get; } = new();
        public Field GetField(string fieldName) => Campos.TryGetValue(fieldName, out var f) ? f : null;
        private static readonly Dictionary<Guid, Schema> Todos = new();
        private readonly Dictionary<string, Field> _fields = new();
    }
}
