// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Edge : GeometryObject
    {
        private readonly Curve _curve;
        /// <summary>Stand-in only: the edge along the curve.</summary>
        public Edge(Curve curve) { _curve = curve; }
        public Curve AsCurve() => _curve;
        public IList<XYZ> Tessellate() => _curve.Tessellate();
    }
}
