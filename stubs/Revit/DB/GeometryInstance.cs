// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class GeometryInstance : GeometryObject
    {
        public GeometryInstance(GeometryElement geometry) { Geometry = geometry; }
        public GeometryElement Geometry { get; }
        public GeometryElement GetInstanceGeometry() => Geometry;
    }
}
