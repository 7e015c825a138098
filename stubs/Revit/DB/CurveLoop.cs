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

        /// <summary>
        /// A closed loop of lines moved sideways by the distance (positive to the right of each line
        /// seen from the normal); corners are where consecutive moved lines meet.
        /// </summary>
        public static CurveLoop CreateViaOffset(CurveLoop original, double offsetDist, XYZ normal)
        {
            var lines = original.Select(c => c as Line ?? throw new Exceptions.ArgumentException("Only lines are offset.")).ToList();
            var moved = lines.Select(l => (P: l.GetEndPoint(0) + l.Direction.CrossProduct(normal).Normalize() * offsetDist, D: l.Direction)).ToList();
            var corners = new List<XYZ>();
            for (int i = 0; i < moved.Count; i++)
            {
                var (p, d) = moved[(i + moved.Count - 1) % moved.Count];
                var (q, e) = moved[i];
                double den = d.X * e.Y - d.Y * e.X;
                if (Math.Abs(den) < 1e-12) { corners.Add(q); continue; }
                double t = ((q.X - p.X) * e.Y - (q.Y - p.Y) * e.X) / den;
                corners.Add(new XYZ(p.X + d.X * t, p.Y + d.Y * t, q.Z));
            }
            return Create(corners.Select((c, i) => (Curve)Line.CreateBound(c, corners[(i + 1) % corners.Count])).ToList());
        }
        /// <summary>The closed band of the given width centred on a straight curve, in the plane of the normal.</summary>
        public static CurveLoop CreateViaThicken(Curve pCurve, double thickness, XYZ normal)
        {
            if (pCurve is not Line) throw new NotSupportedException("The stand-in thickens straight curves only.");
            XYZ a = pCurve.GetEndPoint(0), b = pCurve.GetEndPoint(1);
            XYZ n = normal.CrossProduct((b - a).Normalize()).Normalize() * (thickness / 2);
            return Create(new List<Curve> { Line.CreateBound(a + n, b + n), Line.CreateBound(b + n, b - n), Line.CreateBound(b - n, a - n), Line.CreateBound(a - n, a + n) });
        }
    }
}
