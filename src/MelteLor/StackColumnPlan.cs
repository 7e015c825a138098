/*
 * Holds the reinforcement layout of one column in a stack and derives the absolute elevations
 * where its vertical bars start and end. The caller sets the two settable flags after construction
 * to choose between a lap and a cover stop at each end.
 */
using Autodesk.Revit.DB;

namespace MelteLor;

public sealed class StackColumnPlan
{
    public required ColumnGeometry Geometry { get; init; }

    public required IReadOnlyList<ColumnSegment> Segments { get; init; }

    public required IReadOnlyList<StirrupRun> Runs { get; init; }

    public required IReadOnlyList<BarPlacement> Placements { get; init; }

    public required double Cover { get; init; }

    public required double Lap { get; init; }

    public required bool IsStackBottom { get; init; }

    public required bool IsStackTop { get; init; }

    /// <summary>
    /// This flag matters only when Lap &gt; 0. With base 10 ft, lap 2 ft and cover 0.1 ft,
    /// BarBottom is 8 when anchored below and 10.1 otherwise. BarTop mirrors this at the top.
    /// </summary>
    public bool BarsContinueAbove { get; set; }

    public bool BarsAnchorBelow { get; set; }

    /// <summary>纵筋向下伸出的绝对底标高。</summary>
    public double BarBottom => Lap > 0 && BarsAnchorBelow
        ? Geometry.BaseElevation - Lap
        : Geometry.BaseElevation + Cover;

    /// <summary>纵筋向上伸出的绝对顶标高。</summary>
    public double BarTop => Lap > 0 && BarsContinueAbove
        ? Geometry.TopElevation + Lap
        : Geometry.TopElevation - Cover;
}
