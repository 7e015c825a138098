/*
 * Turns drawn line elements into network pieces by cutting each line where another line's end
 * touches it and, optionally, where two lines cross. Cut positions are kept per line as normalized
 * parameters from 0 to 1 in a sorted set, and each pair of consecutive cuts becomes a span.
 * Grouping then walks segments through the ends recorded on their shared nodes, and each group
 * gets a key built from its source element ids.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Messages = Resources.Messages;

namespace App.Icons
{
    /// <summary>
    /// Splits straight curve elements where they touch or cross each other and
    /// groups connected segments.
    /// </summary>
    internal static class CurveIntersector
    {
        /// <summary>
        /// Splits every straight curve at the points where another curve's end
        /// lies on it and, if requested, where two curves cross.
        /// </summary>
        /// <param name="curves">The curve elements; only lines are used.</param>
        /// <param name="tolerance">Distance within which an end counts as on a line.</param>
        /// <param name="splitAtCrossings">Whether crossing interiors are split too.</param>
        /// <returns>One span per piece between two split points.</returns>
        internal static List<CurveSpan> SplitCurves(IReadOnlyList<CurveElement> curves, double tolerance, bool splitAtCrossings)
        {
            // Non-line curves are dropped, and sorting by UniqueId makes the cut order and the
            // span order repeat from run to run.
            var lines = curves.Where(c => c.GeometryCurve is Line).OrderBy(c => c.UniqueId).ToList();
            // Each line starts with its own two ends, so a line with no cuts yields exactly one
            // span.
            var cuts = lines.Select(_ => new SortedSet<double> { 0.0, 1.0 }).ToArray();

            for (var i = 0; i < lines.Count; i++)
            {
                for (var j = i + 1; j < lines.Count; j++)
                {
                    var first = lines[i].GeometryCurve;
                    var second = lines[j].GeometryCurve;
                    var firstStart = first.GetEndPoint(0);
                    var secondStart = second.GetEndPoint(0);
                    var firstDirection = first.GetEndPoint(1) - firstStart;
                    var secondDirection = second.GetEndPoint(1) - secondStart;

                    // Each end of one line is projected onto the other line, in both directions,
                    // so a T-junction cuts the line it lands on.
                    AddProjection(firstStart, secondStart, secondDirection, cuts[j]);
                    AddProjection(firstStart + firstDirection, secondStart, secondDirection, cuts[j]);
                    AddProjection(secondStart, firstStart, firstDirection, cuts[i]);
                    AddProjection(secondStart + secondDirection, firstStart, firstDirection, cuts[i]);

                    var cross = firstDirection.DotProduct(secondDirection);
                    var firstSquared = firstDirection.DotProduct(firstDirection);
                    var secondSquared = secondDirection.DotProduct(secondDirection);
                    // By Lagrange's identity this equals the squared length of the cross product
                    // of the two directions, which is zero for parallel lines; the relative
                    // threshold of 1e-12 treats nearly parallel lines as parallel.
                    var denominator = firstSquared * secondSquared - cross * cross;
                    if (!splitAtCrossings || denominator < firstSquared * secondSquared * 1e-12)
                    {
                        continue;
                    }

                    var offset = firstStart - secondStart;
                    // s and t locate the closest points of the two infinite lines, as fractions of
                    // each direction vector.
                    var s = (cross * secondDirection.DotProduct(offset) - secondSquared * firstDirection.DotProduct(offset)) / denominator;
                    var t = (firstSquared * secondDirection.DotProduct(offset) - cross * firstDirection.DotProduct(offset)) / denominator;
                    // A crossing is kept only when it lies inside both lines and the closest
                    // points are within 1e-6 of each other, so skew lines that pass at different
                    // heights are not cut.
                    if (IsInterior(s, firstDirection) && IsInterior(t, secondDirection)
                        && (firstStart + s * firstDirection).DistanceTo(secondStart + t * secondDirection) <= 1e-6)
                    {
                        cuts[i].Add(s);
                        cuts[j].Add(t);
                    }
                }
            }

            var spans = new List<CurveSpan>();
            for (var k = 0; k < lines.Count; k++)
            {
                var line = lines[k].GeometryCurve;
                // With normalized parameters, Evaluate maps 0 and 1 to the line's ends, matching
                // the fractions stored in cuts.
                var points = cuts[k].Select(t => line.Evaluate(t, true)).ToList();
                for (var n = 1; n < points.Count; n++)
                {
                    spans.Add(new CurveSpan(lines[k], points[n - 1], points[n]));
                }
            }

            return spans;

            void AddProjection(XYZ point, XYZ origin, XYZ direction, SortedSet<double> parameters)
            {
                // t is the fraction along direction of the point's projection: on a 10 ft line, an
                // end projecting 4 ft along gives 0.4.
                var t = (point - origin).DotProduct(direction) / direction.DotProduct(direction);
                // An end must also lie within tolerance of the line itself, not merely project
                // onto it.
                if (IsInterior(t, direction) && point.DistanceTo(origin + t * direction) <= tolerance)
                {
                    parameters.Add(t);
                }
            }

            bool IsInterior(double t, XYZ direction)
            {
                var length = direction.GetLength();
                var along = t * length;
                // Positions within tolerance of either end are excluded, so ends that merely touch
                // add no near-zero spans; with a length of 10 and a tolerance of 0.1, only 0.1 <
                // along < 9.9 is accepted.
                return along > tolerance && along < length - tolerance;
            }
        }

        /// <summary>
        /// Groups segments that are connected through shared nodes.
        /// </summary>
        internal static List<List<NetworkSegment>> FindConnectedGroups(IReadOnlyList<NetworkSegment> segments)
        {
            // remaining removes duplicates from the input and marks which segments are already
            // placed in a group.
            var remaining = new HashSet<NetworkSegment>(segments);
            var groups = new List<List<NetworkSegment>>();
            foreach (var seed in segments)
            {
                // A seed already claimed by an earlier group, or a repeated entry, is skipped.
                if (!remaining.Remove(seed))
                {
                    continue;
                }

                var group = new List<NetworkSegment>();
                var queue = new Queue<NetworkSegment>();
                queue.Enqueue(seed);
                while (queue.Count > 0)
                {
                    var segment = queue.Dequeue();
                    group.Add(segment);
                    // Neighbours are all segments meeting either node, including this one, which
                    // is already removed and so is not queued again.
                    foreach (var end in segment.Start.Ends.Concat(segment.End.Ends))
                    {
                        if (remaining.Remove(end.Segment))
                        {
                            queue.Enqueue(end.Segment);
                        }
                    }
                }

                groups.Add(group);
            }

            return groups;
        }

        /// <summary>
        /// A key for a group: the distinct source element ids, sorted.
        /// </summary>
        internal static string BuildGroupKey(IEnumerable<NetworkSegment> segments)
        {
            // Sorting the distinct ids makes the key independent of segment order and of how many
            // pieces one element was split into.
            return string.Join(Messages.KeySeparator, segments.Select(s => s.SourceId.Value).Distinct().OrderBy(id => id));
        }

        /// <summary>One piece of a source curve between two split points.</summary>
        internal record CurveSpan(CurveElement Source, XYZ Start, XYZ End);
    }
}
