// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
using System.IO;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A shared-parameter file: one line per definition, "group&lt;TAB&gt;name&lt;TAB&gt;spec&lt;TAB&gt;guid&lt;TAB&gt;visible".
    /// </summary>
    public class DefinitionFile
    {
        private readonly string _path;

        internal DefinitionFile(string path)
        {
            _path = path;
            Groups = new DefinitionGroups { File = this };
            foreach (var line in System.IO.File.ReadAllLines(path).Where(l => l.Contains('\t')))
            {
                var f = line.Split('\t');
                var g = Groups[f[0]] ?? Add(f[0]);
                g.Definitions.Add(new ExternalDefinition(f[1], new ForgeTypeId(f[2]), Guid.Parse(f[3])) { Visible = f.Length < 5 || f[4] != "0" });
            }
        }

        public string Filename => _path;
        public DefinitionGroups Groups { get; }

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
