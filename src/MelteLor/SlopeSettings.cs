/*
 * Carries the user's slope, outlet point and optional outlet elevation for one planning run, and
 * checks them before planning starts. Validate collects every problem instead of stopping at the
 * first one, and the planner reads Outlet only after that list comes back empty. Fraction turns
 * Percent into a plain ratio, so 2 becomes 0.02. MinimumPercentFor converts the diameter to
 * millimetres before comparing, so 0.25 ft (76.2 mm) gets 1.5%.
 */
using System.Collections.Generic;
using Annotations;
using Autodesk.Revit.DB;
using Messages = Resources.Messages;

namespace MelteLor
{
    /// <summary>
    /// User options for the sloped pipe command.
    /// </summary>
    /// <remarks>
    /// Slopes here are in percent, not in degrees: a residential line is built with
    /// 2% or 3%.
    /// <para>
    /// The outlet is given by the user because a trunk can have several open ends.
    /// </para>
    /// </remarks>
    public sealed class SlopeSettings
    {
        /// <summary>Nominal slope in percent; 2 means a rise of 20 mm per 1 m.</summary>
        public double Percent { get; set; } = 1.0;

        /// <summary>Fractional form of <see cref="Percent"/>.</summary>
        public double Fraction => Percent / 100.0;

        /// <summary>
        /// If set, the outlet end is planned at this elevation instead of its
        /// authored Z.
        /// </summary>
        public double? OutletElevation { get; set; }

        /// <summary>
        /// Smallest acceptable slope for a pipe of the given diameter: 1.5% for a
        /// pipe up to DN 80, 1% for anything larger.
        /// </summary>
        /// <returns>The minimum slope in percent.</returns>
        public static double MinimumPercentFor(double diameterFeet)
        {
            // At-or-below DN 80 needs the steeper slope; above it 1% is enough.
            return Units.FeetToMm(diameterFeet) <= 80.0 ? 1.5 : 1.0;
        }

        /// <summary>The outlet point the plan starts from.</summary>
        public XYZ? Outlet { get; set; }

        /// <summary>Vertical tolerance in feet; 50 mm by default.</summary>
        public double VerticalTolerance { get; set; } = Units.MmToFeet(50.0);

        /// <summary>
        /// Validates these settings; returns one message per problem,
        /// or an empty list when they are usable.
        /// </summary>
        public IReadOnlyList<string> Validate()
        {
            var errors = new List<string>();
            // A NaN, infinite, zero or negative slope is rejected here; NaN also fails the later
            // comparison with 25, so it yields only this message.
            if (!double.IsFinite(Percent) || Percent <= 0.0)
                errors.Add(Messages.SlopePercent);

            // Only a supplied elevation is checked; when it is absent, the planner uses the outlet
            // node's own Z.
            if (OutletElevation is { } invert && !double.IsFinite(invert))
                errors.Add(Messages.OutletElevation);

            // Upper bound on the slope: 30 passes the first check and lands here, with its value
            // shown to one decimal in the user's culture.
            if (Percent > 25.0)
                errors.Add(Messages.SlopeTooSteep + Percent.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + Messages.SlopeTooSteepTail);

            // The planner reads Outlet with a null-forgiving operator once this list is empty, so
            // this check has to stay ahead of planning.
            if (Outlet is null)
                errors.Add(Messages.OutletMissing);

            return errors;
        }
    }
}
