// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class PlanarFace : Face
    {
        private readonly List<XYZ> _points;

        public PlanarFace(IList<XYZ> points, XYZ outwardNormal)
        {
            _points = points.ToList();
            FaceNormal = outwardNormal.Normalize();
            Origin = _points[0];
            XVector = (_points[1] - _points[0]).Normalize();
            YVector = FaceNormal.CrossProduct(XVector).Normalize();
            var edges = new EdgeArray();
            for (int i = 0; i < _points.Count; i++) edges.Append(new Edge(Line.CreateBound(_points[i], _points[(i + 1) % _points.Count])));
            EdgeLoops.Append(edges);
        }

        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }

        public override double Area
        {
            get
            {
                var uv = _points.Select(ToUV).ToList();
                double a = 0;
                for (int i = 0; i < uv.Count; i++) a += uv[i].U * uv[(i + 1) % uv.Count].V - uv[(i + 1) % uv.Count].U * uv[i].V;
                return Math.Abs(a) / 2;
            }
            // An assigned area is ignored and the getter always works it out again from the
            // points; Revit's Face.Area has no setter at all.
            set { }
        }

        private UV ToUV(XYZ p) => new UV((p - Origin).DotProduct(XVector), (p - Origin).DotProduct(YVector));

        public override IntersectionResult Project(XYZ point)
        {
            double h = (point - Origin).DotProduct(FaceNormal);
            XYZ onPlane = point - FaceNormal * h;
            return new IntersectionResult(onPlane, 0, Math.Abs(h)) { UVPoint = ToUV(onPlane) };
        }

        public override bool IsInside(UV point)
        {
            var uv = _points.Select(ToUV).ToList();
            bool inside = false;
            for (int i = 0, j = uv.Count - 1; i < uv.Count; j = i++)
                if ((uv[i].V > point.V) != (uv[j].V > point.V)
                    && point.U < (uv[j].U - uv[i].U) * (point.V - uv[i].V) / (uv[j].V - uv[i].V) + uv[i].U)
                    inside = !inside;
            return inside;
        }
        public override IList<CurveLoop> GetEdgesAsCurveLoops()
        {
            var loop = new CurveLoop();
            for (int i = 0; i < _points.Count; i++) loop.Append(Line.CreateBound(_points[i], _points[(i + 1) % _points.Count]));
            return new List<CurveLoop> { loop };
        }

        public override BoundingBoxUV GetBoundingBox()
        {
            var uv = _points.Select(ToUV).ToList();
            return new BoundingBoxUV(uv.Min(p => p.U), uv.Min(p => p.V), uv.Max(p => p.U), uv.Max(p => p.V));
        }

        public override XYZ Evaluate(UV p) => Origin + XVector * p.U + YVector * p.V;

        public override XYZ ComputeNormal(UV point) => FaceNormal;
        internal IReadOnlyList<XYZ> Points => _points;
        /// <summary>
        /// Triangles fan out from the first point, which covers the face only when it is convex,
        /// whereas Revit's Triangulate handles faces of any shape.
        /// </summary>
        public override Mesh Triangulate() => new Mesh(_points, Enumerable.Range(1, Math.Max(0, _points.Count - 2)).Select(i => new MeshTriangle(0, (uint)i, (uint)i + 1)).ToList());

        /// <summary>Stand-in only: the rectangle origin + u·xVector + v·yVector, 0..width by 0..height.</summary>
        public PlanarFace(XYZ origin, XYZ xVector, XYZ yVector, double width, double height)
            : this(new[] { origin, origin + xVector * width, origin + xVector * width + yVector * height, origin + yVector * height }, xVector.CrossProduct(yVector)) { }

        /// <summary>Stand-in only: the six outward faces of a box.</summary>
        internal static IEnumerable<Face> DeCaja(XYZ a, XYZ b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            yield return new PlanarFace(new XYZ(a.X, a.Y, b.Z), XYZ.BasisX, XYZ.BasisY, dx, dy);
            yield return new PlanarFace(a, XYZ.BasisY, XYZ.BasisX, dy, dx);
            yield return new PlanarFace(a, XYZ.BasisX, XYZ.BasisZ, dx, dz);
            yield return new PlanarFace(new XYZ(a.X, b.Y, a.Z), XYZ.BasisZ, XYZ.BasisX, dz, dx);
            yield return new PlanarFace(a, XYZ.BasisZ, XYZ.BasisY, dz, dy);
            yield return new PlanarFace(new XYZ(b.X, a.Y, a.Z), XYZ.BasisY, XYZ.BasisZ, dy, dz);
        }
    }
}
