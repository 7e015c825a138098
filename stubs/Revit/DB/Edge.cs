// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A straight edge of a solid or face.</summary>
    public class Edge : GeometryObject
    {
        private readonly Curve _curve;
        public Edge(Curve curve) { _curve = curve; }
        public Curve AsCurve() => _curve;
        public IList<XYZ> Tessellate() => _curve.Tessellate();
    }
}
