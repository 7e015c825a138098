// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB
{
    public class Line : Curve
    {
        private Line(XYZ origin, XYZ direction, double p0, double p1, bool bound)
        {
            Origin = origin; Direction = direction.Normalize(); P0 = p0; P1 = p1; IsBound = bound;
        }

        public XYZ Origin { get; }
        public XYZ Direction { get; }
        public override double Length => Math.Abs(P1 - P0);

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double l = endpoint1.DistanceTo(endpoint2);
            if (l < 0.00256026455729167) throw new Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, endpoint2 - endpoint1, 0, l, true);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, direction, 0, 1, false);

        protected override XYZ At(double raw) => Origin + Direction * raw;
        public override Curve CreateTransformed(Transform t) => new Line(t.OfPoint(Origin), t.OfVector(Direction), P0, P1, IsBound);
        public override Curve CreateReversed() => new Line(GetEndPoint(1), Direction.Negate(), 0, Length, IsBound);
    }
}
