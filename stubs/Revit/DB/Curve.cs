// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A bound curve given by its parameter range; subclasses map a raw parameter to a point.</summary>
    public abstract class Curve : GeometryObject
    {
        protected double P0, P1;

        public bool IsBound { get; protected set; } = true;
        public abstract double Length { get; }
        public double ApproximateLength => Length;
        public Reference Reference => null;

        /// <summary>Point at a parameter; normalized takes 0..1 along the bound curve.</summary>
        public XYZ Evaluate(double parameter, bool normalized) => At(normalized ? P0 + (P1 - P0) * parameter : parameter);
        public XYZ GetEndPoint(int index) => At(index == 0 ? P0 : P1);
        public double GetEndParameter(int index) => index == 0 ? P0 : P1;

        protected abstract XYZ At(double raw);
        public abstract Curve CreateTransformed(Transform transform);
        public abstract Curve CreateReversed();
        public Curve Clone() => CreateTransformed(Transform.Identity);

        public virtual IList<XYZ> Tessellate()
        {
            int n = this is Line ? 1 : Math.Max(8, (int)Math.Ceiling(Length / 0.25));
            return Enumerable.Range(0, n + 1).Select(i => Evaluate((double)i / n, true)).ToList();
        }

        /// <summary>The nearest point of the curve to a point, by sampling then refining.</summary>
        public IntersectionResult Project(XYZ point)
        {
            double best = 0, bestD = double.MaxValue;
            for (int i = 0; i <= 200; i++)
            {
                double t = P0 + (P1 - P0) * i / 200.0, d = At(t).DistanceTo(point);
                if (d < bestD) { bestD = d; best = t; }
            }
            double step = (P1 - P0) / 200.0;
            for (int k = 0; k < 40; k++, step /= 2)
                foreach (double t in new[] { best - step, best + step })
                    if (t >= Math.Min(P0, P1) && t <= Math.Max(P0, P1) && At(t).DistanceTo(point) < bestD) { bestD = At(t).DistanceTo(point); best = t; }
            return new IntersectionResult(At(best), best, bestD);
        }

        public double Distance(XYZ point) => Project(point).Distance;
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double raw = normalized ? P0 + (P1 - P0) * parameter : parameter, h = Math.Max(1e-6, Math.Abs(P1 - P0) * 1e-6);
            var t = Transform.CreateTranslation(At(raw)); t.BasisX = (At(raw + h) - At(raw - h)) / (2 * h); return t;
        }
        public double ComputeNormalizedParameter(double rawParameter) => (rawParameter - P0) / (P1 - P0);
        public void MakeBound(double startParameter, double endParameter) { P0 = startParameter; P1 = endParameter; }
    }
}
