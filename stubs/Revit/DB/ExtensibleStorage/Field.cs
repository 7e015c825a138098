// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Field
    {
        internal Field(Schema schema, string name) { Schema = schema; FieldName = name; }
        public Schema Schema { get; }
        public string FieldName { get; }
    }
}
