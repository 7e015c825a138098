// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class DefinitionGroups
    {
        private readonly List<DefinitionGroup> _items = new();
        public DefinitionGroup this[string name] => _items.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name) { var g = new DefinitionGroup(name); _items.Add(g); return g; }
    }
}
