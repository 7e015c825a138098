// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public abstract class Face : GeometryObject
    {
        public virtual double Area { get; set; }
        public Reference Reference { get; set; }
        public EdgeArrayArray EdgeLoops { get; set; } = new EdgeArrayArray();

        public virtual IntersectionResult Project(XYZ point) => null;
        public virtual bool IsInside(UV point) => false;

        public virtual IList<CurveLoop> GetEdgesAsCurveLoops() =>
            EdgeLoops.Select(loop => CurveLoop.Create(loop.Select(e => e.AsCurve()).ToList())).ToList();
        public abstract BoundingBoxUV GetBoundingBox();
        public abstract XYZ Evaluate(UV params_);
        public abstract XYZ ComputeNormal(UV point);
        /// <summary>Stand-in: a bound line against a planar face (crossing inside the face gives Overlap).</summary>
        public SetComparisonResult Intersect(Curve curve)
        {
            if (this is not PlanarFace f || curve is not Line) return SetComparisonResult.Disjoint;
            XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1);
            double da = (a - f.Origin).DotProduct(f.FaceNormal), db = (b - f.Origin).DotProduct(f.FaceNormal);
            if (da * db > 0 || Math.Abs(da - db) < 1e-12) return SetComparisonResult.Disjoint;
            XYZ p = a + (b - a) * (da / (da - db));
            XYZ d = p - f.Origin;
            return f.IsInside(new UV(d.DotProduct(f.XVector), d.DotProduct(f.YVector))) ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }
        public abstract Mesh Triangulate();
    }
}
