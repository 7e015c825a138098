// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class DefinitionGroup
    {
        internal DefinitionGroup(string name, DefinitionFile file) { Name = name; Definitions = new Definitions { File = file }; }
        public string Name { get; }
        public Definitions Definitions { get; }
        public DefinitionGroup(string name) { Name = name; }
    }
}
