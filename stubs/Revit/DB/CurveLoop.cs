// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
using System.Collections;

namespace Autodesk.Revit.DB
{
    /// <summary>Curves joined end to end; closed when the last one ends where the first starts.</summary>
    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new();

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (var c in curves) loop.Append(c);
            return loop;
        }

        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform) => Create(loop.Select(c => c.CreateTransformed(transform)).ToList());

        public void Append(Curve curve)
        {
            if (_curves.Count > 0 && !_curves[^1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), 1e-6))
                throw new Exceptions.ArgumentException("The curve does not start where the loop ends.");
            _curves.Add(curve);
        }

        public int NumberOfCurves() => _curves.Count;
        public bool IsOpen() => _curves.Count == 0 || !_curves[^1].GetEndPoint(1).IsAlmostEqualTo(_curves[0].GetEndPoint(0), 1e-6);
        public double GetExactLength() => _curves.Sum(c => c.Length);

        public void Flip()
        {
            var reversed = _curves.AsEnumerable().Reverse().Select(c => c.CreateReversed()).ToList();
            _curves.Clear();
            _curves.AddRange(reversed);
        }

        public bool HasPlane() => _curves.Count > 0;

        /// <summary>The loop's plane: through its first point, normal by Newell's method over tessellated points.</summary>
        public Plane GetPlane()
        {
            var pts = _curves.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ a = pts[i], b = pts[(i + 1) % pts.Count];
                nx += (a.Y - b.Y) * (a.Z + b.Z); ny += (a.Z - b.Z) * (a.X + b.X); nz += (a.X - b.X) * (a.Y + b.Y);
            }
            var n = new XYZ(nx, ny, nz);
            return Plane.CreateByNormalAndOrigin(n.IsZeroLength() ? XYZ.BasisZ : n, pts[0]);
        }

        /// <summary>True when the loop turns counterclockwise seen from the tip of normal.</summary>
        public bool IsCounterclockwise(XYZ normal)
        {
            var pts = _curves.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();
            XYZ sum = XYZ.Zero;
            for (int i = 0; i < pts.Count; i++) sum = sum + pts[i].CrossProduct(pts[(i + 1) % pts.Count]);
            return sum.DotProduct(normal) > 0;
        }

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>Plain offset: each curve moved by the distance to its left about the normal (straight runs, corners joined by the moved ends).</summary>
        public static CurveLoop CreateViaOffset(CurveLoop loop, double offsetDistance, XYZ normal) => Create(loop.Select(c => c.CreateTransformed(Transform.CreateTranslation(normal.CrossProduct((c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize()) * offsetDistance))).ToList());
    }
}
