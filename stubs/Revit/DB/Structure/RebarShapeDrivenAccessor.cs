// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    public class RebarShapeDrivenAccessor : IDisposable
    {
        private readonly Rebar _rebar;

        public RebarShapeDrivenAccessor(Rebar rebar) { _rebar = rebar; }

        public void SetLayoutAsSingle()
        {
            _rebar.NumberOfBarPositions = 1;
            _rebar.Spacing = 0;
        }

        public void SetLayoutAsNumberWithSpacing(int numberOfBarPositions, double spacing, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
        {
            if (numberOfBarPositions < 1) throw new Autodesk.Revit.Exceptions.ArgumentException("numberOfBarPositions");
            _rebar.NumberOfBarPositions = numberOfBarPositions - (includeFirstBar ? 0 : 1) - (includeLastBar ? 0 : 1);
            _rebar.Spacing = spacing;
            _rebar.BarsOnNormalSide = barsOnNormalSide;
        }

        /// <summary>Fits the bar's loop, outer face included, to the box from origin along xVec and yVec:
        /// the centreline runs half a bar diameter inside the box.</summary>
        public void ScaleToBox(XYZ origin, XYZ xVec, XYZ yVec)
        {
            double r = (_rebar.BarType?.BarModelDiameter ?? 0) / 2;
            XYZ u = xVec.Normalize() * r, v = yVec.Normalize() * r;
            XYZ p0 = origin + u + v, p1 = origin + xVec - u + v, p2 = origin + xVec + yVec - u - v, p3 = origin + yVec + u - v;
            _rebar.Curves = new List<Curve> { Line.CreateBound(p0, p1), Line.CreateBound(p1, p2), Line.CreateBound(p2, p3), Line.CreateBound(p3, p0) };
        }

        public void Dispose() { }
        /// <summary>As many bars as keep every gap within the spacing: ceil(length / spacing) + 1.</summary>
        public void SetLayoutAsMaximumSpacing(double spacing, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
        {
            if (spacing <= 0 || arrayLength < 0) throw new Exceptions.ArgumentException("The spacing must be positive.");
            _rebar.Spacing = spacing;
            _rebar.ArrayLength = arrayLength;
            _rebar.Quantity = (int)Math.Ceiling(arrayLength / spacing - 1e-9) + 1 - (includeFirstBar ? 0 : 1) - (includeLastBar ? 0 : 1);
        }
        /// <summary>Moves the first bar onto bar number barPositionIndex.</summary>
        public Transform GetBarPositionTransform(int barPositionIndex) =>
            Transform.CreateTranslation(_rebar.Normal * (_rebar.Spacing * barPositionIndex * (_rebar.BarsOnNormalSide ? 1 : -1)));
        public double ArrayLength => _rebar.NumberOfBarPositions > 1 ? _rebar.Spacing * (_rebar.NumberOfBarPositions - 1) : 0.0;
    }
}
