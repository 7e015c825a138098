// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Definition
    {
        public Definition(string name) { Name = name; }
        public string Name { get; }
        public ForgeTypeId DataType { get; set; } = new ForgeTypeId("");
        public ForgeTypeId GetDataType() => DataType;
    }
}
