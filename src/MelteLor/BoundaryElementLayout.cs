/*
 * Holds one boundary element's bars, tie loops, cross-ties and spacing runs. It derives tie
 * elevations, tie counts and a text schedule, all from TieRuns.
 */
using System.Collections.Generic;
using System.Linq;
using Revit = Autodesk.Revit.DB;

namespace MelteLor;

/// <summary>Final boundary-element host and tie geometry in Revit-space offsets.</summary>
public sealed class BoundaryElementLayout
{
    public required int NodeIndex { get; init; }
    public required PlacaNodeKind Kind { get; init; }
    public required IReadOnlyList<TieLoopLayout> TieLoops { get; init; }
    public required IReadOnlyList<Revit.XYZ> BarPositions { get; init; }
    public required double BarBottom { get; init; }
    public required double BarTop { get; init; }
    public required double LapLength { get; init; }
    public required double TieSpacing { get; init; }
    public required IReadOnlyList<StirrupRun> TieRuns { get; init; }

    /// <summary>
    /// Expands each run to StartElevation plus i times Spacing for i below Count, then sorts and
    /// caches the result on first read. For example, start 1, spacing 0.5 and count 3 give 1, 1.5
    /// and 2.
    /// </summary>
    public IReadOnlyList<double> TieElevations => _elevations ??= TieRuns
        .SelectMany(c => Enumerable.Range(0, c.Count).Select(i => c.StartElevation + i * c.Spacing))
        .OrderBy(z => z)
        .ToList();
    private IReadOnlyList<double>? _elevations;

    /// <summary>
    /// With no runs this returns the qt resource alone. Otherwise it lists the runs by start
    /// elevation and joins them with gX.
    /// </summary>
    public string DescribeSchedule() => TieRuns.Count == 0
        ? Resources.Messages.qt()
        : string.Join(Resources.Messages.gX(), TieRuns
            .OrderBy(c => c.StartElevation)
            .Select(c => string.Format(Resources.Messages.awX(), c.Count, Units.FeetToCm(c.Spacing))));

    public required IReadOnlyList<CrossTieLayout> CrossTies { get; init; }
    public required double SupportedBarSpacing { get; init; }
    /// <summary>
    /// Each elevation gets one of every loop, so 10 elevations and 2 loops give 20 ties.
    /// </summary>
    public int TieCount => TieElevations.Count * TieLoops.Count;
    public int CrossTieCount => TieElevations.Count * CrossTies.Count;
}
