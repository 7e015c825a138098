// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly List<string> _fields = new();
        private string _name = "";
        public SchemaBuilder(Guid guid) { _guid = guid; }
        public void SetSchemaName(string name) => _name = name;
        public void AddSimpleField(string fieldName, Type fieldType) => _fields.Add(fieldName);
        public Schema Finish() => new Schema(_guid, _name, _fields);
    }
}
