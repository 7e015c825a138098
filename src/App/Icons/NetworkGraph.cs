/*
 * Holds the graph that the slope service's scan fills and that planning, applying and validation
 * then read. Node indices are the keys shared by Anchored and AnchorOwners.
 */
namespace App.Icons;

using System.Collections.Generic;
using Autodesk.Revit.DB;

/// <summary>Node and segment graph of the selected pipes, with the fittings, boundary pairs
/// and anchored nodes found while scanning.</summary>
internal sealed class NetworkGraph
{
    public List<NetworkNode> Nodes { get; } = [];
    public List<NetworkSegment> Segments { get; } = [];
    /// <summary>
    /// Each pipe fitting found at a scanned pipe end is stored once, and Apply deletes all of them
    /// before moving pipes.
    /// </summary>
    public HashSet<ElementId> Fittings { get; } = [];

    /// <summary>Pairs of a fitting and an element outside the selection that it is connected to.</summary>
    public HashSet<(ElementId, ElementId)> Boundary { get; } = [];

    /// <summary>Indices of nodes connected to equipment or pipes outside the selection.</summary>
    public HashSet<int> Anchored { get; } = [];

    /// <summary>Human-readable owner label per anchored node, for warnings text.</summary>
    public Dictionary<int, string> AnchorOwners { get; } = [];
}
