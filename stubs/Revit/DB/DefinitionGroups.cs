// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class DefinitionGroups : List<DefinitionGroup>
    {
        internal DefinitionFile File { get; set; }
        public DefinitionGroup this[string name] => this.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            var g = new DefinitionGroup(name, File);
            Add(g);
            File?.Save();
            return g;
        }
    }
}
