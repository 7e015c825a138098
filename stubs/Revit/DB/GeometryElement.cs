// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        public GeometryElement(IEnumerable<GeometryObject> objects = null) { if (objects != null) Objetos.AddRange(objects); }

        /// <summary>Stand-in only: the objects the element hands out.</summary>
        public List<GeometryObject> Objetos { get; } = new();
        public IEnumerator<GeometryObject> GetEnumerator() => Objetos.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
