/*
 * Carries the placement and section of one beam piece: end points and direction, length and size,
 * offsets from the support axis, cover and an optional transform, with a short printable summary.
 * Every value is set from outside and none is recomputed from another. Whoever fills it must keep
 * Length, Direction and the end points consistent.
 */
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>
    /// One beam, or part of one broken by a support inside it.
    /// </summary>
    public sealed class BeamGeometry
    {
        /// <summary>
        /// Starts as the invalid id until the piece is tied to a model element.
        /// </summary>
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;

        public string Name { get; set; } = string.Empty;

        public string TypeName { get; set; } = string.Empty;

        public XYZ Start { get; set; } = XYZ.Zero;

        public XYZ End { get; set; } = XYZ.Zero;

        /// <summary>
        /// Unit vector along the centre line, from Start to End.
        /// </summary>
        public XYZ Direction { get; set; } = XYZ.BasisX;

        /// <summary>
        /// Stored as given, not derived from Start and End.
        /// </summary>
        public double Length { get; set; }

        public double Width { get; set; }
        public double Height { get; set; }

        /// <summary>
        /// From the centreline of the support to the centreline of the beam.
        /// A positive value is across the span, towards <see cref="BeamChain.Across"/>.
        /// </summary>
        public double AxisOffsetAcross { get; set; }

        /// <summary>
        /// From the centreline of the support to the centreline of the beam.
        /// Positive is up.
        /// </summary>
        public double AxisOffsetUp { get; set; }

        public double Cover { get; set; }
        public bool CoverIsUniform { get; set; } = true;

        /// <remarks>
        /// Measured at the start of the run.
        /// </remarks>
        public double Elevation { get => Start.Z; }

        /// <summary>
        /// Null when no transform has been supplied, so callers must check it before applying it.
        /// </summary>
        public Transform? ToReal { get; set; }

        public string Describe()
        {
            // Only the length is divided by 100 after Units.FeetToCm; width and height print as
            // converted.
            return string.Format(
                Resources.Messages.BeamGeometryDescribe(),
                TypeName,
                Units.FeetToCm(Width),
                Units.FeetToCm(Height),
                Units.FeetToCm(Length) / 100);
        }
    }
}
