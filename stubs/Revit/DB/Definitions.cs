// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Definitions : List<Definition>
    {
        internal DefinitionFile File { get; set; }
        public Definition this[string name] => this.FirstOrDefault(d => d.Name == name);

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (this[options.Name] != null) throw new Exceptions.ArgumentException("A definition with this name already exists.");
            var d = new ExternalDefinition(options.Name, options.Type, options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID) { Visible = options.Visible };
            Add(d);
            File?.Save();
            return d;
        }
        public int Size => Count;
    }
}
