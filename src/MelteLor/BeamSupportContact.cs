/*
 * Decides from vertical extents alone whether a body holds a beam up from below: its bottom must
 * sit clearly under the soffit and its top must reach the soffit within tolerance.
 */
using Annotations;

namespace MelteLor
{
    /// <summary>
    /// Pure geometry — no Revit API.
    /// </summary>
    public static class BeamSupportContact
    {
        /// <summary>
        /// True when a candidate body lies below a beam soffit and its top surface meets the
        /// soffit within tolerance. In Revit Z is up, lower level means smaller Z.
        /// </summary>
        public static bool IsSupportingFromBelow(
            double candidateBottom,
            double candidateTop,
            double beamSoffit,
            double tolerance)
        {
            if (!double.IsFinite(candidateBottom)
                || !double.IsFinite(candidateTop)
                || !double.IsFinite(beamSoffit)
                || !double.IsFinite(tolerance)
                || tolerance < 0.0
                || candidateTop <= candidateBottom)
                return false;

            // For example, with soffit 10 and tolerance 0.1, bottom 5 and top 9.95 pass (5 < 9.9,
            // 9.95 >= 9.9), but top 9.85 fails; there is no upper limit on the top.
            return candidateBottom < beamSoffit - tolerance
                && candidateTop >= beamSoffit - tolerance;
        }
    }
}
