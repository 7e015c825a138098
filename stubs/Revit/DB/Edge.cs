// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Edge : GeometryObject
    {
        private readonly Curve _curve;

        public Edge(Curve curve) { _curve = curve; }

        public Curve AsCurve() => _curve;
        public double ApproximateLength => _curve.Length;
        public XYZ Evaluate(double parameter) => _curve.Evaluate(parameter, true);

        public IList<XYZ> Tessellate() => _curve.Tessellate();
        public Edge(XYZ start, XYZ end) : this(Line.CreateBound(start, end)) { }
    }
}
