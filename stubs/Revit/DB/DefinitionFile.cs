// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
using System.IO;
namespace Autodesk.Revit.DB
{
    public class DefinitionFile
    {
            public DefinitionFile(string filename) { Filename = filename; }
        public string Filename { get; }
        public DefinitionGroups Groups { get; } = new DefinitionGroups();
        private readonly string _path;

        private DefinitionGroup Add(string name)
        {
            var g = new DefinitionGroup(name, this);
            Groups.Add(g);
            return g;
        }

        internal void Save() => System.IO.File.WriteAllLines(_path, Groups.SelectMany(g => g.Definitions.OfType<ExternalDefinition>()
            .Select(d => $"{g.Name}\t{d.Name}\t{d.Spec}\t{d.GUID}\t{(d.Visible ? 1 : 0)}")));
}
}
