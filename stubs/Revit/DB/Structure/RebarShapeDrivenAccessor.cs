// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Structure
{
    /// <summary>Lays a shape-driven bar out as one bar or as a set spread along its normal.</summary>
    public class RebarShapeDrivenAccessor
    {
        private readonly Rebar _rebar;
        internal RebarShapeDrivenAccessor(Rebar rebar) { _rebar = rebar; }
        public void SetLayoutAsSingle() { _rebar.Spacing = 0; _rebar.ArrayLength = 0; _rebar.Quantity = 1; }
        /// <summary>As many bars as keep every gap within the spacing: ceil(length / spacing) + 1.</summary>
        public void SetLayoutAsMaximumSpacing(double spacing, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
        {
            if (spacing <= 0 || arrayLength < 0) throw new Exceptions.ArgumentException("The spacing must be positive.");
            _rebar.Spacing = spacing;
            _rebar.ArrayLength = arrayLength;
            _rebar.Quantity = (int)Math.Ceiling(arrayLength / spacing - 1e-9) + 1 - (includeFirstBar ? 0 : 1) - (includeLastBar ? 0 : 1);
        }
    }
}
