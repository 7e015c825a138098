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
        public abstract Mesh Triangulate();
    }
}
