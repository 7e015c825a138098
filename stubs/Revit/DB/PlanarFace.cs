// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A flat face held as its outer polygon and normal; UV runs along XVector/YVector from Origin.</summary>
    public class PlanarFace : Face
    {
        private readonly List<XYZ> _pts;

        /// <summary>Stand-in only: the face through the polygon with the given outward normal.</summary>
        public PlanarFace(IList<XYZ> polygon, XYZ normal)
        {
            _pts = polygon.ToList();
            FaceNormal = normal.Normalize();
            Origin = _pts[0];
            XVector = (_pts[1] - _pts[0]).Normalize();
            YVector = FaceNormal.CrossProduct(XVector);
        }

        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }

        private UV Project(XYZ p) => new UV((p - Origin).DotProduct(XVector), (p - Origin).DotProduct(YVector));

        public override double Area
        {
            get
            {
                var uv = _pts.Select(Project).ToList();
                double a = 0;
                for (int i = 0; i < uv.Count; i++) { var p = uv[i]; var q = uv[(i + 1) % uv.Count]; a += p.U * q.V - q.U * p.V; }
                return Math.Abs(a) / 2;
            }
        }

        public override IList<CurveLoop> GetEdgesAsCurveLoops()
        {
            var loop = new CurveLoop();
            for (int i = 0; i < _pts.Count; i++) loop.Append(Line.CreateBound(_pts[i], _pts[(i + 1) % _pts.Count]));
            return new List<CurveLoop> { loop };
        }

        public override BoundingBoxUV GetBoundingBox()
        {
            var uv = _pts.Select(Project).ToList();
            return new BoundingBoxUV(uv.Min(p => p.U), uv.Min(p => p.V), uv.Max(p => p.U), uv.Max(p => p.V));
        }

        public override XYZ Evaluate(UV p) => Origin + XVector * p.U + YVector * p.V;

        public override XYZ ComputeNormal(UV point) => FaceNormal;

        /// <summary>Inside the (convex) polygon.</summary>
        public override bool IsInside(UV point)
        {
            var uv = _pts.Select(Project).ToList();
            int sign = 0;
            for (int i = 0; i < uv.Count; i++)
            {
                var p = uv[i]; var q = uv[(i + 1) % uv.Count];
                double c = (q.U - p.U) * (point.V - p.V) - (q.V - p.V) * (point.U - p.U);
                if (Math.Abs(c) < 1e-12) continue;
                int s = Math.Sign(c);
                if (sign == 0) sign = s; else if (s != sign) return false;
            }
            return true;
        }
    }
}
