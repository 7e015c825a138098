// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        public List<GeometryObject> Objetos { get; } = new();
        public IEnumerator<GeometryObject> GetEnumerator() => Objetos.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        private readonly List<GeometryObject> _objects = new();

        public GeometryElement(IEnumerable<GeometryObject> objects = null) { if (objects != null) _objects.AddRange(objects); }
            public GeometryElement() { }
    }
}
