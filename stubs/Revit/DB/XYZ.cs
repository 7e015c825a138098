// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A point or vector in feet; the math is done for real.</summary>
    public class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        /// <summary>
        /// Any index other than 0 or 1 gives Z in this stub, unlike Revit, where an index outside 0
        /// to 2 throws ArgumentOutOfRangeException.
        /// </summary>
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;

        public XYZ Add(XYZ o) => new XYZ(X + o.X, Y + o.Y, Z + o.Z);
        public XYZ Subtract(XYZ o) => new XYZ(X - o.X, Y - o.Y, Z - o.Z);
        public XYZ Multiply(double f) => new XYZ(X * f, Y * f, Z * f);
        public XYZ Divide(double f) => new XYZ(X / f, Y / f, Z / f);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { double l = GetLength(); return l < 1e-12 ? Zero : Divide(l); }
        public double DistanceTo(XYZ o) => Subtract(o).GetLength();
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) <= tolerance;

        /// <summary>Unsigned angle in radians, 0..π.</summary>
        public double AngleTo(XYZ o)
        {
            double l = GetLength() * o.GetLength();
            return l < 1e-12 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(o) / l)));
        }

        /// <summary>Angle from this to o, counterclockwise about normal, 0..2π.</summary>
        public double AngleOnPlaneTo(XYZ o, XYZ normal)
        {
            XYZ n = normal.Normalize();
            XYZ a = Subtract(n.Multiply(DotProduct(n))), b = o.Subtract(n.Multiply(o.DotProduct(n)));
            double ang = Math.Atan2(n.DotProduct(a.CrossProduct(b)), a.DotProduct(b));
            return ang < 0 ? ang + 2 * Math.PI : ang;
        }

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
        public static XYZ operator *(double f, XYZ a) => a.Multiply(f);
        public static XYZ operator /(XYZ a, double f) => a.Divide(f);

        public override string ToString() => $"({X:0.######}, {Y:0.######}, {Z:0.######})";
    }
}
