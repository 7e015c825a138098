// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A face bounded by one loop of straight edges.</summary>
    public class Face : GeometryObject
    {
        protected readonly List<XYZ> Vertices = new();
        protected Face(IEnumerable<XYZ> vertices) { Vertices.AddRange(vertices); }

        public double Area { get; protected set; }

        public EdgeArrayArray EdgeLoops
        {
            get
            {
                var loop = new EdgeArray();
                for (int i = 0; i < Vertices.Count; i++) loop.Add(new Edge(Vertices[i], Vertices[(i + 1) % Vertices.Count]));
                return new EdgeArrayArray { loop };
            }
        }

        public IList<CurveLoop> GetEdgesAsCurveLoops() =>
            new List<CurveLoop> { CurveLoop.Create(Enumerable.Range(0, Vertices.Count).Select(i => (Curve)Line.CreateBound(Vertices[i], Vertices[(i + 1) % Vertices.Count])).ToList()) };

        public virtual bool IsInside(UV point) => false;
        public virtual BoundingBoxUV GetBoundingBox() => new BoundingBoxUV(0, 0, 0, 0);
        public virtual XYZ Evaluate(UV parameters) => Vertices.Count > 0 ? Vertices[0] : XYZ.Zero;
        public virtual XYZ ComputeNormal(UV point) => XYZ.BasisZ;
        public Mesh Triangulate() => new Mesh(Vertices.ToList(), Enumerable.Range(1, Math.Max(0, Vertices.Count - 2)).Select(i => new MeshTriangle(0, i, i + 1)).ToList());
    }
}
