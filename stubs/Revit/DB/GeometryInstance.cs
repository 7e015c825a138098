// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class GeometryInstance : GeometryObject
    {
        public Transform Transform { get; set; } = Transform.Identity;
        public GeometryElement SymbolGeometry { get; set; } = new GeometryElement();

        public GeometryElement GetSymbolGeometry() => SymbolGeometry;
        public GeometryElement GetInstanceGeometry() => new GeometryElement(SymbolGeometry.Select(o => o is Solid s ? (GeometryObject)SolidUtils.CreateTransformed(s, Transform) : o));
        private readonly GeometryElement _geometry;
        /// <summary>Stand-in only: an instance whose geometry is already placed in model coordinates.</summary>
        public GeometryInstance(GeometryElement geometry) { _geometry = geometry; }
        public GeometryElement Geometry { get; }
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform) { SymbolGeometry = symbolGeometry; Transform = transform; }
    }
}
