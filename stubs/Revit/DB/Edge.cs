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

        /// <summary>Stand-in only: the twelve edges of a box.</summary>
        internal static IEnumerable<Edge> DeCaja(XYZ a, XYZ b)
        {
            var p = new[] { new XYZ(a.X, a.Y, a.Z), new XYZ(b.X, a.Y, a.Z), new XYZ(b.X, b.Y, a.Z), new XYZ(a.X, b.Y, a.Z) };
            var q = p.Select(v => new XYZ(v.X, v.Y, b.Z)).ToArray();
            for (int i = 0; i < 4; i++)
            {
                yield return new Edge(p[i], p[(i + 1) % 4]);
                yield return new Edge(q[i], q[(i + 1) % 4]);
                yield return new Edge(p[i], q[i]);
            }
        }
        public Curve Curve { get; }

        /// <summary>A face's own edges already run along its loop, so the curve is returned as is.</summary>
        public Curve AsCurveFollowingFace(Face faceForDirection) => _curve;
    }
}
