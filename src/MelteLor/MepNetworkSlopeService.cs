/*
 * Turns a selection of straight pipes into a node and segment graph, plans new node elevations
 * from the requested slope, and writes them back in one transaction. Both Analyze and Apply start
 * with Scan. Scan sends each pipe's two end connectors through TryClassify, which merges nearby
 * ends into shared nodes and collects attached fittings, boundary pairs and anchored nodes into
 * one NetworkGraph. Apply then requires a clean scan and a successful plan before it deletes the
 * recorded fittings, moves the nodes, rewrites the pipe curves, rebuilds the fittings and
 * validates the result. All messages and ids flow through one shared PipeRunResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace MelteLor;

// Whole-network slope assist.
//
//  1. Scan (read-only): builds a node/segment graph from the straight pipes, merging ends within
//     the join tolerance and recording fittings, anchored ends and boundary elements.
//  2. SlopePlanner computes node elevations, keeping anchored nodes in place.
//  3. Apply runs in one transaction: deletes the fittings, applies the planned elevations,
//     rewrites the pipe curves, rebuilds the fittings and validates the network. Any error or
//     unjoined pipe rolls the transaction back.
public sealed class MepNetworkSlopeService
{
    private readonly Document _doc;
    /// <summary>
    /// Revit's short-curve tolerance, read once. It is the lower limit of the node merge distance
    /// in Scan and the minimum length a rewritten pipe must keep in ApplyGeometry.
    /// </summary>
    private readonly double _shortCurve;

    public MepNetworkSlopeService(Document document)
    {
        _doc = document ?? throw new ArgumentNullException(nameof(document));
        _shortCurve = document.Application.ShortCurveTolerance;
    }

    /// <summary>Read-only scan: segment, node and junction counts, free ends and boundary errors.</summary>
    public PipeNetworkSummary Analyze(IReadOnlyList<Pipe> pipes, NetworkSlopeDefinition definition)
    {
        if (pipes == null)
        {
            throw new ArgumentNullException(nameof(pipes));
        }
        if (definition == null)
        {
            throw new ArgumentNullException(nameof(definition));
        }
        // Scan needs a result to collect its messages, but only the Skipped list is copied into
        // the summary. Warnings from off-axis fittings and the pipe ids it gathers are dropped,
        // and the definition is not validated here.
        var result = new PipeRunResult();
        var graph = Scan(pipes, definition, result);
        var summary = new PipeNetworkSummary
        {
            Segments = graph.Segments.Count,
            Nodes = graph.Nodes.Count,
            Junctions = graph.Nodes.Count(node => node.Ends.Count > 1)
        };
        summary.Skipped.AddRange(result.Skipped);
        // Unlike Apply, Analyze does not stop on boundary pairs; it reports them next to the
        // counts.
        summary.Blocking.AddRange(BoundaryErrors(graph, _doc));
        foreach (var node in graph.Nodes)
        {
            if (node.Ends.Count == 1)
            {
                // Free ends are numbered from 1 in node order, using the list size before the add
                // plus one, so three free ends get 1, 2 and 3.
                summary.FreeEnds.Add(new NetworkEndInfo(node.Point,
                    node.Ends[0].Segment.Tag,
                    node.Ends[0].Segment.SourceId,
                    summary.FreeEnds.Count + 1));
            }
        }
        return summary;
    }

    /// <summary>Computes and writes the network slope.</summary>
    public PipeRunResult Apply(IReadOnlyList<Pipe> pipes, NetworkSlopeDefinition definition)
    {
        if (pipes == null)
        {
            throw new ArgumentNullException(nameof(pipes));
        }
        if (definition == null)
        {
            throw new ArgumentNullException(nameof(definition));
        }
        // All definition errors become one exception message, one error per line, before anything
        // is scanned.
        var definitionErrors = definition.Validate();
        if (definitionErrors.Count > 0)
        {
            throw new InvalidOperationException(string.Join(Environment.NewLine, definitionErrors));
        }
        var result = new PipeRunResult();
        // ApplySaved always deletes the recorded fittings, so Apply refuses to run unless they
        // will be rebuilt.
        if (!definition.RebuildFittings)
        {
            throw new InvalidOperationException(C.Slr("配置边界以下的元件可在独立复核后手动调整高程；坡度计算未自动执行。", "Configure allowed rebuild elements, or manually adjust elements below the configured boundary after independent review; slope assignment was not performed."));
        }
        // Every pipe, and after the scan every attached fitting, goes through ValidateEditable
        // before the transaction starts, so these checks see the unmodified model.
        foreach (var pipe in pipes)
        {
            MepManagedRoute.ValidateEditable(pipe);
        }
        var graph = Scan(pipes, definition, result);
        foreach (var fittingId in graph.Fittings)
        {
            MepManagedRoute.ValidateEditable(_doc.GetElement(fittingId));
        }
        // Any skipped pipe aborts the whole apply, so a partial network is never sloped. The skip
        // reasons become the exception message.
        if (result.Skipped.Count > 0)
        {
            throw new InvalidOperationException(string.Join(Environment.NewLine, result.Skipped));
        }
        // An empty selection, or one whose pipes are all null or deleted, yields no segments. This
        // is reported as a result error, not thrown.
        if (graph.Segments.Count == 0)
        {
            result.Errors.Add(C.Slr("没有可参与管网坡度的管段。", "No runs are eligible for the network slope."));
            return result;
        }
        // Boundary pairs are returned as errors without throwing, because deleting a fitting that
        // joins an element outside the selection would cut that connection.
        if (graph.Boundary.Count > 0)
        {
            result.Errors.AddRange(BoundaryErrors(graph, _doc));
            return result;
        }
        // result.Slope keeps the plan even when it fails, so the caller can inspect it together
        // with the errors.
        var plan = new SlopePlanner().Plan(graph.Nodes, graph.Segments, definition.Slope, graph.Anchored);
        result.Slope = plan;
        if (!plan.Ok)
        {
            result.Errors.AddRange(plan.Errors);
            return result;
        }
        result.Warnings.AddRange(plan.Warnings);

        // Anchored nodes must already rest at their target; their positions are compared
        // again inside the transaction.
        var savedPoints = graph.Nodes.Where(node => graph.Anchored.Contains(node.Index))
            .ToDictionary(node => node.Index, node => node.Point);

        // Anchored nodes the plan omits are skipped. A gap above 1e-6 feet throws before any
        // change is made. For example, an anchored end at Z 10.0 planned to 10.01 aborts.
        foreach (var node in graph.Nodes.Where(node => graph.Anchored.Contains(node.Index)))
        {
            if (!plan.Elevations.TryGetValue(node.Index, out var elevation))
            {
                continue;
            }
            if (Math.Abs(elevation - node.Point.Z) > 1e-6)
            {
                throw new InvalidOperationException(C.Slr("管网已位于目标坡度附近。请先调整局部坡度或手工管件。", "The network is already near the target slope. Adjust local slope or manually edit fittings first."));
            }
        }
        // This step only adds warnings, so it never stops the apply.
        AssertAnchoredAlignment(graph, plan, result);
        // Disposed in the finally block whatever the outcome, including the early returns and
        // rethrows below.
        var transaction = new Transaction(_doc, C.Slr("遵循非管件约束一次性应用管网坡度。", "One-shot slope band-constrained non-fitting rebuild application."));
        try
        {
            transaction.Start();
            var failureOptions = transaction.GetFailureHandlingOptions();
            // The collector receives the same result object, so Revit failures raised during the
            // transaction can be recorded in it. Clearing after rollback keeps discarded failures
            // from persisting.
            failureOptions.SetFailuresPreprocessor(new FailureCollector(result));
            failureOptions.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(failureOptions);
            try
            {
                // Order matters here: the fittings are deleted and the model regenerated before
                // any pipe curve changes, so no pipe end is still joined to a fitting when it
                // moves.
                ApplySaved(graph, result);
                _doc.Regenerate();
                // ApplyGeometry builds each new curve from the node points, so the planned
                // elevations must reach the nodes first.
                plan.ApplyElevations(graph.Nodes);
                NetworkSlopeValidator.ComputeExpectedSlopes(graph.Segments);
                ApplyGeometry(graph, result);
                _doc.Regenerate();
                // AlignAndFit gets a run definition built from the network definition, with the
                // pipe type taken from the first segment.
                if (definition.RebuildFittings)
                {
                    new MepPipeGeneratorService(_doc)
                        .AlignAndFit(graph.Nodes, graph.Segments, RunDefinition(definition, graph), result);
                }
                _doc.Regenerate();
                // Validation follows a final regenerate so it sees the rebuilt connections. Any
                // errors or unjoined pipe ids it records trigger the rollback below.
                NetworkSlopeValidator.ValidateNetwork(_doc, graph.Nodes, graph.Segments,
                    RunDefinition(definition, graph), result);
                // Anchored nodes must not have moved.
                foreach (var node in graph.Nodes.Where(node => graph.Anchored.Contains(node.Index)))
                {
                    // Compares the full 3D distance from each anchored node's point before the
                    // transaction, with the same 1e-6 feet tolerance used above.
                    if (node.Point.DistanceTo(savedPoints[node.Index]) > 1e-6)
                    {
                        result.Errors.Add(C.Slr("锚定管口位置在坡度计算中被改变。", "An anchored end position changed during slope assignment."));
                    }
                }
                // On an explicit rollback the id lists are cleared, so callers never receive ids
                // from the discarded change.
                if (result.Errors.Count > 0 || result.UnjoinedPipeIds.Count > 0)
                {
                    transaction.RollBack();
                    result.RolledBack = true;
                    result.PipeIds.Clear();
                    result.FittingIds.Clear();
                    result.UnjoinedPipeIds.Clear();
                    return result;
                }
                // A commit can still end as rolled back, for example through failure handling, so
                // its status is recorded and the ids are cleared below.
                result.RolledBack = transaction.Commit() == TransactionStatus.RolledBack;
            }
            catch
            {
                // Rolls back only a transaction that is still open, then rethrows; the outer
                // finally still disposes it.
                if (transaction.HasStarted() && !transaction.HasEnded())
                {
                    transaction.RollBack();
                }
                throw;
            }
            if (result.RolledBack)
            {
                result.PipeIds.Clear();
                result.FittingIds.Clear();
                result.UnjoinedPipeIds.Clear();
            }
            return result;
        }
        finally
        {
            transaction.Dispose();
        }
    }

    /// <summary>Read-only classification of every pipe in the set.</summary>
    private NetworkGraph Scan(IReadOnlyList<Pipe> pipes, NetworkSlopeDefinition definition, PipeRunResult result)
    {
        var graph = new NetworkGraph();
        // The index merge distance is the larger of the two tolerances. With a join tolerance of
        // 0.01 ft and a short-curve tolerance of 0.005 ft, 0.01 ft is used.
        var builder = new SpatialNodeIndex(Math.Max(definition.JoinTolerance, _shortCurve));
        // Built from the whole selection first, so a connection to a pipe later in the list is
        // already recognized as internal.
        var pipeIds = new HashSet<ElementId>(pipes.Where(pipe => pipe != null).Select(pipe => pipe.Id));
        foreach (var pipe in pipes)
        {
            // Null or deleted pipes are dropped silently, with no skip message, so they never
            // block Apply.
            if (pipe == null || _doc.GetElement(pipe.Id) == null)
            {
                continue;
            }
            var mark = "Pipe " + pipe.Id.Value;
            // A curved pipe or a non-curve location is recorded as skipped, and in Apply that
            // aborts the run.
            if (!(pipe.Location is LocationCurve curve) || !(curve.Curve is Line line))
            {
                result.Skipped.Add(mark + " omitted: run is not a straight line.");
                continue;
            }
            var connectors = ConnectorList(pipe);
            if (connectors.Count != 2)
            {
                result.Skipped.Add(mark + " omitted: run does not have two main connectors.");
                continue;
            }
            NetworkNode[] clusters = new NetworkNode[2];
            var accepted = true;
            // clusters[0] comes from the first connector that ConnectorList returns and becomes
            // the segment's start node.
            for (var index = 0; index < 2; index++)
            {
                if (!TryClassify(pipe, connectors[index], line, pipeIds, builder, graph, result, out var node)
                    || node == null)
                {
                    accepted = false;
                    break;
                }
                clusters[index] = node;
            }
            if (!accepted)
            {
                continue;
            }
            // Both ends landing in one node means the pipe is within the merge distance, which
            // would give a zero-length segment.
            if (ReferenceEquals(clusters[0], clusters[1]))
            {
                result.Skipped.Add(mark + " omitted: both ends join the same point.");
                continue;
            }
            var segment = new NetworkSegment(pipe.Id, clusters[0], clusters[1])
            {
                Pipe = pipe,
                Label = "Pipe",
                Diameter = DiameterFeet(pipe)
            };
            // true marks the segment's start side and false its end side, so each node knows which
            // end of the segment it holds.
            clusters[0].Ends.Add(new NodeEnd(segment, true));
            clusters[1].Ends.Add(new NodeEnd(segment, false));
            graph.Segments.Add(segment);
            // PipeIds lists every accepted pipe; Apply clears it whenever the change is rolled
            // back.
            result.PipeIds.Add(pipe.Id);
        }
        // Nodes are copied once all pipes are classified, so the graph keeps the index's creation
        // order.
        graph.Nodes.AddRange(builder.Nodes);
        return graph;
    }

    private bool TryClassify(
        Pipe pipe,
        Connector connector,
        Line line,
        HashSet<ElementId> pipeIds,
        SpatialNodeIndex builder,
        NetworkGraph graph,
        PipeRunResult result,
        out NetworkNode? node)
    {
        // The node is looked up at the connector origin, or at an attached fitting's location
        // point when that point lies on the run axis. It is marked anchored when the connector
        // joins any non-fitting family instance or MEPCurve outside the selection.
        node = null;
        var origin = connector.Origin;
        var anchored = false;
        string anchorOwner = C.Slr("现有尾件", "an existing end fitting");
        foreach (Connector other in connector.AllRefs)
        {
            var owner = other.Owner;
            if (owner == null || owner.Id == pipe.Id)
            {
                continue;
            }
            // Fittings never anchor a node. They are queued for deletion, and their connections
            // outside the selection become boundary pairs.
            if (IsFitting(owner))
            {
                graph.Fittings.Add(owner.Id);
                RecordBoundary(owner, pipeIds, graph);
                // Placing the node at the fitting's point lets pipes meeting at one fitting
                // resolve to the same spot. If several fittings qualify, the last one wins.
                var locationZ = FittingLocationZ(owner, line, result);
                if (locationZ != null)
                {
                    origin = locationZ;
                }
                continue;
            }
            // Connections to MEP systems are skipped.
            if (owner is MEPSystem)
            {
                continue;
            }
            // A directly connected selected pipe shares the node through merging, not anchoring.
            if (owner is Pipe other2 && pipeIds.Contains(other2.Id))
            {
                continue;
            }
            // Equipment, unselected pipes and other curves anchor the node. When several are
            // found, the last owner's label is kept.
            if (owner is FamilyInstance || owner is MEPCurve)
            {
                anchored = true;
                anchorOwner = LabelFor(owner);
                continue;
            }
        }
        node = builder.GetOrAddNode(origin);
        if (anchored)
        {
            graph.Anchored.Add(node.Index);
            // Overwritten per classified end, so when several ends merge into one anchored node,
            // the last anchoring end's label remains.
            graph.AnchorOwners[node.Index] = anchorOwner;
        }
        return true;
    }

    /// <summary>
    /// Item1 is the scanned fitting and Item2 the outside element. The message depends on whether
    /// Item2 is itself a pipe fitting.
    /// </summary>
    private static IEnumerable<string> BoundaryErrors(NetworkGraph graph, Document doc) =>
        graph.Boundary.Select(pair => IsFitting(doc.GetElement(pair.Item2))
            ? C.Sl2("管件 ", pair.Item2.Value, "（较大的多管件） 位于最终管卡之外，并与", pair.Item1.Value, "对游连接。必须先将管卡范围足够加大或将该管件移出固定实行管线，才能执行坡度。")
            : C.Sl2("元件 ", pair.Item2.Value, "位于最终管卡之外，并与", pair.Item1.Value, "相连接；接入管卡范围暂停坡度。"));

    /// <summary>Records each element outside the selection that this fitting is connected to
    /// as a boundary pair.</summary>
    private static void RecordBoundary(Element fitting, HashSet<ElementId> pipeIds, NetworkGraph graph)
    {
        // Only family instances expose connectors through MEPModel; other elements record nothing.
        if (!(fitting is FamilyInstance instance))
        {
            return;
        }
        var manager = instance.MEPModel?.ConnectorManager;
        if (manager == null)
        {
            return;
        }
        foreach (Connector connector in manager.Connectors)
        {
            foreach (Connector other in connector.AllRefs)
            {
                var owner = other.Owner;
                if (owner == null || owner.Id == fitting.Id)
                {
                    continue;
                }
                if (owner is MEPCurve || owner is FamilyInstance)
                {
                    // Only physically connected End connectors count. A fitting joined directly to
                    // another fitting also yields a pair, since only pipe ids are in the selection
                    // set. The set removes duplicates when a fitting is reached from two pipes.
                    if (other.ConnectorType == ConnectorType.End && connector.IsConnectedTo(other)
                        && !pipeIds.Contains(owner.Id))
                    {
                        graph.Boundary.Add((fitting.Id, owner.Id));
                    }
                }
            }
        }
    }

    /// <summary>The fitting's location point when it lies within 1 mm of the run axis;
    /// otherwise adds a warning and returns null.</summary>
    private static XYZ FittingLocationZ(Element fitting, Line line, PipeRunResult result)
    {
        // Projects the location point onto the infinite line through the run start, and uses the
        // perpendicular distance as the offset. A point 0.5 mm off the axis is returned whole; at
        // 3 mm the method warns with 3 and returns null.
        if (!(fitting.Location is LocationPoint location))
        {
            return null;
        }
        var point = location.Point;
        var start = line.GetEndPoint(0);
        var direction = line.Direction;
        var projection = start.Add(direction.Multiply(point.Subtract(start).DotProduct(direction)));
        var offset = projection.DistanceTo(point);
        if (offset <= Units.MmToFeet(1.0))
        {
            return point;
        }
        result.Warnings.Add(string.Format(C.Slr("{0} 的位置位于管网坡线外 {1} mm；元件的理论管口高于或低于坡度上管口一样受到约束。若提升或下降所在管网，结果可能不正确。", "Element {0}'s location is {1} mm off the slope axis; its network end height remains constrained just as on the main line. Raising or lowering the main line may produce incorrect results."), fitting.Id.Value, Units.FeetToMm(offset)));
        return null;
    }

    /// <summary>Warns for each run attached to an anchored node whose far end the plan would
    /// move by 1 mm or more.</summary>
    private static void AssertAnchoredAlignment(NetworkGraph graph, SlopePlan plan, PipeRunResult result)
    {
        foreach (var node in graph.Nodes)
        {
            if (!graph.Anchored.Contains(node.Index))
            {
                continue;
            }
            foreach (var end in node.Ends)
            {
                var far = end.Far;
                // The run is skipped when its far end lies within 50 mm of the anchored node in
                // both X and Y. A far end 30 mm east is skipped at any height.
                if (Math.Abs(node.Point.X - far.Point.X) < Units.MmToFeet(50.0)
                    && Math.Abs(node.Point.Y - far.Point.Y) < Units.MmToFeet(50.0))
                {
                    // Vertical or near-vertical runs are skipped.
                    continue;
                }
                // Warns only for far ends the plan covers, when the planned elevation differs by 1
                // mm or more, for example a move of 2 mm.
                if (plan.Elevations.TryGetValue(far.Index, out var elevation)
                    && Math.Abs(elevation - far.Point.Z) >= Units.MmToFeet(1.0))
                {
                    var owner = graph.AnchorOwners.TryGetValue(node.Index, out var label)
                        ? label
                        : C.Slr("现有尾件", "an existing end fitting");
                    result.Warnings.Add(string.Format(C.Slr("管段 {0} 的开放管口已接驳{1}的定高接口，无法自动调整；坡度计算将管口定位在上一次记录的高度。", "Run {0}'s open end is connected to {1}'s fixed interface, so the automatic adjustment cannot be applied. The slope calculation will position the end at its previously recorded height."), end.Segment.Tag, owner));
                }
            }
        }
    }

    private void ApplySaved(NetworkGraph graph, PipeRunResult result)
    {
        // Fittings already gone from the document are left out of the delete list.
        var doomed = graph.Fittings
            .Where(id => _doc.GetElement(id) != null)
            .ToList();
        if (doomed.Count == 0)
        {
            return;
        }
        // Fittings with exactly one connector are counted for the warning but are still deleted
        // with the rest.
        var invalid = doomed.Count(id => _doc.GetElement(id) is FamilyInstance instance
                                         && instance.MEPModel?.ConnectorManager?.Connectors.Size == 1);
        if (invalid > 0)
        {
            result.Warnings.Add(invalid + C.Slr(" 个已识别元素不是可接管的插入件；将清理当前托管件并继续调整管段。", " identified elements are not open insertions; existing managed fittings will be removed and run endpoint adjustment will continue."));
        }
        try
        {
            // Deleting a fitting may delete other elements too; anything beyond the fittings and
            // their dependent route elements aborts the change.
            var allowed = new HashSet<ElementId>(
                doomed.Concat(doomed.SelectMany(id => _doc.GetElement(id).GetDependentElements(null))
                    .Where(id => MepManagedRoute.IsRouteCandidate(_doc.GetElement(id)))));
            // Delete returns every id it removed. Any id outside the fittings and their
            // route-candidate dependents throws, which reaches Apply's catch and rolls back.
            if (_doc.Delete(doomed).Any(id => !allowed.Contains(id)))
            {
                throw new InvalidOperationException(C.Slr("删除范围内曾意外触及管段或不应删除的周边件，已中止写入。", "The delete scope reached a run or an unexpected nearby element, so the change was stopped."));
            }
            // Counts the requested fittings, not every id that was deleted.
            result.RemovedFittings = doomed.Count;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            // Revit API failures are rethrown as InvalidOperationException, with the message
            // passed through SanitizeText.
            throw new InvalidOperationException(C.Slr("无法安全更换当前管件：", "Could not safely replace the current fittings: ") + MepPipeGeneratorService.SanitizeText(ex.Message), ex);
        }
    }

    private void ApplyGeometry(NetworkGraph graph, PipeRunResult result)
    {
        foreach (var segment in graph.Segments)
        {
            if (segment.Pipe == null || _doc.GetElement(segment.Pipe.Id) == null)
            {
                continue;
            }
            if (!(segment.Pipe.Location is LocationCurve curve))
            {
                continue;
            }
            var start = segment.Start.Point;
            var end = segment.End.Point;
            // A segment whose planned ends are closer than the short-curve tolerance keeps its old
            // geometry, with a warning that does not force a rollback.
            if (start.DistanceTo(end) < _shortCurve)
            {
                result.Warnings.Add(segment.Tag + C.Slr(" 的坡度塑造调整后的长度为零，已保留不变。", " shapes to zero length and was left unchanged."));
                continue;
            }
            try
            {
                // A failure on one pipe becomes an error and the loop continues. The error later
                // rolls back the whole change.
                curve.Curve = Line.CreateBound(start, end);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                result.Errors.Add(string.Format(C.Slr("管段 {0}：{1}", "Run {0}: {1}"), segment.Tag, MepPipeGeneratorService.SanitizeText(ex.Message)));
            }
        }
    }

    /// <summary>
    /// The pipe type comes from the first segment, or is an invalid id when there are no segments
    /// or the first has no pipe.
    /// </summary>
    private static PipeRunDefinition RunDefinition(NetworkSlopeDefinition definition, NetworkGraph graph) =>
        new()
        {
            PipeTypeId = graph.Segments.Count > 0 && graph.Segments[0].Pipe != null
                ? graph.Segments[0].Pipe.GetTypeId() : ElementId.InvalidElementId,
            JoinTolerance = definition.JoinTolerance,
            CollinearTolerance = definition.CollinearTolerance,
            AlignTolerance = definition.AlignTolerance,
            MaxAlignmentShift = definition.MaxAlignmentShift,
            AlignThroughRuns = definition.AlignThroughRuns,
            CreateFittings = definition.RebuildFittings,
        };

    private static List<Connector> ConnectorList(Pipe pipe)
    {
        var list = new List<Connector>();
        var manager = pipe.ConnectorManager;
        if (manager == null)
        {
            return list;
        }
        foreach (Connector connector in manager.Connectors)
        {
            // Only End connectors count, and Scan accepts a pipe only when exactly two are found.
            if (connector.ConnectorType == ConnectorType.End)
            {
                list.Add(connector);
            }
        }
        return list;
    }

    private static bool IsFitting(Element element)
    {
        // An element with no category is never treated as a fitting.
        return element is FamilyInstance instance
               && instance.Category != null
               && instance.Category.Id.Value == (long)BuiltInCategory.OST_PipeFitting;
    }

    private static double DiameterFeet(Pipe pipe)
    {
        var parameter = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
        // Returns 0 when the diameter parameter is missing; otherwise it is the value in Revit's
        // internal feet.
        return parameter == null ? 0.0 : parameter.AsDouble();
    }

    private static string LabelFor(Element element)
    {
        // Falls back to "Component" when the element has no category.
        return (element.Category != null ? element.Category.Name : "Component") + " " + element.Id.Value;
    }
}
