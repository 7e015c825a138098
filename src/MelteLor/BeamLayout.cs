/*
 * Holds one beam's reinforcement as plain mutable objects: longitudinal bars with station ranges,
 * offsets, hooks and a rebar type, and per-span stirrup sets built from runs. BeamLayout joins
 * bars, stirrups and code checks, and recomputes its counts and length on every read. Each stirrup
 * set expands its runs into positions and caches them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>
    /// One longitudinal bar of a beam, as a station run along the beam axis.
    /// Across / Up are offsets from the beam's storage curve.
    /// </summary>
    public sealed class BeamBarPlacement
    {
        public required BeamBarRole Role { get; set; }
        public required double StartStation { get; set; }
        public required double EndStation { get; set; }
        public required double Across { get; set; }
        public required double Up { get; set; }
        public required int SpanIndex { get; set; }
        public required string Label { get; set; }

        /// <summary>
        /// Straight length between stations, without hooks. It is negative if EndStation is below
        /// StartStation. Example: stations 2 and 14 give 12.
        /// </summary>
        public double Length => EndStation - StartStation;

        /// <summary>True for top bars and top node bars.</summary>
        public bool IsTop => Role is BeamBarRole.Top or BeamBarRole.NodeTop;

        /// <summary>Leg length of the hook.</summary>
        public double HookLength { get; set; }

        /// <summary>Bend angle of the hook.</summary>
        public double HookAngle { get; set; }

        /// <summary>Rebar type the spec's diameter resolved to.</summary>
        public RebarBarType? BarType { get; set; }

        /// <summary>Whether the bar carries a hook at its start and at its end.</summary>
        public bool HookAtStart { get; set; } = true;
        /// <summary>
        /// Both hook flags default to true, so a bar created without setting them is hooked at both
        /// ends.
        /// </summary>
        public bool HookAtEnd { get; set; } = true;

        /// <summary>Group the bar belongs to.</summary>
        public int Group { get; set; }
    }

    /// <summary>
    /// The stirrup runs of one beam span.
    /// </summary>
    public sealed class BeamStirrupSet
    {
        public required int SpanIndex { get; set; }
        public required IReadOnlyList<StirrupRun> Runs { get; set; }
        public required double HalfWidth { get; set; }
        public required double BottomUp { get; set; }
        /// <summary>Offset of the closed top of the cage.</summary>
        public required double TopUp { get; set; }
        /// <summary>Stirrup hook leg length.</summary>
        public double HookLength { get; set; }
        /// <summary>Stirrup hook angle.</summary>
        public double HookAngle { get; set; }
        /// <summary>
        /// Filled on the first read of Stations and then kept, so replacing Runs afterwards leaves
        /// Stations and Count unchanged.
        /// </summary>
        private IReadOnlyList<double>? _stations;
        /// <summary>
        /// Each run gives Count stations, starting at StartElevation and stepping by Spacing. All
        /// runs are then merged and sorted, and overlaps keep their duplicates. Example: start 1.0,
        /// spacing 0.5, count 3 gives 1.0, 1.5, 2.0.
        /// </summary>
        public IReadOnlyList<double> Stations => _stations ??= Runs
            .SelectMany(r => Enumerable.Range(0, r.Count).Select(i => r.StartElevation + i * r.Spacing))
            .OrderBy(s => s).ToList();
        public int Count => Stations.Count;
        /// <summary>
        /// With no runs this is a dash. Otherwise runs are ordered by start, each shown as its
        /// count and its spacing through Units.FeetToCm with no decimals, joined by plus signs.
        /// </summary>
        public string Describe() => Runs.Count == 0
            ? "—"
            : string.Join(" + ", Runs.OrderBy(r => r.StartElevation).Select(r =>
                $"{r.Count}×Φ{Units.FeetToCm(r.Spacing):0}"));
    }

    /// <summary>The whole reinforcement state of one beam: bars, stirrups, and every check.</summary>
    public sealed class BeamLayout
    {
        public required IReadOnlyList<BeamBarPlacement> Bars { get; set; }
        public required IReadOnlyList<BeamStirrupSet> Stirrups { get; set; }
        public required IReadOnlyList<CodeCheck> Checks { get; set; }

        /// <summary>
        /// Counts only the Top role, so unlike IsTop it leaves out NodeTop bars, which NodeBars
        /// counts.
        /// </summary>
        public int TopBars => Bars.Count(d => d.Role == BeamBarRole.Top);
        public int BottomBars => Bars.Count(d => d.Role == BeamBarRole.Bottom);
        public int NodeBars => Bars.Count(d => d.Role is BeamBarRole.NodeTop or BeamBarRole.NodeBottom);
        public int ExtraBars => Bars.Count(d => d.Role == BeamBarRole.SpanExtra);
        public int SkinBars => Bars.Count(d => d.Role == BeamBarRole.Skin);
        public int StirrupPieces => Stirrups.Sum(d => d.Count);
        /// <summary>
        /// Hook legs are not added.
        /// </summary>
        public double SteelLength => Bars.Sum(d => d.Length);
    }
}
