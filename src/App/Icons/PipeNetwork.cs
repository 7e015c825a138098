/*
 * Models the pipe network as nodes joined by segments, with each segment seen from a node through
 * a NodeEnd that knows which side of the segment the node sits on. SpatialNodeIndex builds the
 * nodes: every point passed to GetOrAddNode either reuses the nearest node within tolerance or
 * becomes a new node, numbered in creation order. A segment's Pipe stays null until a pipe is
 * assigned, and GetConnectedEnds filters on that. FailureCollector, as an IFailuresPreprocessor,
 * copies each distinct warning or error text into a PipeRunResult and asks for rollback when any
 * error occurs.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using MelteLor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Icons
{
    internal sealed class NetworkNode
    {
        private XYZ _corrected;

        public List<NodeEnd> Ends { get; } = new List<NodeEnd>();

        public NetworkNode(XYZ point, int index)
        {
            Point = point;
            // Index equals the node's position in SpatialNodeIndex.Nodes when created there.
            Index = index;
        }

        /// <summary>
        /// Point is the position nodes are matched against by SpatialNodeIndex; it never moves when
        /// later points merge into the node.
        /// </summary>
        public XYZ Point { get; set; }

        public XYZ Corrected
        {
            get
            {
                return _corrected;
            }
            set
            {
                _corrected = value;
            }
        }

        public bool Moved { get; set; }

        public int Index { get; }

        /// <summary>The ends whose segment already carries a pipe.</summary>
        public List<NodeEnd> GetConnectedEnds()
        {
            // Builds a new list on each call, so it reflects pipes assigned since the last call.
            return Ends.Where((NodeEnd end) => end.Segment.Pipe != null).ToList();
        }
    }

    internal sealed class NodeEnd
    {
        public NodeEnd(NetworkSegment segment, bool atStart)
        {
            Segment = segment;
            AtStart = atStart;
        }

        public NetworkSegment Segment { get; }

        public bool AtStart { get; }

        /// <summary>
        /// The node at the other end of this end's segment: AtStart means this node is the
        /// segment's Start, so Far is End. A segment whose Start and End are the same node returns
        /// that node.
        /// </summary>
        public NetworkNode Far
        {
            get
            {
                if (AtStart)
                {
                    return Segment.End;
                }
                return Segment.Start;
            }
        }
    }

    internal sealed class NetworkSegment
    {
        private Pipe _pipe;

        public string Label { get; set; } = Resources.Messages.SegmentLabel();

        public NetworkSegment(ElementId sourceId, NetworkNode start, NetworkNode end)
        {
            SourceId = sourceId;
            Start = start;
            End = end;
        }

        public ElementId SourceId { get; }

        public NetworkNode Start { get; set; }

        public NetworkNode End { get; set; }

        /// <summary>
        /// Null until a pipe is assigned; GetConnectedEnds treats null as not yet built.
        /// </summary>
        public Pipe Pipe
        {
            get
            {
                return _pipe;
            }
            set
            {
                _pipe = value;
            }
        }

        public double Diameter { get; set; }

        public double? ExpectedSlope { get; set; }

        public string Tag
        {
            get
            {
                // Joins the label and the source element id, so segments from the same source line
                // share the id part.
                return Label + Resources.Messages.TagSeparator() + SourceId.Value.ToString();
            }
        }
    }

    internal readonly struct ConnectorInfo
    {
        public ConnectorInfo(Connector connector, ElementId pipeId, string tag)
        {
            Connector = connector;
            PipeId = pipeId;
            Tag = tag;
            // Read once here from the connector's coordinate system, so Axis holds the connector
            // direction at construction time.
            Axis = connector.CoordinateSystem.BasisZ;
        }

        public Connector Connector { get; }
        public ElementId PipeId { get; }
        public string Tag { get; }
        public XYZ Axis { get; }
    }

    internal sealed class SpatialNodeIndex
    {
        private readonly double _tolerance;
        private readonly double _cell;
        private readonly Dictionary<ValueTuple<long, long, long>, List<NetworkNode>> _cells = new Dictionary<ValueTuple<long, long, long>, List<NetworkNode>>();

        public List<NetworkNode> Nodes { get; } = new List<NetworkNode>();

        public SpatialNodeIndex(double tolerance)
        {
            _tolerance = tolerance;
            // The cell is at least the tolerance, so any node within reach lies in the point's own
            // cell or one of its 26 neighbours. The 1e-6 floor keeps a zero tolerance from
            // dividing by zero; then only exact matches merge.
            _cell = Math.Max(tolerance, 1E-06d);
        }

        /// <summary>
        /// Keeps two connector ends that lie within the tolerance of each other as one node:
        /// returns the nearest existing node in reach, or adds a new one.
        /// </summary>
        public NetworkNode GetOrAddNode(XYZ point)
        {
            ValueTuple<long, long, long> cell = CellOf(point);
            long cellX = cell.Item1;
            long cellY = cell.Item2;
            long cellZ = cell.Item3;
            NetworkNode nearest = null;
            double nearestDistance = double.MaxValue;
            for (long dx = -1L; dx <= 1L; dx += 1L)
            {
                for (long dy = -1L; dy <= 1L; dy += 1L)
                {
                    for (long dz = -1L; dz <= 1L; dz += 1L)
                    {
                        List<NetworkNode> list;
                        if (_cells.TryGetValue(new ValueTuple<long, long, long>(cellX + dx, cellY + dy, cellZ + dz), out list))
                        {
                            foreach (NetworkNode candidate in list)
                            {
                                double distance = candidate.Point.DistanceTo(point);
                                // Keeps the closest node in reach; at equal distance the first one
                                // found wins.
                                if (distance <= _tolerance && distance < nearestDistance)
                                {
                                    nearest = candidate;
                                    nearestDistance = distance;
                                }
                            }
                        }
                    }
                }
            }
            if (nearest != null)
            {
                return nearest;
            }
            // New nodes go only into their own cell; the neighbour search on later lookups finds
            // them from adjacent cells.
            NetworkNode node = new NetworkNode(point, Nodes.Count);
            Nodes.Add(node);
            List<NetworkNode> bucket;
            if (!_cells.TryGetValue(new ValueTuple<long, long, long>(cellX, cellY, cellZ), out bucket))
            {
                bucket = new List<NetworkNode>();
                _cells[new ValueTuple<long, long, long>(cellX, cellY, cellZ)] = bucket;
            }
            bucket.Add(node);
            return node;
        }

        private ValueTuple<long, long, long> CellOf(XYZ point)
        {
            // Floor, not truncation, so points just below zero fall in cell -1 rather than sharing
            // cell 0 with points just above it. Example: x = 0.05 with a cell of about 0.0164
            // gives cell 3.
            return new ValueTuple<long, long, long>((long)Math.Floor(point.X / _cell), (long)Math.Floor(point.Y / _cell), (long)Math.Floor(point.Z / _cell));
        }
    }

    internal sealed class FailureCollector : IFailuresPreprocessor
    {
        private readonly PipeRunResult _result;
        /// <summary>
        /// One set for warnings and errors alike, kept for the life of this collector, so a text is
        /// recorded once even across several failure passes. A text already seen as a warning is
        /// not recorded again as an error, though it still forces rollback.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>();

        public FailureCollector(PipeRunResult result)
        {
            _result = result;
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            bool hasErrors = false;
            foreach (FailureMessageAccessor failureMessageAccessor in accessor.GetFailureMessages())
            {
                string description = failureMessageAccessor.GetDescriptionText();
                if (failureMessageAccessor.GetSeverity() == FailureSeverity.Warning)
                {
                    if (this._seen.Add(description))
                    {
                        this._result.Warnings.Add(Resources.Messages.WarningPrefix() + description);
                    }
                    // Each warning is deleted after it is recorded so it does not stay pending in
                    // the transaction.
                    accessor.DeleteWarning(failureMessageAccessor);
                }
                else
                {
                    // Any severity other than Warning is handled as an error: recorded, not
                    // deleted, and it forces rollback.
                    if (this._seen.Add(description))
                    {
                        this._result.Errors.Add(Resources.Messages.ErrorPrefix() + description);
                    }
                    hasErrors = true;
                }
            }
            if (hasErrors)
            {
                // One error rolls back the whole transaction, so nothing from this build is kept.
                return FailureProcessingResult.ProceedWithRollBack;
            }
            return FailureProcessingResult.Continue;
        }
    }
}
