// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>A registered schema: a GUID, a name and named fields. Lookup finds the ones built in this process.</summary>
    public class Schema
    {
        internal static readonly Dictionary<Guid, Schema> Registradas = new();
        internal Schema(Guid guid) { GUID = guid; }
        public Guid GUID { get; }
        public string SchemaName { get; internal set; } = "";
        internal Dictionary<string, Field> Campos { get; } = new();

        public static Schema Lookup(Guid guid) => Registradas.TryGetValue(guid, out var s) ? s : null;
        public Field GetField(string fieldName) => Campos.TryGetValue(fieldName, out var f) ? f : null;
    }
}
