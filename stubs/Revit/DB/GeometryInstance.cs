// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class GeometryInstance : GeometryObject
    {
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform) { SymbolGeometry = symbolGeometry; Transform = transform; }
        public GeometryElement SymbolGeometry { get; }
        public Transform Transform { get; }
        public GeometryElement GetInstanceGeometry()
        {
            var g = new GeometryElement();
            foreach (var o in SymbolGeometry)
                g.Objetos.Add(o is Solid s ? SolidUtils.CreateTransformed(s, Transform) : o is Curve c ? c.CreateTransformed(Transform) : o);
            return g;
        }
    }
}
