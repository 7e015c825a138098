// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A flat polygonal face: its corner points in order, its outward normal.</summary>
    public class PlanarFace : Face
    {
        private readonly List<XYZ> _points;
        public PlanarFace(IList<XYZ> points, XYZ normal) { _points = points.ToList(); FaceNormal = normal.Normalize(); }
        public XYZ FaceNormal { get; }
        public XYZ Origin => _points[0];
        internal IReadOnlyList<XYZ> Points => _points;
        public override double Area
        {
            get
            {
                var s = XYZ.Zero;
                for (int i = 0; i < _points.Count; i++) s += _points[i].CrossProduct(_points[(i + 1) % _points.Count]);
                return Math.Abs(s.DotProduct(FaceNormal)) / 2;
            }
        }
        private List<Curve> Sides() => _points.Select((p, i) => (Curve)Line.CreateBound(p, _points[(i + 1) % _points.Count])).ToList();
        public override EdgeArrayArray EdgeLoops
        {
            get { var loop = new EdgeArray(); foreach (var c in Sides()) loop.Append(new Edge(c)); var all = new EdgeArrayArray(); all.Append(loop); return all; }
        }
        public override IList<CurveLoop> GetEdgesAsCurveLoops() => new List<CurveLoop> { CurveLoop.Create(Sides()) };
        public override Mesh Triangulate() => new Mesh(_points, Enumerable.Range(1, Math.Max(0, _points.Count - 2)).Select(i => new MeshTriangle(0, (uint)i, (uint)i + 1)).ToList());
    }
}
