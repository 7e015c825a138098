/*
 * Groups the beam pieces, supports and spans of one line with the frame that places it: Origin,
 * Direction and Across. PointAt turns line coordinates into model points. The other members read
 * the lists: the first span, the summed length, the first beam's cover and whether the line has
 * more than one piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>
    /// A beam line, with its beams, supports and spans.
    /// </summary>
    public sealed class BeamChain
    {
        public required string Label { get; set; }

        public required IReadOnlyList<BeamGeometry> Beams { get; set; }

        public required IReadOnlyList<BeamSupport> Supports { get; set; }

        /// <summary>
        /// In running order.
        /// </summary>
        public required IReadOnlyList<BeamSpan> Spans { get; set; }

        /// <summary>
        /// Of the first beam, at the left end of the line.
        /// </summary>
        public required XYZ Origin { get; set; }

        public required XYZ Direction { get; set; }

        public required XYZ Across { get; set; }

        public BeamSpan Section
        {
            get
            {
                // A line with no spans throws here rather than returning null, so callers get
                // either the first span or an exception.
                if (Spans.Count <= 0)
                    throw new InvalidOperationException(Resources.Messages.BeamChainNoSupport());
                return Spans[0];
            }
        }

        /// <summary>
        /// Along the centre line.
        /// </summary>
        public double TotalLength => Beams.Sum(c => c.Length);

        /// <summary>
        /// Reads only the first beam, so the line must hold at least one beam, and the cover of
        /// later pieces is ignored.
        /// </summary>
        public double Cover => Beams[0].Cover;

        /// <summary>
        /// A single piece is not a chain, even when it has several spans.
        /// </summary>
        public bool IsChain { get => Beams.Count > 1; }

        /// <summary>
        /// A point in model space: station along the centre line, across in
        /// the face of the drawing, up in the vertical.
        /// </summary>
        public XYZ PointAt(double station, double across, double up)
        {
            // Each axis is scaled by its value: Origin (0,0,3), Direction (1,0,0), Across (0,1,0),
            // station 2, across 0.1, up -0.5 give (2, 0.1, 2.5). Up is always the global vertical,
            // and station is a true distance only while Direction is a unit vector.
            return Origin + Direction * station + Across * across + XYZ.BasisZ * up;
        }

        /// <returns>
        /// <c>Beam group: 1 beam, 1 span, L = 3.2 m</c>
        /// </returns>
        public string Describe()
        {
            // The length is the summed beam length through Units.FeetToCm, divided by 100.
            return string.Format(
                Resources.Messages.BeamChainDescribe(),
                Label,
                Beams.Count,
                Spans.Count,
                Units.FeetToCm(TotalLength) / 100);
        }
    }
}
