/*
 * Holds the result of one planning run: target elevations by graph index, per-segment rows
 * converted for display, and lists of warnings and errors. The planner fills it in and the caller
 * checks Ok. ApplyElevations then writes the planned Z values back onto the nodes while keeping
 * their plan positions.
 */
using System.Collections.Generic;
using App.Icons;
using Autodesk.Revit.DB;
using Messages = Resources.Messages;

namespace MelteLor
{
    /// <summary>
    /// One segment after slope planning: its drop and its inverts.
    /// </summary>
    public sealed class SlopeRow
    {
        /// <summary>Creates a row from lengths and elevations in feet.</summary>
        public SlopeRow(string tag, double horizontalLength, double drop, double upstreamInvert, double downstreamInvert, bool vertical)
        {
            Tag = tag;
            // Lengths arrive in feet, and millimetres divided by 1000 give metres, so 3.28084 ft
            // becomes 1.0 m.
            HorizontalLengthM = Units.FeetToMm(horizontalLength) / 1000.0;
            // The drop stays in millimetres because Percent divides it by 10 and by the length in
            // metres: a drop of 20 mm over 1 m gives 20 / 10 / 1 = 2%. A zero or NaN length gives
            // 0.
            DropMm = Units.FeetToMm(drop);
            // These are inverts, not axis heights; the planner passes them in already lowered by
            // half the pipe diameter.
            UpstreamInvertM = Units.FeetToMm(upstreamInvert) / 1000.0;
            DownstreamInvertM = Units.FeetToMm(downstreamInvert) / 1000.0;
            Vertical = vertical;
        }

        /// <summary>Identifies the segment.</summary>
        public string Tag { get; }

        /// <summary>Horizontal projected length, in metres.</summary>
        public double HorizontalLengthM { get; }

        /// <summary>Signed drop along the flow, in millimetres.</summary>
        public double DropMm { get; }

        /// <summary>Realised slope in percent; a drop of 2 cm over 1 m is 2%.</summary>
        public double Percent => !(HorizontalLengthM > 1e-9) ? 0.0 : DropMm / 10.0 / HorizontalLengthM;

        /// <summary>True for the drain stack.</summary>
        public bool Vertical { get; }

        /// <summary>Invert at the upstream end, in metres.</summary>
        public double UpstreamInvertM { get; }

        /// <summary>Invert at the downstream end, in metres.</summary>
        public double DownstreamInvertM { get; }

        /// <summary>
        /// One line that can be shown to the user or written to a log file.
        /// </summary>
        public string Describe()
        {
            // A stack row shows only its height, as the absolute drop in metres, with no length or
            // percent.
            if (Vertical)
                return string.Format(Messages.RowStack, Tag, System.Math.Abs(DropMm) / 1000.0);
            return string.Format(Messages.RowSegment, Tag, HorizontalLengthM, Percent, DropMm, UpstreamInvertM, DownstreamInvertM);
        }
    }

    /// <summary>
    /// The computed, not-yet-applied slope: the target elevation of every junction
    /// plus one row per segment.
    /// </summary>
    /// <remarks>
    /// Only graph indexes may appear here. Connectors, curves and Revit elements
    /// stay inside the command.
    /// </remarks>
    public sealed class SlopePlan
    {
        /// <summary>Target elevation by graph index.</summary>
        internal Dictionary<int, double> Elevations { get; } = new();

        /// <summary>One row per segment, already expressed in metres.</summary>
        public List<SlopeRow> Rows { get; } = new();

        /// <summary>Invert of the outlet end, in metres.</summary>
        public double OutletInvertM { get; set; }

        /// <summary>Largest invert rise above the outlet, in metres.</summary>
        public double TotalRiseM { get; set; }

        /// <summary>Non-blocking observations, e.g. a deviating fitting.</summary>
        public List<string> Warnings { get; } = new();

        /// <summary>Hard errors, e.g. a network that is not a tree.</summary>
        public List<string> Errors { get; } = new();

        /// <summary>True when <see cref="Errors"/> is empty.</summary>
        public bool Ok => Errors.Count == 0;

        /// <summary>
        /// Copies the planned elevations onto the given nodes.
        /// </summary>
        /// <param name="nodes">The nodes to update.</param>
        internal void ApplyElevations(IReadOnlyList<NetworkNode> nodes)
        {
            // Nodes without a planned elevation, such as those off the outlet's branch, keep their
            // current point.
            foreach (var node in nodes)
            {
                if (!Elevations.TryGetValue(node.Index, out var z))
                {
                    continue;
                }

                // A new point keeps the authored X and Y, so only the elevation changes.
                node.Point = new XYZ(node.Point.X, node.Point.Y, z);
            }
        }

        /// <summary>The outlet invert and the largest rise, for the summary box.</summary>
        public string Describe()
        {
            // Both values are already in metres, set by the planner after the walk.
            return string.Format(Messages.GradientSummary, OutletInvertM, TotalRiseM);
        }
    }
}
