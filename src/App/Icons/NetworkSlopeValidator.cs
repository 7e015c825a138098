/*
 * Checks built pipe networks against their design after generation. ComputeExpectedSlopes first
 * stores each segment's designed rise over its horizontal run. ValidateNetwork then confirms that
 * every node where several segment ends meet is physically joined. It also checks that each built
 * pipe's slope matches that expectation, or else the elevations in the result's slope plan. Each
 * problem is added to the result's error list, and at most once per point as a located diagnostic.
 */
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using MelteLor;

namespace App.Icons
{
    static class NetworkSlopeValidator
    {
        internal static void ComputeExpectedSlopes(IEnumerable<NetworkSegment> segments)
        {
            foreach (var segment in segments)
            {
                var delta = segment.End.Point - segment.Start.Point;
                var length = System.Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
                // Slope is rise over horizontal length; for example, (0,0,0) to (3,4,0.05) gives
                // 0.05/5 = 0.01. A vertical segment has no horizontal length and gets null.
                segment.ExpectedSlope = length <= 0.000001 ? null : (double?)(delta.Z / length);
            }
        }

        internal static void ValidateNetwork(Document doc, IReadOnlyList<NetworkNode> nodes,
            IReadOnlyList<NetworkSegment> segments, PipeRunDefinition settings, PipeRunResult result)
        {
            // Only nodes joining two or more ends need a joint; free ends are skipped.
            foreach (var node in nodes.Where(node => node.Ends.Count > 1))
            {
                // Each end is represented by its pipe's End connector nearest the node; an end
                // whose element is not a pipe yields null.
                var connectors = node.Ends.Select(end => ConnectorNearest(end, node.Point)).ToList();
                // The All test runs first, so set collection never sees a null connector. A node
                // is joined when all the connector sets share at least one element, such as the
                // same tee. With exactly two connectors, a direct connection between them also
                // counts.
                var connected = connectors.All(connector => connector != null && connector.IsConnected) &&
                    (connectors.Select(CollectConnectedElements).Aggregate((left, right) =>
                        { left.IntersectWith(right); return left; }).Count > 0 ||
                    connectors.Count == 2 && connectors[0].IsConnectedTo(connectors[1]));
                if (!connected) Issue(node.Point, node.Ends.Select(end => end.Segment.SourceId),
                    "管件未连接", "管材分叉未连接", ref result);
            }

            foreach (var segment in segments)
            {
                // Segments without a pipe or a curve location are reported and skip the slope
                // check.
                if (!(segment.Pipe?.Location is LocationCurve location)) { Issue(segment.Start.Point, new[] { segment.SourceId }, "管段缺少设计曲线", "无法读取管段定位曲线", ref result); continue; }
                // Without a slope plan, or without elevations for both end nodes, there is nothing
                // to compare against.
                if (result.Slope == null) continue;
                if (!result.Slope.Elevations.TryGetValue(segment.Start.Index, out var s)
                    || !result.Slope.Elevations.TryGetValue(segment.End.Index, out var e)) continue;
                var dx = segment.End.Point.X - segment.Start.Point.X;
                var dy = segment.End.Point.Y - segment.Start.Point.Y;
                var ld = System.Math.Sqrt(dx * dx + dy * dy);
                // Vertical design segments are skipped because their slope is undefined.
                if (ld <= 1e-06) continue;
                var p = location.Curve.GetEndPoint(0); var q = location.Curve.GetEndPoint(1);
                // Swaps the built curve's ends so that p is the end nearer the design start, which
                // keeps the slope's sign in the design direction.
                if (p.DistanceTo(segment.Start.Point) > q.DistanceTo(segment.Start.Point)) { var t = q; q = p; p = t; }
                var lp = System.Math.Sqrt(System.Math.Pow(q.X - p.X, 2) + System.Math.Pow(q.Y - p.Y, 2));
                // A stored expected slope wins, and plan elevations are the fallback; for example,
                // s=10 and e=9.9 over ld=10 gives -0.01.
                var expected = segment.ExpectedSlope ?? (e - s) / ld;
                var actual = lp > 1e-09 ? (q.Z - p.Z) / lp : double.NaN;
                // The tolerance 0.0001 is an absolute slope difference, which is 0.01 percentage
                // points. The message shows both slopes as percentages.
                if (!double.IsFinite(actual) || System.Math.Abs(actual - expected) > 0.0001)
                    Issue((p + q) / 2, new[] { segment.SourceId }, "管段坡度与设计不一致", $"实测 {actual * 100:F2}%，期望 {expected * 100:F2}%", ref result);
            }
        }

        /// <summary>
        /// Gathers elements joined to root's End connections. When such a neighbour is a family
        /// instance, family instances joined to its other connectors are added too. This way, two
        /// pipes meeting through one fitting both contain that fitting's id.
        /// </summary>
        internal static HashSet<ElementId> CollectConnectedElements(Connector root)
        {
            var set = new HashSet<ElementId>();
            foreach (Connector other in root.AllRefs)
            {
                // Skips connectors on root's own element, non-End connectors, and references that
                // are not actually connected.
                if (other.Owner.Id == root.Owner.Id || other.ConnectorType != ConnectorType.End || !root.IsConnectedTo(other)) continue;
                set.Add(other.Owner.Id);
                if (!(other.Owner is FamilyInstance fitting)) continue;
                var connectors = fitting.MEPModel?.ConnectorManager;
                if (connectors == null) continue;
                foreach (Connector connector in connectors.Connectors)
                    foreach (Connector next in connector.AllRefs)
                        if (next.Owner.Id != fitting.Id && next.ConnectorType == ConnectorType.End
                            && next.Owner is FamilyInstance && connector.IsConnectedTo(next)) set.Add(next.Owner.Id);
            }
            return set;
        }

        static Connector ConnectorNearest(NodeEnd end, XYZ point) =>
            end.Segment.Pipe is Pipe pipe
                ? pipe.ConnectorManager.Connectors.Cast<Connector>()
                    .Where(connector => connector.ConnectorType == ConnectorType.End)
                    .OrderBy(connector => connector.Origin.DistanceTo(point))
                    .FirstOrDefault()
                : null;

        static void Issue(XYZ point, IEnumerable<ElementId> elements, string label, string text, ref PipeRunResult result)
        {
            result.Errors.Add(label + "：" + text);
            // The error text is always recorded. The located diagnostic is added only if no error
            // diagnostic lies within 1e-6 of the point, so each spot gets one marker.
            if (!result.Diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error && d.Point.DistanceTo(point) < 1e-06))
                result.Diagnostics.Add(new NetworkDiagnostic(DiagnosticSeverity.Error, label, text, point,
                    elements.Distinct().ToList()));
        }
    }
}
