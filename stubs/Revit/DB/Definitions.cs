// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Definitions
    {
        private readonly List<Definition> _items = new();
        public Definition this[string name] => _items.FirstOrDefault(d => d.Name == name);
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
        if (this[options.Name] != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A definition named " + options.Name + " exists.");
        var d = new ExternalDefinition(options.Name) { GUID = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID, Description = options.Description, DataType = options.Type };
        _items.Add(d);
        return d;
        }
        public int Size => _items.Count;
    }
}
