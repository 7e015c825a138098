/*
 * Computes a target elevation for every node reachable from the outlet by a breadth-first walk, so
 * each branch climbs away from the outlet by the slope fraction times its plan length. Cheap
 * checks run first: the edge count, then the settings, then the outlet lookup. Each failing check
 * returns a plan that carries only errors. During the walk, a segment leading back to an already
 * placed node is measured as a loop closure, anchored nodes keep their authored Z, and steep
 * segments keep their authored height. Afterwards, segments that were not reached are reported,
 * and the outlet invert and the greatest rise are stored.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelteLor;
using Messages = Resources.Messages;

namespace App.Icons
{
    /// <summary>
    /// Plans the elevation of every junction so that every branch rises from
    /// the outlet at the chosen slope — purely in plan, without reading or
    /// writing Revit.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Planning only decides elevations. The horizontal projection of each
    /// segment is fixed by the authored plan, so the slope is realised by the
    /// drop per segment.
    /// </para>
    /// <para>
    /// The search starts at the outlet and expands over the authored adjacency.
    /// Because the graph is a tree, each branch is reached by exactly one path,
    /// so the elevation assigned to a junction is unique.
    /// </para>
    /// </remarks>
    internal sealed class SlopePlanner
    {
        /// <summary>
        /// Largest elevation mismatch that is still treated as matching, 1 mm.
        /// </summary>
        private static readonly double ClosureTolerance = Units.MmToFeet(1.0);

        /// <summary>
        /// Plans elevations for the network.
        /// </summary>
        /// <param name="vertices">Every usable node.</param>
        /// <param name="segments">Every usable segment.</param>
        /// <param name="options">User options.</param>
        /// <param name="anchored">
        /// Nodes whose elevation is already fixed and must not be moved.
        /// </param>
        /// <returns>The plan, possibly carrying errors.</returns>
        public SlopePlan Plan(IReadOnlyList<NetworkNode> vertices, IReadOnlyList<NetworkSegment> segments, SlopeSettings options, ISet<int>? anchored = null)
        {
            var plan = new SlopePlan();
            // A graph without loops on n nodes has at most n − 1 segments, so n or more segments
            // means at least one loop; empty input (0 nodes, 0 segments) also stops here.
            if (segments.Count >= vertices.Count)
            {
                plan.Errors.Add(Messages.NetworkNotTree);
                return plan;
            }

            var problems = options.Validate();
            if (problems.Count > 0)
            {
                plan.Errors.AddRange(problems);
                return plan;
            }

            // Validate has just confirmed that Outlet is set, so the null-forgiving read depends
            // on this order.
            var outlet = ResolveOutlet(vertices, options.Outlet!);
            if (outlet is null)
            {
                plan.Errors.Add(Messages.OutletUnreadable);
                return plan;
            }
            // Every segment meeting the outlet node is walked from the same starting elevation;
            // the warning reports how many there are.
            if (outlet.Ends.Count > 1)
            {
                plan.Warnings.Add(Messages.OutletMultiple + outlet.Ends.Count + Messages.OutletTreatedAsOne);
            }

            // An explicit outlet elevation overrides the node's own Z, and the whole walk builds
            // on this value.
            var outletZ = options.OutletElevation ?? outlet.Point.Z;
            // Percent is a rise over plan length; the Z delta never passes
            // through nominal diameter.
            var fraction = options.Fraction;

            plan.Elevations[outlet.Index] = outletZ;
            // rise sums the height above the outlet over sloped segments only, so stacks add
            // nothing; its maximum becomes TotalRiseM.
            var rise = new Dictionary<int, double> { [outlet.Index] = 0.0 };
            var visited = new HashSet<int> { outlet.Index };
            // walked holds every segment already turned into a row or already checked as a
            // closure.
            var walked = new HashSet<NetworkSegment>();
            var queue = new Queue<NetworkNode>();
            queue.Enqueue(outlet);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // Every node gets its elevation before it is queued, so this lookup always finds
                // one.
                var currentZ = plan.Elevations[current.Index];

                foreach (var edge in current.Ends)
                {
                    var far = edge.Far;
                    var planLength = HorizontalDistance(current.Point, far.Point);
                    // A segment counts as vertical when its authored height difference exceeds its
                    // plan length, that is, when it is steeper than 45°; for example, 3 ft up over
                    // 1 ft across.
                    var isVertical = System.Math.Abs(far.Point.Z - current.Point.Z) > planLength;

                    // The far end's elevation was already fixed by an earlier
                    // path back to the outlet, so the authored geometry closes a
                    // loop; report the leftover fall against the target and walk
                    // the segment exactly once.
                    if (visited.Contains(far.Index))
                    {
                        // This branch also meets the segment back to the node the current one was
                        // reached from; that segment is already in walked, so CheckClosure returns
                        // without a warning.
                        CheckClosure(plan, current, far, edge.Segment, currentZ, planLength, isVertical, fraction, walked);
                        continue;
                    }

                    // A sloped segment climbs by fraction × plan length, so 2% over 5 ft raises
                    // the far end by 0.1 ft; a vertical segment keeps the far end's authored Z.
                    var targetZ = isVertical ? far.Point.Z : currentZ + fraction * planLength;

                    // A vertical segment whose authored far end is not above the current elevation
                    // gets the flat-run warning.
                    if (isVertical && targetZ <= currentZ + 1e-9)
                    {
                        plan.Warnings.Add(string.Format(Messages.FlatRun, edge.Segment.Tag));
                    }

                    if (anchored is not null && anchored.Contains(far.Index))
                    {
                        var fixedZ = far.Point.Z;
                        // Vertical anchors are not compared, and a mismatch within 1 mm passes
                        // silently.
                        if (System.Math.Abs(fixedZ - targetZ) > ClosureTolerance && !isVertical)
                        {
                            // Realised slope to the anchor in percent: a fixed end 0.03 ft above
                            // over 2 ft of plan gives 1.5%. A zero or negative value adds the
                            // not-downstream note.
                            var drift = planLength > 1e-9 ? (fixedZ - currentZ) / planLength * 100.0 : 0.0;
                            plan.Warnings.Add(string.Format(Messages.AnchorDrift, edge.Segment.Tag, drift, fraction * 100.0, drift <= 0.0 ? Messages.AnchorNotDownstream : string.Empty));
                        }

                        // The anchor wins: the connector elevation is the fact.
                        targetZ = fixedZ;
                    }

                    plan.Elevations[far.Index] = targetZ;
                    // A vertical segment carries the parent's rise forward unchanged.
                    rise[far.Index] = rise[current.Index] + (isVertical ? 0.0 : targetZ - currentZ);

                    visited.Add(far.Index);
                    walked.Add(edge.Segment);
                    queue.Enqueue(far);
                    // The far node lies upstream, so its elevation gives the upstream invert and
                    // the current node's elevation the downstream one; both subtract half of this
                    // segment's diameter.
                    plan.Rows.Add(new SlopeRow(edge.Segment.Tag, planLength, targetZ - currentZ, ReadElevation(targetZ, edge.Segment.Diameter), ReadElevation(currentZ, edge.Segment.Diameter), isVertical));
                }
            }

            // Runs after the walk, so visited holds every node reachable from the outlet.
            CheckCoverage(plan, vertices, segments, visited);

            // Uses the diameter of the first segment at the outlet node, or zero when the node has
            // no segment.
            plan.OutletInvertM = Units.FeetToMm(ReadElevation(outletZ, Diameter(outlet))) / 1000.0;
            plan.TotalRiseM = rise.Count == 0 ? 0.0 : Units.FeetToMm(rise.Values.Max()) / 1000.0;
            return plan;
        }

        /// <summary>
        /// Measures whether a segment that closes a loop still drains at the
        /// target slope.
        /// </summary>
        /// <remarks>
        /// Each segment is checked once; vertical segments are skipped.
        /// </remarks>
        private static void CheckClosure(SlopePlan plan, NetworkNode current, NetworkNode far, NetworkSegment segment, double currentZ, double planLength, bool isVertical, double fraction, HashSet<NetworkSegment> walked)
        {
            // Add fails for a segment that is already walked or already checked, so each closure
            // is measured once and links back to parents are ignored.
            if (!walked.Add(segment))
            {
                return;
            }

            // A fall implied by a vertical run is geometry, not drift.
            if (isVertical)
            {
                return;
            }

            // The fall is an absolute difference, so its direction along the loop does not affect
            // the comparison.
            var actualFall = System.Math.Abs(plan.Elevations[far.Index] - currentZ);
            var targetFall = fraction * planLength;
            // The loop is accepted within 1 mm of the target fall: 2% over 5 ft wants 0.1 ft, so
            // an actual fall of 0.1 ft passes.
            if (System.Math.Abs(actualFall - targetFall) <= ClosureTolerance)
            {
                return;
            }

            // The warning gives the actual slope against the target; for example, 0.15 ft over 5
            // ft is 3% against 2%.
            plan.Warnings.Add(string.Format(Messages.ClosureFall, segment.Tag, planLength > 1e-9 ? actualFall / planLength * 100.0 : 0.0, fraction * 100.0));
        }

        /// <summary>
        /// Detects any segment that is not on the outlet's branch.
        /// </summary>
        private static void CheckCoverage(SlopePlan plan, IReadOnlyList<NetworkNode> vertices, IReadOnlyList<NetworkSegment> segments, HashSet<int> visited)
        {
            // A segment is an orphan when either of its ends was never reached; the full count is
            // reported, but at most eight tags are listed.
            var orphans = segments.Where(s => !visited.Contains(s.Start.Index) || !visited.Contains(s.End.Index)).ToList();
            if (orphans.Count == 0)
            {
                return;
            }

            plan.Errors.Add(string.Format(Messages.NetworkSplit, orphans.Count, string.Join(Messages.ListSeparator(), orphans.Take(8).Select(o => o.Tag))));
        }

        /// <summary>
        /// Finds the node nearest to the point the user picked.
        /// </summary>
        /// <returns>The nearest node, or null if there are none.</returns>
        private static NetworkNode? ResolveOutlet(IReadOnlyList<NetworkNode> vertices, XYZ outlet)
        {
            NetworkNode? nearest = null;
            var nearestDistance = double.MaxValue;
            foreach (var vertex in vertices)
            {
                var distance = vertex.Point.DistanceTo(outlet);
                // Only a strictly smaller distance replaces the current best, so ties keep the
                // earlier node; with no vertices the result stays null.
                if (!(distance >= nearestDistance))
                {
                    nearestDistance = distance;
                    nearest = vertex;
                }
            }

            return nearest;
        }

        /// <summary>Horizontal length between two plan points, ignoring elevation.</summary>
        private static double HorizontalDistance(XYZ a, XYZ b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            // Only X and Y count, so slopes are measured against the plan projection.
            return System.Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Invert of a pipe whose conduit axis sits at <paramref name="centreZ"/>.</summary>
        private static double ReadElevation(double centreZ, double diameter) => centreZ - diameter / 2;

        /// <summary>Diameter of the first segment meeting the node.</summary>
        private static double Diameter(NetworkNode vertex)
        {
            // A node with no segments gives zero, which leaves the invert equal to the axis
            // elevation.
            return vertex.Ends.Count > 0 ? vertex.Ends[0].Segment.Diameter : 0.0;
        }
    }
}
