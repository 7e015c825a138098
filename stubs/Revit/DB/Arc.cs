// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>A circular arc: Center + Radius·(cos t·XDirection + sin t·YDirection), t from P0 to P1.</summary>
    public class Arc : Curve
    {
        private Arc(XYZ center, double radius, double start, double end, XYZ xAxis, XYZ yAxis)
        {
            Center = center; Radius = radius; P0 = start; P1 = end;
            XDirection = xAxis.Normalize(); YDirection = yAxis.Normalize();
        }

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection).Normalize();
        public override double Length => Radius * Math.Abs(P1 - P0);

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
            => new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);

        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle)
            => new Arc(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);

        /// <summary>The arc from end0 to end1 through pointOnArc.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = end0 - pointOnArc, b = end1 - pointOnArc, n = a.CrossProduct(b);
            if (n.GetLength() < 1e-12) throw new Exceptions.ArgumentsInconsistentException("The points are collinear.");
            XYZ center = pointOnArc + (b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(n) / (2 * n.DotProduct(n));
            // n points so that end0 -> pointOnArc -> end1 turns counterclockwise about -n; flip it.
            XYZ normal = n.Negate().Normalize();
            XYZ x = (end0 - center).Normalize(), y = normal.CrossProduct(x);
            double r = end0.DistanceTo(center);
            double Ang(XYZ p) { double t = Math.Atan2((p - center).DotProduct(y), (p - center).DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }
            return new Arc(center, r, 0, Ang(end1), x, y);
        }

        protected override XYZ At(double t) => Center + (XDirection * Math.Cos(t) + YDirection * Math.Sin(t)) * Radius;
        public override Curve CreateTransformed(Transform t) => new Arc(t.OfPoint(Center), Radius, P0, P1, t.OfVector(XDirection), t.OfVector(YDirection)) { IsBound = IsBound };
        public override Curve CreateReversed() => new Arc(Center, Radius, -P1, -P0, XDirection, YDirection.Negate());
    }
}
