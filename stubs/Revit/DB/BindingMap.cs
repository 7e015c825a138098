// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class BindingMap
    {
        private readonly Dictionary<string, (Definition, Binding, ForgeTypeId)> _map = new();
        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId) { if (_map.ContainsKey(key.Name)) return false; _map[key.Name] = (key, item, groupTypeId); return true; }
        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId) { _map[key.Name] = (key, item, groupTypeId); return true; }
        public bool Contains(Definition key) => _map.ContainsKey(key.Name);
        public int Size => _map.Count;
        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_map.Values.Select(v => (v.Item1, v.Item2)).ToList());
    }
}
