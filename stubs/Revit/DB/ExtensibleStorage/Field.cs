// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Field
    {
        public Field(Schema schema, string fieldName) { Schema = schema; FieldName = fieldName; }
        public Schema Schema { get; }
        public string FieldName { get; }
    }
}
