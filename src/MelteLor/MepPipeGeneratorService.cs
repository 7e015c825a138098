/*
 * Converts drawn model lines into Revit pipes and fittings, and can also summarise the same
 * network without editing the model. Generate validates the definition and turns the lines into
 * segments that share nodes through BuildSegments and a SpatialNodeIndex. It can plan slopes for
 * each connected group. It then creates the pipes, straightens nearly collinear runs and places
 * one fitting per node according to how many pipe ends meet there. Finally it validates the
 * network and either commits or rolls back. The fitting stage shares state with its helpers:
 * _pipeType is reloaded per call, and SpliceStub fills _addedNodes, _addedSegments and
 * _nextNodeIndex, which CreateFittings resets and its callers append to the network afterwards.
 * Analyze reuses BuildSegments to count nodes, free ends, required fitting groups, diagnostics and
 * branches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;
using RegenerationFailedException = Autodesk.Revit.Exceptions.RegenerationFailedException;

namespace MelteLor
{
    // Turns drawn lines into routed MEP pipes and fittings.
    //
    // A line drawn in plain CAD never joins its neighbours, so the generator
    // does the joining itself:
    //
    //   1. every line becomes a segment between two nodes, and lines whose
    //      ends meet within the join tolerance share a node;
    //   2. each node with two, three or four pipe ends gets an elbow, union,
    //      transition, tee or cross; a node with more ends is reported;
    //   3. a tee whose branch leaves at an angle is rebuilt square to the
    //      main when the definition asks for it.
    //
    // Everything runs inside one transaction with a failure preprocessor. Any
    // error, skipped line or unjoined pipe rolls the whole run back, so a
    // failed run leaves the model exactly as it was.
    //
    // Analyze() runs the same grouping without touching the model.
    public sealed class MepPipeGeneratorService
    {
        // Length of pipe a fitting takes up at a joined end, in pipe diameters.
        private const double FittingReachInDiameters = 1.5;

        /// <summary>
        /// Two pipe ends at a node whose directions are closer than two degrees, compared against
        /// XYZ.AngleTo results, are treated as folded back onto each other, and ConnectPair refuses
        /// to join them.
        /// </summary>
        private static readonly double FoldedAngle = PipeRunDefinition.Degrees(2.0);

        // How far a tee branch may be off square before it is reported.
        private static readonly double BranchTolerance = PipeRunDefinition.Degrees(0.1);

        /// <summary>
        /// Every pipe, fitting, deletion and sub-transaction made here goes into this document; it
        /// is fixed by the constructor and never null.
        /// </summary>
        private readonly Document _doc;

        // Revit's short-curve tolerance, in feet.
        private readonly double _shortCurve;

        // The pipe type of the current run; used to tell whether it can make
        // a given fitting.
        private PipeTypeInfo? _pipeType;

        // Nodes and segments added while fittings are built (stubs spliced
        // into a branch), and the next free node index for them.
        private readonly List<NetworkNode> _addedNodes = new List<NetworkNode>();
        private readonly List<NetworkSegment> _addedSegments = new List<NetworkSegment>();
        /// <summary>
        /// CreateFittings sets this to one past the largest existing node index, so stub nodes made
        /// by SpliceStub never reuse an index that BuildSegments already used in its
        /// duplicate-segment keys.
        /// </summary>
        private int _nextNodeIndex;

        public MepPipeGeneratorService(Document document)
        {
            _doc = document ?? throw new ArgumentNullException(nameof(document));
            // The tolerance is read once per instance. It sets a lower bound on node merging, on
            // the minimum drawable segment length, on usable directions in AlignRuns and on pipe
            // lengths after a move.
            _shortCurve = document.Application.ShortCurveTolerance;
        }

        // Builds the run. Throws InvalidOperationException when the definition
        // itself does not hold together; everything else is reported in the
        // result.
        public PipeRunResult Generate(IReadOnlyList<CurveElement> curves, PipeRunDefinition definition)
        {
            if (curves == null) throw new ArgumentNullException(nameof(curves));
            if (definition == null) throw new ArgumentNullException(nameof(definition));

            // Definition problems are joined one per line into the exception message. They are
            // checked before anything else, so an invalid definition never opens a transaction or
            // builds a segment.
            var problems = definition.Validate();
            if (problems.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, problems));

            // Reloaded on every run. The fitting messages read its Can... flags through
            // UnsupportedDetail; when it is null those flags read as null and the extra detail
            // text is simply left out.
            _pipeType = PipeTypeInfo.Load(_doc, definition.PipeTypeId);

            var result = new PipeRunResult();
            // The merge distance is never below Revit's short-curve tolerance, so two line ends
            // closer than the shortest pipe Revit could draw always land on one node.
            var nodes = new SpatialNodeIndex(Math.Max(definition.JoinTolerance, _shortCurve));
            var segments = BuildSegments(curves, definition, nodes, result);
            // Every line was skipped, so nothing can be built. The result returns with an error
            // before any slope planning or transaction.
            if (segments.Count == 0)
            {
                result.Errors.Add("没有可以安装的管线，所有直线段都被忽略了。");
                return result;
            }

            if (definition.Slope != null)
            {
                // Each connected part of the run is planned on its own. With
                // more than one part, every part needs a slope of its own.
                var branches = CurveIntersector.FindConnectedGroups(segments);
                // The merged plan collects every group's rows, messages and node elevations, so
                // Generate can treat a multi-group run as one plan.
                var plan = new SlopePlan();
                foreach (var branch in branches)
                {
                    var slope = definition.Slope;
                    // Groups are matched to the definition's BranchSlopes by the key BuildGroupKey
                    // makes. Analyze reports the same key for each branch, so keys chosen from its
                    // summary find their slope here.
                    if (definition.BranchSlopes.TryGetValue(CurveIntersector.BuildGroupKey(branch), out var branchSlope))
                    {
                        slope = branchSlope;
                    }
                    else if (branches.Count > 1)
                    {
                        // A lone group may fall back to definition.Slope. With several groups, the
                        // first group without its own entry stops the run, even if earlier groups
                        // matched.
                        result.Errors.Add("存在没有指定坡度的管路分支，请为每个分支选择出水口或分别指定坡度。");
                        return result;
                    }

                    // Both end nodes of every segment are collected and de-duplicated, so a
                    // junction shared by three segments is handed to the planner once.
                    var nodesInBranch = branch.SelectMany(s => new[] { s.Start, s.End }).Distinct().ToList();
                    // A fresh planner is used for each group, so nothing carries over from one
                    // group's plan into the next.
                    var branchPlan = new SlopePlanner().Plan(nodesInBranch, branch, slope, null);

                    // Lists are appended and elevations are written per node key, so a node's
                    // height comes from the group that contains it.
                    plan.Errors.AddRange(branchPlan.Errors);
                    plan.Warnings.AddRange(branchPlan.Warnings);
                    plan.Rows.AddRange(branchPlan.Rows);
                    foreach (var pair in branchPlan.Elevations) plan.Elevations[pair.Key] = pair.Value;
                    // OutletInvertM ends up as the value from the last group planned. TotalRiseM
                    // keeps the largest rise of any group: for example, rises of 0.3 m and 0.5 m
                    // report 0.5 m.
                    plan.OutletInvertM = branchPlan.OutletInvertM;
                    plan.TotalRiseM = Math.Max(plan.TotalRiseM, branchPlan.TotalRiseM);
                }

                result.Slope = plan;
                // A plan that is not Ok passes its errors to the result and stops the run while
                // the model is still untouched. The plan itself stays in result.Slope for display.
                if (!plan.Ok)
                {
                    result.Errors.AddRange(plan.Errors);
                    return result;
                }

                result.Warnings.AddRange(plan.Warnings);

                // Node elevations are settled before any model element exists.
                plan.ApplyElevations(nodes.Nodes);
                // This runs after ApplyElevations, so whatever it derives from the segments sees
                // the planned node heights rather than the drawn ones.
                NetworkSlopeValidator.ComputeExpectedSlopes(segments);
            }

            if (definition.CreateFittings)
            {
                // This check only adds warnings, and warnings never block the commit at the end.
                // Pipes that are too short for their fittings are still built, and may then fail
                // at fitting time.
                CheckFittingReach(segments, definition, result);
            }

            using (var transaction = new Transaction(_doc, "BIM小炮 - 创建管线"))
            {
                transaction.Start();
                // Failures Revit posts during the transaction go to FailureCollector, which
                // receives the result. Clearing after rollback keeps failures from a rolled-back
                // run from being shown again.
                var options = transaction.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(new FailureCollector(result));
                options.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(options);

                try
                {
                    // Regenerate gives the new pipes their end connectors and final geometry
                    // before AlignRuns and CreateFittings look them up by position.
                    CreatePipes(segments, definition, result);
                    _doc.Regenerate();

                    if (definition.AlignThroughRuns)
                    {
                        AlignRuns(nodes.Nodes, segments, definition, result);
                        _doc.Regenerate();
                    }

                    if (definition.CreateFittings)
                    {
                        // Stub nodes and segments go into side lists while CreateFittings
                        // enumerates nodes.Nodes, because adding to a List during its own foreach
                        // would throw. They are merged only after the loop finishes.
                        CreateFittings(nodes.Nodes, definition, result);
                        // Spliced stubs join the network so the checks below
                        // see them.
                        nodes.Nodes.AddRange(_addedNodes);
                        segments.AddRange(_addedSegments);
                    }

                    // The pipe locations read below must reflect the alignment moves and the
                    // fitting trims.
                    _doc.Regenerate();

                    // Preview of each pipe as built, with its elevations and
                    // pitch.
                    foreach (var s in segments)
                    {
                        // A segment whose Pipe.Create failed has no pipe and gets no preview line.
                        // Its error is already in result.Errors.
                        if (!(s.Pipe?.Location is LocationCurve location)) continue;

                        var from = location.Curve.GetEndPoint(0);
                        var to = location.Curve.GetEndPoint(1);
                        // The pitch is rise over horizontal run, in percent. For example, from
                        // (0,0,1) to (10,0,0.9) feet the run is 10, the drop is 0.1, and the label
                        // shows 1.0%. A run of 1E-06 ft or less gets the fixed vertical-pipe text
                        // instead.
                        var run = Math.Sqrt(Math.Pow(to.X - from.X, 2) + Math.Pow(to.Y - from.Y, 2));
                        var pitch = run > 1E-06
                            ? $"{Math.Abs(to.Z - from.Z) / run * 100.0:F1}%"
                            : "立管";
                        // Heights are converted from feet to millimetres and then shown in metres
                        // to three decimals. The fourth argument records whether slope planning
                        // was on; the fifth is always false here.
                        result.PreviewSegments.Add(new MepPreviewSegment(
                            from, to,
                            $"{s.Tag}  {Units.FeetToMm(from.Z) / 1000.0:F3} m → {Units.FeetToMm(to.Z) / 1000.0:F3} m  {pitch}",
                            definition.Slope != null,
                            false));
                    }

                    // The finished network is checked before anything is
                    // committed.
                    NetworkSlopeValidator.ValidateNetwork(_doc, nodes.Nodes, segments, definition, result);

                    // Only errors, skipped lines or unjoined pipes cause a rollback; warnings
                    // alone still commit. The id lists are cleared because those elements no
                    // longer exist after RollBack. Warnings, diagnostics, the slope plan and the
                    // preview segments stay in the result for the user.
                    if (result.Errors.Count > 0 || result.Skipped.Count > 0 || result.UnjoinedPipeIds.Count > 0)
                    {
                        transaction.RollBack();
                        result.RolledBack = true;
                        result.PipeIds.Clear();
                        result.FittingIds.Clear();
                        result.UnjoinedPipeIds.Clear();
                        return result;
                    }

                    // Deleting the source lines happens only on the commit path and inside the
                    // same transaction, so a commit that ends rolled back brings the lines back as
                    // well.
                    if (definition.DeleteSourceLines)
                    {
                        DeleteSourceLines(segments, result);
                    }

                    // Commit can itself end as RolledBack, for example when the failure handling
                    // rejects it. The flag records that outcome rather than assuming success.
                    result.RolledBack = transaction.Commit() == TransactionStatus.RolledBack;
                }
                catch
                {
                    // Any exception that escapes, including a RegenerationFailedException rethrown
                    // by TryCreateFitting, rolls back a transaction that is still open and then
                    // reaches the caller. The finished result is not returned in that case.
                    if (transaction.HasStarted() && !transaction.HasEnded()) transaction.RollBack();
                    throw;
                }

                // This covers a commit that Revit rolled back, which skips the clearing done on
                // the explicit rollback path above.
                if (result.RolledBack)
                {
                    result.PipeIds.Clear();
                    result.FittingIds.Clear();
                    result.UnjoinedPipeIds.Clear();
                }

                return result;
            }
        }

        // Aligns the runs and places the fittings on pipes that already exist.
        internal void AlignAndFit(List<NetworkNode> nodes, List<NetworkSegment> segments, PipeRunDefinition definition, PipeRunResult result)
        {
            // This opens no transaction of its own. The caller must already have one open, because
            // Regenerate, element creation and SubTransaction all require it. The segments must
            // already carry their Pipe.
            _pipeType = PipeTypeInfo.Load(_doc, definition.PipeTypeId);

            if (definition.AlignThroughRuns)
            {
                AlignRuns(nodes, segments, definition, result);
                _doc.Regenerate();
            }

            if (definition.CreateFittings)
            {
                CreateFittings(nodes, definition, result);
                nodes.AddRange(_addedNodes);
                segments.AddRange(_addedSegments);
            }
        }

        // Warns about pipes too short to take the fittings at their joined
        // ends.
        private void CheckFittingReach(List<NetworkSegment> segments, PipeRunDefinition definition, PipeRunResult result)
        {
            // Each fitted end is assumed to need 1.5 diameters of pipe. For a 0.5 ft pipe joined
            // at both ends, 2 × 0.75 = 1.5 ft is needed, so a 1.2 ft segment gets a warning.
            var reach = definition.Diameter * FittingReachInDiameters;
            foreach (var segment in segments)
            {
                // An end counts as fitted when its node has more than one pipe end. A free end
                // needs no fitting length.
                var fittedEnds = (segment.Start.Ends.Count > 1 ? 1 : 0) + (segment.End.Ends.Count > 1 ? 1 : 0);
                if (fittedEnds == 0) continue;

                // The length is measured between node points, which include any planned
                // elevations, not between the drawn line ends.
                var length = segment.Start.Point.DistanceTo(segment.End.Point);
                var needed = fittedEnds * reach;
                if (length < needed)
                {
                    result.Warnings.Add(string.Format(Resources.Messages.oL(),
                        segment.Tag, Units.FeetToMm(length), fittedEnds, Units.FeetToMm(needed)));
                }
            }
        }

        // One pipe per segment, at the definition's system, type, level and
        // diameter.
        private void CreatePipes(List<NetworkSegment> segments, PipeRunDefinition definition, PipeRunResult result)
        {
            foreach (var segment in segments)
            {
                try
                {
                    // Both ends come from the shared node points, so pipes that meet at a node
                    // start exactly at the same coordinate, which CollectEnds relies on later.
                    var pipe = Pipe.Create(_doc, definition.SystemTypeId, definition.PipeTypeId, definition.LevelId,
                        segment.Start.Point, segment.End.Point);
                    var diameter = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                    // When the diameter parameter is missing or read-only, the pipe keeps whatever
                    // size the type gives it, and no error is reported.
                    if (diameter != null && !diameter.IsReadOnly)
                    {
                        diameter.Set(definition.Diameter);
                    }

                    segment.Pipe = pipe;
                    result.PipeIds.Add(pipe.Id);
                }
                catch (ApplicationException exception)
                {
                    // A failed pipe is recorded as an error and the loop carries on, so every
                    // failing line is reported in one run. Any error here forces the final
                    // rollback.
                    result.Errors.Add(string.Format(Resources.Messages.ol(), segment.Tag, SanitizeText(exception.Message)));
                }
            }
        }

        // Snaps a node onto the straight line through the far ends of its two
        // most opposed pipes when they are nearly, but not quite, collinear,
        // then moves the pipes onto the corrected nodes. A shift larger than
        // the definition's MaxAlignmentShift is reported instead.
        private void AlignRuns(IReadOnlyList<NetworkNode> nodes, List<NetworkSegment> segments, PipeRunDefinition definition, PipeRunResult result)
        {
            var maxShift = definition.MaxAlignmentShift;

            foreach (var node in nodes)
            {
                // Ends are taken from GetConnectedEnds, and a node with fewer than two has nothing
                // to straighten.
                var ends = node.GetConnectedEnds();
                if (ends.Count < 2) continue;

                var directions = new List<XYZ>(ends.Count);
                var usable = true;
                foreach (var end in ends)
                {
                    var direction = end.Far.Point.Subtract(node.Point);
                    // If any neighbouring node is closer than the short-curve tolerance, that
                    // direction is unreliable and the whole node is left alone.
                    if (direction.GetLength() < _shortCurve)
                    {
                        usable = false;
                        break;
                    }

                    directions.Add(direction.Normalize());
                }

                if (!usable) continue;

                // Only the two most opposed pipes at the node define the run. Any other pipes at a
                // tee or cross do not affect the correction.
                var (first, second, angle) = WidestPair(directions);
                // Only nodes in a narrow band are moved. With, say, CollinearTolerance 0.5° and
                // AlignTolerance 5°, a widest angle of 177° is corrected; 179.8° already counts as
                // straight; 170° is treated as a real bend.
                if (angle < Math.PI - definition.AlignTolerance || angle > Math.PI - definition.CollinearTolerance) continue;

                var origin = ends[first].Far.Point;
                var span = ends[second].Far.Point.Subtract(origin);
                var lengthSquared = span.DotProduct(span);
                if (lengthSquared < 1E-12) continue;

                // This projects the node onto the line through the two far ends. With far ends
                // (0,0,0) and (10,0,0) and the node at (4,0.2,0), t = 0.4, the projection is
                // (4,0,0) and the shift is 0.2 ft.
                var t = node.Point.Subtract(origin).DotProduct(span) / lengthSquared;
                var projected = origin.Add(span.Multiply(t));
                var shift = projected.DistanceTo(node.Point);
                // Corrections are stored first and applied in a second pass, so each projection
                // uses the original positions of the neighbouring nodes no matter which node is
                // visited first.
                if (shift > maxShift)
                {
                    result.Warnings.Add(string.Format(Resources.Messages.oM(), DescribeNode(node), Units.FeetToMm(shift)));
                }
                else
                {
                    node.Corrected = projected;
                }
            }

            // The largest shift actually applied is reported in millimetres. Shifts that were
            // refused only appear as warnings.
            var largest = 0.0;
            foreach (var node in nodes)
            {
                if (node.Corrected == null) continue;

                var corrected = node.Corrected;
                largest = Math.Max(largest, corrected.DistanceTo(node.Point));
                node.Point = corrected;
                node.Moved = true;
            }

            result.MaxAlignmentShiftMm = Units.FeetToMm(largest);

            // Only pipes with at least one moved end are re-laid, and only those get their
            // expected slope recalculated.
            foreach (var segment in segments)
            {
                if (segment.Pipe == null) continue;
                if (!segment.Start.Moved && !segment.End.Moved) continue;

                MovePipeToNodes(segment, result);
                RefreshExpectedSlope(segment, result);
            }
        }

        // After a move the planned slope is replaced by the actual one, with
        // a warning when the pipe has lost some of it.
        private static void RefreshExpectedSlope(NetworkSegment segment, PipeRunResult result)
        {
            // Segments without a planned slope are left alone, so no slope warning is produced for
            // them.
            if (!(segment.ExpectedSlope is double expected)) return;

            // The actual slope is null when the moved pipe is vertical. It then replaces the plan,
            // and the comparison below is skipped.
            var actual = SlopeBetween(segment.Start.Point, segment.End.Point);
            segment.ExpectedSlope = actual;
            // A loss of more than 0.0005 triggers the warning. For example, planned 0.01 and
            // actual 0.0094 differ by 0.0006, so the warning shows 1.0 and 0.94 percent.
            if (actual is double slope && Math.Abs(slope) < Math.Abs(expected) - 0.0005)
            {
                result.Warnings.Add(string.Format(Resources.Messages.om(),
                    segment.Tag, Math.Abs(expected) * 100.0, Math.Abs(slope) * 100.0));
            }
        }

        private void MovePipeToNodes(NetworkSegment segment, PipeRunResult result)
        {
            if (!(segment.Pipe?.Location is LocationCurve location)) return;

            var start = segment.Start.Point;
            var end = segment.End.Point;
            // A pipe that would become shorter than Revit allows is left where it was, with a
            // warning, rather than failing the move.
            if (start.DistanceTo(end) < _shortCurve)
            {
                result.Warnings.Add(string.Format(Resources.Messages.oN(), segment.Tag));
                return;
            }

            try
            {
                // A move Revit rejects is only a warning. The pipe then keeps its old geometry,
                // and the fitting lookup may later find its end too far from the node.
                location.Curve = Line.CreateBound(start, end);
            }
            catch (ApplicationException exception)
            {
                result.Warnings.Add(string.Format(Resources.Messages.on(), segment.Tag, SanitizeText(exception.Message)));
            }
        }

        // Decides which fitting suits each node and builds it. A node whose
        // fitting cannot be made reports all of its pipes as unjoined.
        private void CreateFittings(IReadOnlyList<NetworkNode> nodes, PipeRunDefinition definition, PipeRunResult result)
        {
            // The side lists and the index counter are reset at the start of every call, so each
            // call hands its caller only the stubs it created itself.
            _addedNodes.Clear();
            _addedSegments.Clear();
            _nextNodeIndex = nodes.Count == 0 ? 0 : nodes.Max(n => n.Index) + 1;

            foreach (var node in nodes)
            {
                var ends = CollectEnds(node, definition, result);
                // The count here is of usable ends after CollectEnds has filtered them. A node
                // drawn with three lines where one end was dropped is therefore joined as a pair.
                if (ends.Count < 2) continue;

                result.Nodes++;

                bool built;
                // Two ends give an elbow, union or transition; three give a tee; four give a
                // cross. Five or more are refused.
                switch (ends.Count)
                {
                    case 2:
                        built = ConnectPair(node, ends, definition, result);
                        break;

                    case 3:
                        built = ConnectTee(node, ends, definition, result);
                        break;

                    case 4:
                        built = ConnectCross(node, ends, definition, result);
                        break;

                    default:
                        built = RejectCrowdedNode(node, ends, result);
                        break;
                }

                if (built) continue;

                // A node that fails marks each of its pipes as unjoined once. In Generate any such
                // pipe forces the whole run to roll back.
                foreach (var e in ends)
                {
                    if (!result.UnjoinedPipeIds.Contains(e.PipeId)) result.UnjoinedPipeIds.Add(e.PipeId);
                }
            }
        }

        // Every pipe that meets a node, together with the connector the
        // fitting has to be offered. The connector is looked up by distance
        // rather than assumed to sit at an index.
        private List<ConnectorInfo> CollectEnds(NetworkNode node, PipeRunDefinition definition, PipeRunResult result)
        {
            var ends = new List<ConnectorInfo>();
            // The end must lie within the join tolerance of the node, and never less than 1 mm,
            // because pipe connectors can sit slightly off the computed point.
            var limit = Math.Max(definition.JoinTolerance, Units.MmToFeet(1));
            foreach (var end in node.Ends)
            {
                var pipe = end.Segment.Pipe;
                if (pipe == null) continue;

                // A pipe that no longer exists in the document is skipped with a warning. Its
                // segment still holds the stale reference.
                if (_doc.GetElement(pipe.Id) == null)
                {
                    result.Warnings.Add($"节点 {DescribeNode(node)} 处的 {end.Segment.Tag} 已被删除。");
                    continue;
                }

                var connector = FindEndConnector(pipe, node.Point, out var distance);
                if (connector == null)
                {
                    result.Warnings.Add($"节点 {DescribeNode(node)} 处的 {end.Segment.Tag} 没有可用的连接件。");
                    continue;
                }

                if (distance > limit)
                {
                    result.Warnings.Add($"节点 {DescribeNode(node)} 处的 {end.Segment.Tag} 端点与节点相差 {Units.FeetToMm(distance):F2} mm。");
                    continue;
                }

                // An end that is already connected cannot take a new fitting. It is only warned
                // about here, not added to the unjoined list.
                if (connector.IsConnected)
                {
                    result.Warnings.Add($"节点 {DescribeNode(node)} 处的 {end.Segment.Tag} 已经连接，请先处理冲突。");
                    continue;
                }

                ends.Add(new ConnectorInfo(connector, pipe.Id, end.Segment.Tag));
            }

            return ends;
        }

        private static Connector? FindEndConnector(Pipe pipe, XYZ point, out double distance)
        {
            // Only End connectors are considered, and a later connector must be strictly nearer to
            // replace the current one, so ties keep the first. With no End connector, null is
            // returned and distance stays at double.MaxValue.
            distance = double.MaxValue;
            Connector? found = null;

            var manager = pipe.ConnectorManager;
            if (manager == null) return null;

            foreach (Connector connector in manager.Connectors)
            {
                if (connector.ConnectorType != ConnectorType.End) continue;

                var d = connector.Origin.DistanceTo(point);
                if (d >= distance) continue;

                distance = d;
                found = connector;
            }

            return found;
        }

        // An elbow, or a union/transition when the two pipes are collinear.
        // Whether a fitting suits a given pair of pipes is decided by the
        // project's routing preferences.
        private bool ConnectPair(NetworkNode node, List<ConnectorInfo> ends, PipeRunDefinition definition, PipeRunResult result)
        {
            var first = ends[0].Connector;
            var second = ends[1].Connector;
            // A straight joint has the two axes opposed at about 180°, and a square corner has
            // them at 90°. An angle near zero means both pipes leave the node on the same side.
            var angle = ends[0].Axis.AngleTo(ends[1].Axis);

            if (angle < FoldedAngle)
            {
                // The two pipes leave the node in nearly the same direction;
                // no fitting can join them.
                result.Warnings.Add($"节点 {DescribeJoint(node, ends)} 处有两段管线几乎同向（夹角 {Degrees(angle):F1}°），无法合并为一个螺纹接头，请在总图上分开走线。");
                return false;
            }

            // Collinear pairs become a union when the radii match within 1E-06 ft, and a
            // transition when they differ. Every other pair becomes an elbow.
            var collinear = angle >= Math.PI - definition.CollinearTolerance;
            var sameSize = Math.Abs(first.Radius - second.Radius) < 1E-06;

            if (collinear && sameSize)
            {
                if (!TryCreateFitting(() => _doc.Create.NewUnionFitting(first, second),
                        "螺纹接头",
                        DescribeJoint(node, ends),
                        UnsupportedDetail(_pipeType?.CanMakeUnions, "接头"),
                        result)) return false;

                result.Unions++;
                return true;
            }

            if (collinear)
            {
                if (!TryCreateFitting(() => _doc.Create.NewTransitionFitting(first, second),
                        "大小头",
                        DescribeJoint(node, ends),
                        UnsupportedDetail(_pipeType?.CanMakeTransitions, "大小头"),
                        result)) return false;

                result.Transitions++;
                return true;
            }

            // The elbow message reports the bend as 180° minus the axis angle. For example, axes
            // at 135° give a 45° bend.
            if (!TryCreateFitting(() => _doc.Create.NewElbowFitting(first, second),
                    "弯头",
                    DescribeJoint(node, ends),
                    ElbowDetail(angle),
                    result)) return false;

            result.Elbows++;
            return true;
        }

        // A tee. The two axes with the largest angle between them are the
        // through pipes; the third is the branch.
        private bool ConnectTee(NetworkNode node, List<ConnectorInfo> ends, PipeRunDefinition definition, PipeRunResult result)
        {
            var axes = ends.Select(e => e.Axis).ToList();
            var (first, second, thruAngle) = WidestPair(axes);
            // The three indices add up to 3, so whichever index is not in the widest pair is the
            // branch. For example, first 0 and second 2 give branch 1.
            var branch = 3 - first - second;

            // The smaller of the branch's two angles to the mains is its departure angle. A branch
            // at 45° to the main has angles of 45° and 135°, so 45° is used, which is 45° off
            // square.
            var branchAngle = Math.Min(axes[branch].AngleTo(axes[first]), axes[branch].AngleTo(axes[second]));

            var warnings = new List<string>();
            if (thruAngle < Math.PI - definition.CollinearTolerance)
            {
                warnings.Add($"两段正常管线夹角 {180.0 - Degrees(thruAngle):F1}° 超出设計角度");
            }
            if (Math.Abs(branchAngle - Math.PI / 2.0) > BranchTolerance)
            {
                warnings.Add($"分支角度 {Degrees(branchAngle):F1}° 超出设计角度");
            }

            warnings.Add(UnsupportedDetail(_pipeType?.CanMakeTees, "三通"));

            var detail = string.Join("; ", warnings.Where(s => s.Length > 0));

            // The warning count is saved before the attempt. If a retry succeeds, only the
            // warnings the failed tee added are removed; warnings added by the retry itself stay
            // in place.
            var warningCount = result.Warnings.Count;
            if (!TryCreateFitting(() => _doc.Create.NewTeeFitting(ends[first].Connector, ends[second].Connector, ends[branch].Connector),
                    "三通",
                    DescribeJoint(node, ends),
                    detail,
                    result))
            {
                // An angled branch is retried by rebuilding it square to the
                // main; on success the tee's own failure warnings are dropped.
                var failedCount = result.Warnings.Count;
                // Retries happen only when the definition allows them and the branch is more than
                // 1° off square. RotateTeeBranch is tried first, and SquareBranch only if it
                // fails.
                if (definition.ResolveAngledBranches && Math.Abs(branchAngle - Math.PI / 2.0) > PipeRunDefinition.Degrees(1))
                {
                    if (RotateTeeBranch(node, ends, first, second, branch, result)
                        || SquareBranch(node, ends, first, second, branch, branchAngle, result))
                    {
                        result.Warnings.RemoveRange(warningCount, failedCount - warningCount);
                        return true;
                    }
                }

                // The error diagnostic lists the source line of every end at the node. The false
                // return then marks the pipes unjoined, which rolls back the run in Generate.
                result.Diagnostics.Add(new NetworkDiagnostic(DiagnosticSeverity.Error,
                    $"三通无法生成：支管夹角 {Degrees(branchAngle):F0}° 与管路自动规格化冲突",
                    "自动旋转、平移主管轴线及支管重绘规格化后的短支管，均与Revit连接规则冲突，导致支管有偏差、主管有偏差等无法对接。",
                    node.Point, node.Ends.Select(e => e.Segment.SourceId).Distinct().ToList()));
                return false;
            }

            result.Tees++;
            return true;
        }

        // Rebuilds a tee whose branch leaves the junction at an angle.
        //
        // The tee is placed with a short probe branch square to the main, in
        // the plane of the main and the real branch. The probe is deleted, the
        // tee's free outlet is turned onto the branch direction, and the branch
        // pipe is trimmed onto that outlet and joined to it. Every step runs in
        // one sub-transaction that is rolled back when any of them fails.
        private bool RotateTeeBranch(NetworkNode node, List<ConnectorInfo> ends, int first, int second, int branch, PipeRunResult result)
        {
            if (!(_doc.GetElement(ends[branch].PipeId) is Pipe branchPipe)) return false;

            var origin = node.Point;
            // along points into the first main and down along the branch, both taken opposite to
            // their connector axes.
            var along = ends[first].Axis.Normalize().Negate();
            var down = ends[branch].Axis.Normalize().Negate();

            // Removing the part of down that runs along the main leaves a vector whose length is
            // the sine of the branch angle. For a 45° branch that length is about 0.707.
            var crosswise = down - along * down.DotProduct(along);
            // A branch within 5° of the main has no usable square direction in its plane, so no
            // change is made.
            if (crosswise.GetLength() < Math.Sin(PipeRunDefinition.Degrees(5))) return false;
            crosswise = crosswise.Normalize();

            // The probe copies the branch pipe's size, system and level. If any of them is
            // missing, the method gives up before touching the model.
            var diameter = branchPipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.AsDouble() ?? 0.0;
            var systemTypeId = branchPipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;
            var levelId = branchPipe.ReferenceLevel?.Id ?? ElementId.InvalidElementId;
            if (diameter <= 0.0 || systemTypeId == ElementId.InvalidElementId || levelId == ElementId.InvalidElementId) return false;

            // The far end is read before the branch pipe is trimmed, so the later checks measure
            // against the pipe's untouched end.
            var farEnd = FarEnd(branchPipe, origin);

            using (var sub = new SubTransaction(_doc))
            {
                sub.Start();
                try
                {
                    // The probe runs three diameters square to the main, so the tee below is built
                    // with a square outlet facing the branch side.
                    var probe = Pipe.Create(_doc, systemTypeId, branchPipe.GetTypeId(), levelId, origin, origin + crosswise * (diameter * 3.0));
                    probe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.Set(diameter);
                    _doc.Regenerate();

                    var probeEnd = FindEndConnector(probe, origin, out _);
                    if (probeEnd == null)
                    {
                        sub.RollBack();
                        return false;
                    }

                    // The tee joins the two mains to the probe's end, not to the real branch,
                    // whose angle the fitting rejected.
                    var tee = _doc.Create.NewTeeFitting(ends[first].Connector, ends[second].Connector, probeEnd);
                    if (tee == null)
                    {
                        sub.RollBack();
                        return false;
                    }

                    _doc.Regenerate();
                    // This point, one diameter out along the probe, is taken before the probe is
                    // deleted. It is used afterwards to pick the outlet the probe leaves free.
                    var outletHint = origin + crosswise * diameter;
                    _doc.Delete(probe.Id);
                    _doc.Regenerate();

                    // Only free connectors are searched, so the two connectors holding the mains
                    // can never be mistaken for the outlet.
                    var outlet = FindFittingConnector(tee, outletHint, true);
                    if (outlet == null)
                    {
                        sub.RollBack();
                        return false;
                    }

                    // The needed rotation is either the angle between branch and main or its
                    // supplement, depending on how the outlet's Angle turns it. Both are tried,
                    // and one is accepted when the outlet points within 0.1° of the branch.
                    var turn = down.AngleTo(along);
                    var aligned = false;
                    foreach (var angle in new[] { turn, Math.PI - turn })
                    {
                        outlet.Angle = angle;
                        _doc.Regenerate();
                        if (outlet.CoordinateSystem.BasisZ.DotProduct(down) > Math.Cos(PipeRunDefinition.Degrees(0.1)))
                        {
                            aligned = true;
                            break;
                        }
                    }

                    var outletPoint = outlet.Origin;
                    // down is a unit vector, so the cross-product length is the outlet's distance
                    // from the branch line. More than 1 mm, a far end within half a diameter, or
                    // an outlet behind the node rejects the layout.
                    var offAxis = (outletPoint - origin).CrossProduct(down).GetLength();
                    if (!aligned
                        || offAxis > Units.MmToFeet(1)
                        || farEnd.DistanceTo(outletPoint) < diameter * 0.5
                        || (outletPoint - origin).DotProduct(down) <= 0.0)
                    {
                        sub.RollBack();
                        return false;
                    }

                    // The branch's end at the node is pulled back onto the outlet, so the pipe and
                    // the rotated outlet meet end to end before they are connected.
                    MovePipeEnd(branchPipe, origin, outletPoint);
                    _doc.Regenerate();

                    var branchConnector = FindEndConnector(branchPipe, outletPoint, out _);
                    if (branchConnector == null)
                    {
                        sub.RollBack();
                        return false;
                    }

                    // A connection that does not hold, or a commit that does not succeed, discards
                    // every step back to the probe.
                    branchConnector.ConnectTo(outlet);
                    _doc.Regenerate();

                    if (!branchConnector.IsConnectedTo(outlet) || sub.Commit() != TransactionStatus.Committed)
                    {
                        if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                        return false;
                    }

                    // The rebuilt tee is counted like an ordinary one. Its informational
                    // diagnostic carries the turn in degrees and no element ids.
                    result.FittingIds.Add(tee.Id);
                    result.Tees++;
                    result.Diagnostics.Add(new NetworkDiagnostic(DiagnosticSeverity.Info,
                        string.Format(Resources.Messages.oW(), Degrees(turn)),
                        Resources.Messages.ow(),
                        origin, Array.Empty<ElementId>()));
                    return true;
                }
                catch (ApplicationException)
                {
                    if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                    return false;
                }
            }
        }

        // Squares the branch off a tee the way it is done by hand: both mains
        // are cut back to a tee point along the main, a short stub leaves the
        // tee square to the main, and an elbow turns it back onto the branch.
        // Offsets of three, four and five branch diameters are tried; a layout
        // without the stub is preferred where the tee and elbow can be joined
        // directly.
        private bool SquareBranch(NetworkNode node, List<ConnectorInfo> ends, int first, int second, int branch, double branchAngle, PipeRunResult result)
        {
            // The network end of the branch is needed because SpliceStub rewires that exact entry
            // when a stub is kept.
            var branchEnd = node.Ends.FirstOrDefault(e => e.Segment.Pipe != null && e.Segment.Pipe.Id == ends[branch].PipeId);
            var branchPipe = branchEnd?.Segment.Pipe;
            if (branchPipe == null ||
                !(_doc.GetElement(ends[first].PipeId) is Pipe mainA) ||
                !(_doc.GetElement(ends[second].PipeId) is Pipe mainB))
            {
                return false;
            }

            var origin = node.Point;
            // cos and sin describe the angle between branch and main. A 45° branch gives cos ≈
            // 0.707 and sin ≈ 0.707; under 5° there is no room for a square stub.
            var main = ends[first].Axis.Normalize().Negate();
            var along = ends[branch].Axis.Normalize().Negate();
            var cos = along.DotProduct(main);
            var sin = Math.Sqrt(Math.Max(0, 1 - cos * cos));
            if (sin < Math.Sin(PipeRunDefinition.Degrees(5))) return false;

            var diameter = branchPipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.AsDouble() ?? 0.0;
            var systemTypeId = branchPipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;
            var levelId = branchPipe.ReferenceLevel?.Id ?? ElementId.InvalidElementId;
            if (diameter <= 0.0 || systemTypeId == ElementId.InvalidElementId || levelId == ElementId.InvalidElementId) return false;

            // The local functions below share this variable, so when every attempt fails, the
            // final warning shows the last reason set.
            var reason = "无法规格化为正交支管";

            // The multiplier is the stub's distance off the main in branch diameters. Each try
            // needs more clearance than the one before.
            foreach (var radius in new[] { 3.0, 4.0, 5.0 })
            {
                var diagonal = diameter * radius;

                // A dry run with the stub measures how far along the main the
                // fittings reach.
                var plain = TryBuildWithStub(diagonal, false);
                if (plain == null) continue;

                // The dry run's Reach is the length the tee outlet and elbow take up together.
                // Using it as the offset puts the two fittings face to face with no pipe between,
                // and only if that fails is the stub kept.
                var closed = TryBuildWithoutStub(plain.Reach);
                var closedIt = closed != null;
                if (closed == null) closed = TryBuildWithStub(diagonal, true);
                if (closed == null) continue;

                // A kept stub is spliced into the network as a new segment and node, and counted
                // with the result's pipes and nodes.
                if (closed.Stub != null)
                {
                    SpliceStub(node, branchEnd!, closed.Stub, closed.TeePoint, closed.Corner, diameter);
                    result.PipeIds.Add(closed.Stub.Id);
                    result.Nodes++;
                }
                else
                {
                    // Without a stub the branch is joined at the tee, so the
                    // node has to stand where the tee is.
                    node.Point = closed.TeePoint;
                }

                // Whichever layout succeeded, a tee and an elbow were placed, and both are
                // counted.
                result.FittingIds.Add(closed.Tee);
                result.FittingIds.Add(closed.Elbow);
                result.Tees++;
                result.Elbows++;

                // closedIt is true only for the stubless layout. Both texts report the length held
                // in Shift.
                var method = closedIt
                    ? $"规格化抬升 {closed.Turn}，重建为正交支管；短支管 {Units.FeetToMm(Math.Abs(closed.Shift)):F1} mm"
                    : $"规格化移动 {Units.FeetToMm(Math.Abs(closed.Shift)):F1} mm（半径 {Units.FeetToMm(diagonal):F0} mm）closed spool 圆弧生成转角接头 {closed.Turn}";

                result.Warnings.Add(DescribeNode(node) + "：" + method);
                result.Diagnostics.Add(new NetworkDiagnostic(DiagnosticSeverity.Info,
                    $"调整支管角度 {Degrees(branchAngle):F0}°", method, closed.TeePoint, Array.Empty<ElementId>()));
                return true;
            }

            // If all three offsets fail, false is returned, and ConnectTee then reports its error
            // diagnostic.
            result.Warnings.Add(DescribeNode(node) + "：" + reason + "，所有规格化半径都在支管长度范围内也无转角接头，保留插入的三通。");
            return false;

            // Both the branch and the main on the tee's side keep at least
            // three diameters of pipe after being cut back.
            bool HasClearance(double slant, double reach)
            {
                // A reach of zero or more is checked against mainA and a negative reach against
                // mainB. Each checked pipe must keep three diameters after losing the slant or the
                // reach.
                var carrier = reach >= 0.0 ? mainA : mainB;
                return FarEnd(branchPipe, origin).DistanceTo(origin) - slant >= diameter * 3
                    && FarEnd(carrier, origin).DistanceTo(origin) - Math.Abs(reach) >= diameter * 3;
            }

            FittingPlan? TryBuildWithStub(double offset, bool keepStub)
            {
                // slant is the distance along the branch to the bend, and reach is the distance
                // along the main to the tee point. For example, with a 0.25 ft pipe, multiplier 3
                // and a 45° branch, the offset is 0.75, slant ≈ 1.061 and reach = 0.75. The stub
                // between them is 0.75 long and square to the main.
                var slant = offset / sin;
                var reach = slant * cos;

                if (!HasClearance(slant, reach))
                    return null;

                var corner = origin + (main * reach);
                var lead = origin + (along * slant);

                using (var transaction = new SubTransaction(_doc))
                {
                    transaction.Start();

                    try
                    {
                        // The mains are cut back to the tee point and the
                        // branch to the bend.
                        MovePipeEnd(mainA, origin, corner);
                        MovePipeEnd(mainB, origin, corner);
                        MovePipeEnd(branchPipe, origin, lead);

                        // The stub runs from the tee point on the main to the
                        // bend on the branch.
                        var stubPipe = Pipe.Create(_doc, systemTypeId, branchPipe.GetTypeId(), levelId, corner, lead);
                        stubPipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.Set(diameter);
                        // Regenerate gives the stub its connectors and moves the trimmed pipe ends
                        // before they are looked up by position.
                        _doc.Regenerate();

                        var mainAEnd = FindEndConnector(mainA, corner, out _);
                        var mainBEnd = FindEndConnector(mainB, corner, out _);
                        var stubStart = FindEndConnector(stubPipe, corner, out _);
                        var stubEnd = FindEndConnector(stubPipe, lead, out _);
                        var branchStart = FindEndConnector(branchPipe, lead, out _);

                        if (mainAEnd == null || mainBEnd == null || stubStart == null || stubEnd == null || branchStart == null)
                        {
                            reason = "管路没有足够的连接件";
                            transaction.RollBack();
                            return null;
                        }

                        // The tee joins the two mains and the stub; the elbow
                        // turns the stub back onto the branch pipe.
                        var teeInstance = _doc.Create.NewTeeFitting(mainAEnd, mainBEnd, stubStart);
                        // The elbow is attempted only when the tee exists, so the reason always
                        // names the first fitting that failed.
                        var elbowInstance = (teeInstance == null) ? null : _doc.Create.NewElbowFitting(stubEnd, branchStart);
                        if (teeInstance == null || elbowInstance == null)
                        {
                            reason = (teeInstance == null) ? "三通无法插入" : "弯头无法插入";
                            transaction.RollBack();
                            return null;
                        }

                        _doc.Regenerate();

                        // The stub's length is measured after the fittings have trimmed it. A kept
                        // stub must keep at least half a diameter.
                        var stubReach = ((LocationCurve)stubPipe.Location).Curve.Length;
                        if (keepStub && stubReach < diameter * 0.5)
                        {
                            reason = $"短支管 {Units.FeetToMm(offset):F1} mm 仍需 {Units.FeetToMm(stubReach):F1} mm（未与主管打断）";
                            transaction.RollBack();
                            return null;
                        }

                        var teeOutlet = FindFittingConnector(teeInstance, lead, false);
                        var elbowIn = FindFittingConnector(elbowInstance, corner, false);
                        var elbowOut = FindFittingConnector(elbowInstance, FarEnd(branchPipe, origin), false);
                        if (teeOutlet == null || elbowIn == null || elbowOut == null)
                        {
                            reason = "接头与管路没有完成连接";
                            transaction.RollBack();
                            return null;
                        }

                        // TeePoint receives the point on the main and Corner the bend point. Shift
                        // is the reach along the main, and Reach adds the distances from the tee
                        // outlet and the elbow inlet to those points.
                        var plan = new FittingPlan(teeInstance.Id, elbowInstance.Id, keepStub ? stubPipe : null,
                            corner, lead, reach,
                            teeOutlet.Origin.DistanceTo(corner) + elbowIn.Origin.DistanceTo(lead),
                            TurnBetween(elbowIn, elbowOut));

                        // A dry run is always rolled back and only its measurements are used. The
                        // element ids it holds no longer exist.
                        if (!keepStub)
                        {
                            transaction.RollBack();
                            return plan;
                        }

                        // When the commit does not succeed, null is returned, and the caller moves
                        // on to the next attempt or offset.
                        return transaction.Commit() == TransactionStatus.Committed ? plan : null;
                    }
                    catch (ApplicationException exception)
                    {
                        reason = $"围绕短支管 {Units.FeetToMm(offset):F1} mm 绘制时发生错误：{SanitizeText(exception.Message)}";
                        if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                        return null;
                    }
                }
            }

            FittingPlan? TryBuildWithoutStub(double offset)
            {
                // The geometry is the same as in TryBuildWithStub, but the offset passed in is the
                // dry run's combined fitting reach.
                var slant = offset / sin;
                var reach = slant * cos;

                if (!HasClearance(slant, reach))
                    return null;

                var corner = origin + (main * reach);
                var lead = origin + (along * slant);

                using (var transaction = new SubTransaction(_doc))
                {
                    transaction.Start();

                    try
                    {
                        MovePipeEnd(mainA, origin, corner);
                        MovePipeEnd(mainB, origin, corner);
                        MovePipeEnd(branchPipe, origin, lead);

                        // A temporary pipe gives the tee its branch direction.
                        var needsPipe = Pipe.Create(_doc, systemTypeId, branchPipe.GetTypeId(), levelId, corner, lead);
                        needsPipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.Set(diameter);
                        // The temporary pipe exists only so the tee is built with a square outlet
                        // toward the bend point.
                        _doc.Regenerate();

                        var mainAEnd = FindEndConnector(mainA, corner, out _);
                        var mainBEnd = FindEndConnector(mainB, corner, out _);
                        var needsEnd = FindEndConnector(needsPipe, corner, out _);
                        if (mainAEnd == null || mainBEnd == null || needsEnd == null)
                        {
                            transaction.RollBack();
                            return null;
                        }

                        var teeInstance = _doc.Create.NewTeeFitting(mainAEnd, mainBEnd, needsEnd);
                        if (teeInstance == null)
                        {
                            transaction.RollBack();
                            return null;
                        }

                        // With the temporary pipe gone, the elbow joins the
                        // tee's free outlet straight to the branch pipe.
                        _doc.Regenerate();
                        // Deleting the temporary pipe frees the tee outlet. The regenerate lets
                        // the search below see that outlet as unconnected.
                        _doc.Delete(needsPipe.Id);
                        _doc.Regenerate();

                        // The free outlet nearest the bend point is chosen; connectors already
                        // holding the mains are excluded.
                        var teeFree = FindFittingConnector(teeInstance, lead, true);
                        var branchStart = FindEndConnector(branchPipe, lead, out _);
                        if (teeFree == null || branchStart == null)
                        {
                            transaction.RollBack();
                            return null;
                        }

                        var elbowInstance = _doc.Create.NewElbowFitting(teeFree, branchStart);
                        if (elbowInstance == null)
                        {
                            transaction.RollBack();
                            return null;
                        }

                        _doc.Regenerate();
                        var teeOutlet = FindFittingConnector(teeInstance, lead, false);
                        var elbowIn = FindFittingConnector(elbowInstance, corner, false);
                        var elbowOut = FindFittingConnector(elbowInstance, FarEnd(branchPipe, origin), false);
                        // The layout counts only when the tee outlet is actually connected to the
                        // elbow. Anything else is rolled back, and the caller falls back to
                        // keeping a stub.
                        if (teeOutlet == null || elbowIn == null || elbowOut == null || !teeOutlet.IsConnectedTo(elbowIn))
                        {
                            reason = "生成的圆弧接头没有完成连接";
                            transaction.RollBack();
                            return null;
                        }

                        // A commit that does not succeed yields null without changing the reason.
                        if (transaction.Commit() != TransactionStatus.Committed) return null;

                        return new FittingPlan(teeInstance.Id, elbowInstance.Id, null, corner, lead, reach, offset, TurnBetween(elbowIn, elbowOut));
                    }
                    catch (ApplicationException exception)
                    {
                        reason = "派出圆弧转角接头偏移时发生错误：" + SanitizeText(exception.Message);
                        if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                        return null;
                    }
                }
            }
        }

        // The bend between two connectors of a fitting, in degrees.
        private static double TurnBetween(Connector first, Connector second)
        {
            // Connectors facing opposite ways give an angle of 180° and a turn of 0. Connectors at
            // right angles give a 90° turn.
            return 180.0 - Degrees(first.CoordinateSystem.BasisZ.AngleTo(second.CoordinateSystem.BasisZ));
        }

        // The fitting's end connector nearest the point, optionally only among
        // the free ones.
        private static Connector? FindFittingConnector(FamilyInstance fitting, XYZ point, bool freeOnly)
        {
            // Without a connector manager on the fitting, nothing can be found and null is
            // returned.
            var manager = fitting.MEPModel?.ConnectorManager;
            if (manager == null) return null;

            Connector? found = null;
            var best = double.MaxValue;
            foreach (Connector connector in manager.Connectors)
            {
                if (connector.ConnectorType != ConnectorType.End) continue;
                // With freeOnly set, connected connectors are passed over. A fitting whose End
                // connectors are all connected therefore yields null.
                if (freeOnly && connector.IsConnected) continue;

                var d = connector.Origin.DistanceTo(point);
                if (d >= best) continue;

                best = d;
                found = connector;
            }

            return found;
        }

        // Splits the branch segment at a squared stub: the node moves to the
        // tee point, a new segment carries the stub to a new node at the
        // corner, and the original branch segment continues from there.
        private void SpliceStub(NetworkNode node, NodeEnd end, Pipe stub, XYZ teePoint, XYZ corner, double diameter)
        {
            var original = end.Segment;
            // The new node takes the next free index and sits at the bend point passed as the
            // corner argument.
            var stubNode = new NetworkNode(corner, _nextNodeIndex++);
            // The stub keeps the source line id of the branch it came from. DeleteSourceLines
            // de-duplicates ids, so that line is deleted once.
            var stubSegment = new NetworkSegment(original.SourceId, node, stubNode)
            {
                Pipe = stub,
                Label = original.Label,
                Diameter = diameter,
                ExpectedSlope = SlopeBetween(teePoint, corner),
            };

            // The junction node moves onto the main, where the tee now stands.
            node.Point = teePoint;
            // The junction's entry for the branch is replaced in place by the stub's start, so the
            // node keeps the same number of ends.
            node.Ends[node.Ends.IndexOf(end)] = new NodeEnd(stubSegment, true);

            // Whichever end of the original segment touched the junction is re-attached to the new
            // node, and its other end stays where it was.
            if (end.AtStart)
            {
                original.Start = stubNode;
            }
            else
            {
                original.End = stubNode;
            }

            // The slope is recomputed from the new end points, so the validator compares the
            // shortened branch, not the original length.
            original.ExpectedSlope = SlopeBetween(original.Start.Point, original.End.Point);
            // The new node holds the stub's far end and the branch's near end, which makes it a
            // two-end node joined by the elbow.
            stubNode.Ends.Add(new NodeEnd(stubSegment, false));
            stubNode.Ends.Add(new NodeEnd(original, end.AtStart));
            _addedNodes.Add(stubNode);
            _addedSegments.Add(stubSegment);
        }

        // A cross. The ends are paired so that the two pairs are as straight
        // as possible; the straighter pair is the main.
        private bool ConnectCross(NetworkNode node, List<ConnectorInfo> end, PipeRunDefinition definition, PipeRunResult result)
        {
            // The straighter of the two pairings becomes the main. For directions east, west,
            // north and south, both pairs are straight, and the first pair found stays the main.
            var (mains, branches, thruA, thruB) = SplitCross(end.Select(e => e.Axis).ToList());

            var warnings = new List<string>();
            // The warning is raised when either pair is more than the collinear tolerance away
            // from straight. It only adds detail; the cross is still attempted.
            if (thruA < Math.PI - definition.CollinearTolerance || thruB < Math.PI - definition.CollinearTolerance)
            {
                warnings.Add($"两段正常管线夹角 {180.0 - Degrees(thruA):F1}°, {180.0 - Degrees(thruB):F1}°）超出设持角度");
            }
            warnings.Add(UnsupportedDetail(_pipeType?.CanMakeCrosses, "四通"));

            var detail = string.Join("; ", warnings.Where(s => s.Length > 0));

            // The cross receives the two main connectors first and then the two branch connectors.
            if (!TryCreateFitting(() => _doc.Create.NewCrossFitting(
                    end[mains[0]].Connector, end[mains[1]].Connector,
                    end[branches[0]].Connector, end[branches[1]].Connector),
                "四通",
                DescribeJoint(node, end),
                detail,
                result)) return false;

            result.Crosses++;
            return true;
        }

        /// <summary>
        /// This never builds anything and always returns false. Every pipe at such a node is
        /// therefore marked unjoined, and Generate rolls back.
        /// </summary>
        private static bool RejectCrowdedNode(NetworkNode node, List<ConnectorInfo> end, PipeRunResult result)
        {
            result.Warnings.Add(
                $"五方或更多方向的管线交汇机械零件{DescribeJoint(node, end)}" +
                $"连接了 {end.Count} 段管线，仅 2 段制象到 4 个无损真偏处，请拆分节点。");
            return false;
        }

        // Runs one fitting creation inside a sub-transaction. A fitting the
        // family will not take is rolled back and reported as a warning.
        // Returns whether the fitting was made.
        private bool TryCreateFitting(Func<FamilyInstance?> create, string kind, string location, string detail, PipeRunResult result)
        {
            // Each fitting gets its own sub-transaction, so a failed attempt leaves no partial
            // fitting behind and other nodes are not affected.
            using (var sub = new SubTransaction(_doc))
            {
                sub.Start();

                try
                {
                    // A null fitting means the fitting could not be made for this pipe type. It is
                    // rolled back and reported as a warning, and the caller marks the pipes
                    // unjoined.
                    var fitting = create();
                    if (fitting != null)
                    {
                        _doc.Regenerate();

                        // A sub-commit that does not succeed returns false without adding a
                        // warning.
                        if (sub.Commit() != TransactionStatus.Committed) return false;

                        result.FittingIds.Add(fitting.Id);
                        return true;
                    }

                    sub.RollBack();
                    result.Warnings.Add(ComposeMessage(location, $"管线类型不能自动生成{kind}", detail));
                    return false;
                }
                catch (RegenerationFailedException)
                {
                    throw;
                }
                catch (ApplicationException exception)
                {
                    if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                    result.Warnings.Add(ComposeMessage(location, $"{kind}无法生成：{SanitizeText(exception.Message)}", detail));
                    return false;
                }
            }
        }

        private static string ComposeMessage(string location, string message, string detail)
        {
            // Blank parts are dropped, so an empty detail leaves only the location and the
            // message.
            return string.Join("; ", new[] { location + "：" + message, detail }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        private static string ElbowDetail(double angle)
        {
            return string.Format(Resources.Messages.PE(), 180.0 - Degrees(angle));
        }

        // Names the pipe type when it is known not to make this fitting.
        private string UnsupportedDetail(bool? supported, string kind)
        {
            // Both true and unknown (null) give an empty string. Only a type known not to make the
            // fitting is named.
            if (supported != false) return string.Empty;

            return string.Format(Resources.Messages.Pe(), _pipeType?.DisplayName ?? Resources.Messages.PF(), kind);
        }

        private static string DescribeNode(NetworkNode node)
        {
            // Node coordinates are converted from internal feet to millimetres and then shown as
            // metres.
            return string.Format(Resources.Messages.Pf(),
                Units.FeetToMm(node.Point.X) / 1000.0,
                Units.FeetToMm(node.Point.Y) / 1000.0,
                Units.FeetToMm(node.Point.Z) / 1000.0);
        }

        /// <summary>
        /// The node's position is followed by the tags of every end, joined with the message
        /// resources' separators.
        /// </summary>
        private static string DescribeJoint(NetworkNode node, List<ConnectorInfo> ends)
        {
            return DescribeNode(node) + Resources.Messages.GC() + string.Join(Resources.Messages.gX(), ends.Select(e => e.Tag)) + Resources.Messages.Gc();
        }

        // --- geometry ---------------------------------------------------------

        // Moves whichever end of the pipe lies nearer the point to the new
        // position.
        private static void MovePipeEnd(Pipe pipe, XYZ point, XYZ to)
        {
            // Pipes without a location curve cannot be reshaped and throw here instead of being
            // skipped.
            if (!(pipe.Location is LocationCurve location))
                throw new InvalidOperationException($"管段 {pipe.Id.Value} 不是可修改的线条。");

            var start = location.Curve.GetEndPoint(0);
            var end = location.Curve.GetEndPoint(1);
            // The end nearer the point moves. When both ends are equally far away, the second end
            // is the one moved.
            location.Curve = start.DistanceTo(point) < end.DistanceTo(point)
                ? Line.CreateBound(to, end)
                : Line.CreateBound(start, to);
        }

        // The end of the pipe farther from the point.
        private static XYZ FarEnd(Pipe pipe, XYZ point)
        {
            // The pipe's location is cast to LocationCurve without a check. When both ends are
            // equally far away, the second end is returned.
            var curve = ((LocationCurve)pipe.Location).Curve;
            var near = curve.GetEndPoint(0);
            var far = curve.GetEndPoint(1);
            return near.DistanceTo(point) > far.DistanceTo(point) ? near : far;
        }

        private static double? SlopeBetween(XYZ a, XYZ b)
        {
            var horizontal = Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2));
            // The result is signed rise over horizontal run. From (0,0,0) to (10,0,-0.1) it gives
            // -0.01. It returns null when the run is 1E-06 ft or less.
            return horizontal > 1E-06 ? (b.Z - a.Z) / horizontal : (double?)null;
        }

        // The two most opposed directions, and the angle between them.
        private static (int First, int Second, double Angle) WidestPair(IReadOnlyList<XYZ> axes)
        {
            // Callers pass at least two directions. With fewer, the result would be (0, 1, -1).
            var first = 0;
            var second = 1;
            var best = -1.0;
            for (var i = 0; i < axes.Count; i++)
            {
                for (var j = i + 1; j < axes.Count; j++)
                {
                    var angle = axes[i].AngleTo(axes[j]);
                    // A pair must be strictly wider to replace the current best, so on ties the
                    // earliest pair wins.
                    if (angle <= best) continue;

                    best = angle;
                    first = i;
                    second = j;
                }
            }

            return (first, second, best);
        }

        // Splits four directions into the two pairs that are together the
        // straightest; the straighter pair comes first.
        private static (int[] Mains, int[] Branches, double MainAngle, double BranchAngle) SplitCross(IReadOnlyList<XYZ> axes)
        {
            // Four ends can be split into two pairs in exactly three ways; this lists all of them.
            var pairings = new[]
            {
                new[] { 0, 1, 2, 3 },
                new[] { 0, 2, 1, 3 },
                new[] { 0, 3, 1, 2 },
            };
            var chosen = pairings[0];
            var best = -1.0;
            foreach (var pairing in pairings)
            {
                var total = axes[pairing[0]].AngleTo(axes[pairing[1]]) + axes[pairing[2]].AngleTo(axes[pairing[3]]);
                // The pairing with the largest total angle is the one where both pairs are closest
                // to straight. Ties keep the earlier pairing.
                if (total <= best) continue;

                best = total;
                chosen = pairing;
            }

            var firstAngle = axes[chosen[0]].AngleTo(axes[chosen[1]]);
            var secondAngle = axes[chosen[2]].AngleTo(axes[chosen[3]]);
            // The pair with the larger angle becomes the main and is returned first.
            if (firstAngle < secondAngle)
            {
                return (new[] { chosen[2], chosen[3] }, new[] { chosen[0], chosen[1] }, secondAngle, firstAngle);
            }

            return (new[] { chosen[0], chosen[1] }, new[] { chosen[2], chosen[3] }, firstAngle, secondAngle);
        }

        private static double Degrees(double radians)
        {
            return radians * 180 / Math.PI;
        }

        // An exception message on one line, or a fallback when there is none.
        internal static string SanitizeText(string text)
        {
            // A null or empty message is replaced with the fallback message.
            if (string.IsNullOrEmpty(text)) return Resources.Messages.Pg();

            // Each occurrence of the two Resources.Messages strings becomes a semicolon separator,
            // and the text is trimmed.
            return text.Replace(Resources.Messages.PG(), "; ").Replace(Resources.Messages.bV(), "; ").Trim();
        }

        // Deletes the drawn lines that became pipes.
        private void DeleteSourceLines(List<NetworkSegment> segments, PipeRunResult result)
        {
            // Only lines that produced a pipe are deleted. Ids are de-duplicated because split
            // pieces and spliced stubs share a source id. Lines already gone from the document are
            // skipped.
            var ids = segments
                .Where(s => s.Pipe != null)
                .Select(s => s.SourceId)
                .Distinct()
                .Where(id => _doc.GetElement(id) != null)
                .ToList();
            // With no ids left, Delete is never called.
            if (ids.Count == 0) return;

            try
            {
                _doc.Delete(ids);
            }
            catch (ApplicationException exception)
            {
                // A failed delete is only a warning. The pipes and fittings are still committed
                // and the lines stay in the model.
                result.Warnings.Add(Resources.Messages.PH() + SanitizeText(exception.Message));
            }
        }

        // --- analysis ---------------------------------------------------------

        // Same grouping as Generate, without a model edit.
        public PipeNetworkSummary Analyze(IReadOnlyList<CurveElement> curves, PipeRunDefinition definition)
        {
            if (curves == null) throw new ArgumentNullException(nameof(curves));
            if (definition == null) throw new ArgumentNullException(nameof(definition));

            // Skipped lines and diagnostics are collected in a throwaway result. BuildSegments
            // only reads the document, so nothing here needs a transaction.
            var preview = new PipeRunResult();
            var nodes = new SpatialNodeIndex(Math.Max(definition.JoinTolerance, _shortCurve));
            var segments = BuildSegments(curves, definition, nodes, preview);

            // A junction is any node where more than one segment ends; free ends are counted
            // separately below.
            var summary = new PipeNetworkSummary
            {
                Segments = segments.Count,
                Nodes = nodes.Nodes.Count,
                Junctions = nodes.Nodes.Count(n => n.Ends.Count > 1),
            };
            summary.Skipped.AddRange(preview.Skipped);
            summary.Diagnostics.AddRange(preview.Diagnostics);

            // Free ends are numbered from 1 across the whole network. Branch outlets further down
            // are numbered per branch.
            foreach (var node in nodes.Nodes.Where(n => n.Ends.Count == 1))
            {
                summary.FreeEnds.Add(new NetworkEndInfo(node.Point, node.Ends[0].Segment.Tag, node.Ends[0].Segment.SourceId, summary.FreeEnds.Count + 1));
            }

            AddNetworkDiagnostics(nodes.Nodes, definition, summary);

            foreach (var node in nodes.Nodes.Where(n => n.Ends.Count > 1))
            {
                if (node.Ends.Count == 2)
                {
                    // Both directions point away from the node, so a straight pass-through is near
                    // 180° and is listed as a union. Zero-length directions are not listed at all.
                    var first = node.Ends[0].Far.Point - node.Point;
                    var second = node.Ends[1].Far.Point - node.Point;
                    if (first.GetLength() > 1E-09 && second.GetLength() > 1E-09)
                    {
                        // The analysis does not separate unions from transitions, because every
                        // segment here has the definition's single diameter.
                        summary.RequiredFittings.Add(first.AngleTo(second) >= Math.PI - definition.CollinearTolerance
                            ? RoutingPreferenceRuleGroupType.Unions
                            : RoutingPreferenceRuleGroupType.Elbows);
                    }
                }
                else if (node.Ends.Count == 3)
                {
                    // Any three-end node needs a junction fitting, whatever its angles.
                    summary.RequiredFittings.Add(RoutingPreferenceRuleGroupType.Junctions);
                }
                else if (node.Ends.Count == 4)
                {
                    summary.RequiredFittings.Add(RoutingPreferenceRuleGroupType.Crosses);
                }
            }

            // Branches by connectivity, each with its outlets numbered.
            foreach (var branch in CurveIntersector.FindConnectedGroups(segments))
            {
                // A branch's outlets are its nodes with a single end, numbered from 1 within that
                // branch.
                var outlets = branch
                    .SelectMany(s => new[] { s.Start, s.End })
                    .Distinct()
                    .Where(n => n.Ends.Count == 1)
                    .Select((n, i) => new NetworkEndInfo(n.Point, n.Ends[0].Segment.Tag,
                        n.Ends[0].Segment.SourceId, i + 1))
                    .ToList();

                // The key comes from the same BuildGroupKey that Generate uses to look up
                // BranchSlopes. Branch names count from 1 in the order the groups are found.
                summary.Branches.Add(new MepBranch
                {
                    Key = CurveIntersector.BuildGroupKey(branch),
                    Name = "支管 " + (summary.Branches.Count + 1),
                    Outlets = outlets,
                });
            }

            return summary;
        }

        private static void AddNetworkDiagnostics(IReadOnlyList<NetworkNode> nodes, PipeRunDefinition definition, PipeNetworkSummary summary)
        {
            var free = nodes.Where(n => n.Ends.Count == 1).ToList();
            // Free ends count as a gap when they are within ten join tolerances, and never less
            // than 50 mm of each other. For example, a 2 mm tolerance gives 20 mm, so 50 mm is
            // used.
            var touch = Math.Max(definition.JoinTolerance * 10, Units.MmToFeet(50));

            // Two dead ends sitting close together: a pipe that should reach
            // between them has been left short.
            for (var i = 0; i < free.Count; i++)
            {
                for (var j = i + 1; j < free.Count; j++)
                {
                    // Every pair of free ends is compared, so the cost grows with the square of
                    // the number of free ends.
                    var d = free[i].Point.DistanceTo(free[j].Point);
                    if (d > touch) continue;

                    var mid = free[i].Point.Add(free[j].Point).Multiply(0.5);
                    summary.Diagnostics.Add(NetworkDiagnostic.Gap(mid, d,
                        free[i].Ends[0].Segment.SourceId, free[j].Ends[0].Segment.SourceId));
                }
            }

            // More pipes at one point than any fitting this generator knows
            // how to build.
            foreach (var node in nodes)
            {
                // Nodes with up to four ends can take a fitting. Only larger ones are flagged
                // here.
                if (node.Ends.Count <= 4) continue;
                summary.Diagnostics.Add(NetworkDiagnostic.Crowded(node.Point, node.Ends.Count,
                    node.Ends.Select(e => e.Segment.SourceId).ToList()));
            }
        }

        // --- pipe curves ------------------------------------------------------

        // The midpoint of the line, or the origin when it has no bound curve.
        private static XYZ Midpoint(CurveElement curve)
        {
            // Evaluate with normalized set to true makes 0.5 the halfway point, whatever the
            // curve's own parameter range is.
            var geometry = curve.GeometryCurve;
            return geometry != null && geometry.IsBound ? geometry.Evaluate(0.5, true) : XYZ.Zero;
        }

        // One segment per usable piece of line. Lines that are not straight,
        // pieces shorter than the drawing precision, pieces whose ends fall on
        // one node and pieces repeated between the same two nodes are skipped
        // and reported.
        private List<NetworkSegment> BuildSegments(IReadOnlyList<CurveElement> curves, PipeRunDefinition definition, SpatialNodeIndex nodes, PipeRunResult result)
        {
            var segments = new List<NetworkSegment>();
            var seen = new HashSet<(int, int)>();
            // Pieces shorter than 2.54 mm, or than the short-curve tolerance if that is larger,
            // are skipped.
            var limit = Math.Max(_shortCurve, Units.MmToFeet(2.54));

            // Source lines that are not straight are reported before splitting, based on their
            // geometry alone.
            foreach (var bad in curves.Where(c => !(c.GeometryCurve is Line)))
            {
                result.Skipped.Add("图元#" + bad.Id.Value + " 不是直线，已忽略。");
            }

            // Pieces proposed in the definition are used as given. Otherwise the curves are split
            // where they meet, using the same merge distance as the node index.
            var pieces = definition.ProposedPieces ?? CurveIntersector.SplitCurves(curves, Math.Max(definition.JoinTolerance, _shortCurve), definition.ConnectCrossings);

            foreach (var piece in pieces)
            {
                var curve = piece.Source;
                // Pieces with no source, or whose source line has been deleted, are dropped
                // without a message.
                if (curve == null || _doc.GetElement(curve.Id) == null) continue;

                var tag = "图元#" + curve.Id.Value;
                if (!(curve.GeometryCurve is Line))
                {
                    result.Skipped.Add(tag + " 不是直线，已忽略。");
                    result.Diagnostics.Add(NetworkDiagnostic.Unusable(Midpoint(curve), curve.Id, "不是直线，无法识别坡度、方向和连接关系"));
                    continue;
                }

                var a = piece.Start;
                var b = piece.End;
                var length = a.DistanceTo(b);
                if (length < limit)
                {
                    result.Skipped.Add($"{tag} 长度 {Units.FeetToMm(length):F0} mm 小于绘制精度 {Units.FeetToMm(limit):F2} mm，已忽略。");
                    result.Diagnostics.Add(NetworkDiagnostic.Unusable(Midpoint(curve), curve.Id,
                        $"长度 {Units.FeetToMm(length):F1} mm 过短"));
                    continue;
                }

                // Two distinct points within the merge distance map to one node. That is why a
                // piece longer than the length limit can still have both ends on the same node.
                var start = nodes.GetOrAddNode(a);
                var end = nodes.GetOrAddNode(b);
                if (start == end)
                {
                    result.Skipped.Add(tag + " 两端末点没有差异，已忽略。");
                    result.Diagnostics.Add(NetworkDiagnostic.Unusable(Midpoint(curve), curve.Id, "两端末点没有差异"));
                    continue;
                }

                // The node pair is ordered, so a line drawn from A to B and another from B to A
                // count as duplicates.
                var key = start.Index < end.Index ? (start.Index, end.Index) : (end.Index, start.Index);
                if (!seen.Add(key))
                {
                    result.Skipped.Add(tag + " 两个末点之间重复绘制，已忽略。");
                    result.Diagnostics.Add(NetworkDiagnostic.Unusable(Midpoint(curve), curve.Id, "相同管段重复绘制"));
                    continue;
                }

                var segment = new NetworkSegment(curve.Id, start, end)
                {
                    Diameter = definition.Diameter,
                };

                // The start node records its end as AtStart and the end node as not. SpliceStub
                // relies on this flag to know which end of a segment to re-attach.
                start.Ends.Add(new NodeEnd(segment, true));
                end.Ends.Add(new NodeEnd(segment, false));
                segments.Add(segment);
            }

            return segments;
        }

        // The fittings that square off one branch. Tee and Elbow are the
        // fittings placed; Stub is the short pipe between them, or null when
        // they join directly. TeePoint is where the tee sits on the main and
        // Corner where the elbow meets the branch. Shift is how far the tee
        // moved along the main and Reach the length of main the fittings
        // cover, in feet; Turn is the elbow's bend in degrees.
        private sealed record FittingPlan(
            ElementId Tee,
            ElementId Elbow,
            Pipe? Stub,
            XYZ TeePoint,
            XYZ Corner,
            double Shift,
            double Reach,
            double Turn);
    }
}
