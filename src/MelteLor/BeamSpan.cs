/*
 * Describes one span of a beam line by its stations along the line, its section and the supports
 * at each end. It derives its length, midpoint, a one-based label and a printable summary from
 * those stored values. Nothing is computed when the span is built, so the derived members always
 * follow the current Start, End and Index.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>
    /// A bay of a beam between two supports.
    /// </summary>
    public sealed class BeamSpan
    {
        /// <summary>
        /// Position in the run, from 0.
        /// </summary>
        public required int Index { get; set; }

        public required double Start { get; set; }
        public required double End { get; set; }
        public required double Width { get; set; }
        public required double Height { get; set; }

        public required double CentreUp { get; set; }

        /// <remarks>
        /// This could be one beam, or several, if the line has been broken by
        /// supports inside it.
        /// </remarks>
        public required IReadOnlyList<ElementId> Beams { get; set; }

        public required BeamSupport LeftSupport { get; set; }
        public required BeamSupport RightSupport { get; set; }

        /// <summary>
        /// Length, between the supports.
        /// </summary>
        public double ClearSpan { get => End - Start; }

        /// <summary>
        /// Halfway between Start and End: Start 2 and End 7.5 give 4.75.
        /// </summary>
        public double MidStation { get => (Start + End) * 0.5; }


        /// <summary>
        /// Index is zero-based, so Index 0 gets 1 after the prefix.
        /// </summary>
        public string Label { get => Resources.Messages.BeamSpanLabelPrefix() + (Index + 1); }

        /// <returns>
        /// <c>Span N: L m, W×H cm</c>
        /// </returns>
        public string Describe()
        {
            // Length goes through Units.FeetToCm and is then divided by 100, but width and height
            // are not, so the length prints in a unit a hundred times larger.
            return string.Format(
                Resources.Messages.BeamSpanDescribe(),
                Label,
                Units.FeetToCm(ClearSpan) / 100,
                Units.FeetToCm(Width),
                Units.FeetToCm(Height));
        }
    }
}
