/*
 * Gathers a wall panel's full rebar result: loop geometry, bars, horizontal elevations, boundary
 * elements, extents, lap and code checks. It derives its totals by filtering or summing those
 * lists.
 */
using System.Collections.Generic;
using System.Linq;
using Revit = Autodesk.Revit.DB;

namespace MelteLor;

/// <summary>Final rebar host and tie geometry, expressed as Revit-space offsets.</summary>
public sealed class PlacaLayout
{
    public required IReadOnlyList<Revit.XYZ> OffsetLoopHorizontal { get; init; }
    public required IReadOnlyList<Revit.XYZ> OffsetLoopVertical { get; init; }
    public required IReadOnlyList<VerticalBarPlacement> VerticalBars { get; init; }
    public required IReadOnlyList<double> HorizontalElevations { get; init; }
    public required IReadOnlyList<BoundaryElementLayout> BoundaryElements { get; init; }
    public required double BarBottom { get; init; }
    public required double BarTop { get; init; }
    public required double BodyBottom { get; init; }
    public required double BodyTop { get; init; }
    public required double DistributedLap { get; init; }
    public required PlacaStackPosition Position { get; init; }
    /// <summary>
    /// A lap exists when the distributed lap or any boundary element's lap exceeds 1e-9, so zero
    /// and rounding-level lengths count as none.
    /// </summary>
    public bool HasLap => DistributedLap > 1e-9
        || BoundaryElements.Any(c => c.LapLength > 1e-9);
    public required IReadOnlyList<CodeCheck> Checks { get; init; }

    /// <summary>
    /// Counts only bars that are not flagged InBoundaryElement.
    /// </summary>
    public int DistributedVerticalCount => VerticalBars.Count(c => !c.InBoundaryElement);
    public int BoundaryBarCount => BoundaryElements.Sum(c => c.BarPositions.Count);
    /// <summary>
    /// Sums each element's TieCount, so cross-ties are not included.
    /// </summary>
    public int TotalTieCount => BoundaryElements.Sum(c => c.TieCount);
}
