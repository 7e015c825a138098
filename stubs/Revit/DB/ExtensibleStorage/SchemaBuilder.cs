// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly List<string> _fields = new();
        private string _name = "";

        public SchemaBuilder(Guid guid) { _guid = guid; }

        public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetDocumentation(string documentation) => this;
        public SchemaBuilder AddSimpleField(string fieldName, Type fieldType) { _fields.Add(fieldName); return this; }
        public Schema Finish() => new Schema(_guid, _name, _fields);
    }
}
