// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objetos;
        public GeometryElement(IEnumerable<GeometryObject> objetos) { _objetos = objetos.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objetos.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
