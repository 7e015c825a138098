// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class ExternalDefinition : Definition
    {
        public ExternalDefinition(string name) : base(name) { }
        public Guid GUID { get; set; }
        public string Description { get; set; } = "";
        public ForgeTypeId DataType { get; set; }
    }
}
