// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>Walks a binding map: Key is the definition, Current its binding.</summary>
    public class DefinitionBindingMapIterator
    {
        private readonly List<(Definition, Binding)> _items;
        private int _i = -1;
        internal DefinitionBindingMapIterator(List<(Definition, Binding)> items) { _items = items; }
        public bool MoveNext() => ++_i < _items.Count;
        public Definition Key => _items[_i].Item1;
        public object Current => _items[_i].Item2;
    }
}
