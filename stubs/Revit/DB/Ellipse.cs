// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    /// <summary>An elliptical arc: center + xAxis*rx*cos(t) + yAxis*ry*sin(t).</summary>
    public class Ellipse : Curve
    {
        /// <summary>
        /// Length here is the sum of 64 chords, a little short of the true arc, and CreateCurve
        /// checks nothing, whereas Revit rejects axes that are not orthogonal unit vectors.
        /// </summary>
        private Ellipse(XYZ center, double xRadius, double yRadius, XYZ xDirection, XYZ yDirection, double start, double end)
        { Center = center; RadiusX = xRadius; RadiusY = yRadius; XDirection = xDirection; YDirection = yDirection; P0 = start; P1 = end; }

        public XYZ Center { get; }
        public double RadiusX { get; }
        public double RadiusY { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public override double Length => Enumerable.Range(0, 64).Sum(i => At(P0 + (P1 - P0) * i / 64).DistanceTo(At(P0 + (P1 - P0) * (i + 1) / 64)));

        public static Curve CreateCurve(XYZ center, double xRadius, double yRadius, XYZ xAxis, XYZ yAxis, double startParameter, double endParameter)
            => new Ellipse(center, xRadius, yRadius, xAxis, yAxis, startParameter, endParameter);

        protected override XYZ At(double t) => Center + XDirection * (RadiusX * Math.Cos(t)) + YDirection * (RadiusY * Math.Sin(t));
        public override Curve CreateTransformed(Transform t) => new Ellipse(t.OfPoint(Center), RadiusX, RadiusY, t.OfVector(XDirection), t.OfVector(YDirection), P0, P1);
        public override Curve CreateReversed() => new Ellipse(Center, RadiusX, RadiusY, XDirection, YDirection.Negate(), -P1, -P0);
    }
}
