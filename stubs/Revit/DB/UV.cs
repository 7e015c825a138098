// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class UV
    {
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV Zero => new UV(0, 0);
        public UV Add(UV o) => new UV(U + o.U, V + o.V);
        public UV Subtract(UV o) => new UV(U - o.U, V - o.V);
        public UV Multiply(double f) => new UV(U * f, V * f);
        public double GetLength() => Math.Sqrt(U * U + V * V);
        public double DistanceTo(UV o) => Subtract(o).GetLength();
        public UV Normalize() { double l = GetLength(); return l < 1e-12 ? Zero : Multiply(1 / l); }
        public double DotProduct(UV o) => U * o.U + V * o.V;
        public static UV operator +(UV a, UV b) => a.Add(b);
        public static UV operator -(UV a, UV b) => a.Subtract(b);
        public static UV operator *(UV a, double f) => a.Multiply(f);
        /// <summary>
        /// A zero divisor gives infinite or NaN components here, whereas Revit's UV division throws
        /// for a divisor near zero.
        /// </summary>
        public static UV operator /(UV a, double f) => a.Multiply(1.0 / f);
    }
}
