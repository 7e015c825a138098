// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class SchemaBuilder
    {
        private readonly Schema _schema;
        public SchemaBuilder(Guid guid) { _schema = new Schema(guid); }
        public SchemaBuilder SetSchemaName(string schemaName) { _schema.SchemaName = schemaName; return this; }
        public SchemaBuilder AddSimpleField(string fieldName, Type fieldType) { _schema.Campos[fieldName] = new Field(fieldName, fieldType); return this; }
        public Schema Finish() { Schema.Registradas[_schema.GUID] = _schema; return _schema; }
    }
}
