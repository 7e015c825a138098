/*
 * Turns a beam chain and a reinforcement definition into bar and stirrup placements, then grades
 * the result against the selected design code. Each placement is given as stations along the chain
 * plus offsets across and up the section. Solve sets the order: span extras, main runs, node bars
 * and skin bars all go into one shared list, stirrups are sized afterwards from that list, and the
 * checks read both. Long main and skin runs pass through Empalmar, which cuts them into pieces
 * within the maximum bar length and keeps laps out of the 2·h zones beside interior supports.
 * Every bar across the section gets a number from the static group counter, and all its pieces
 * share it; the clash, spacing, ratio and lap checks use that number to tell laps from distinct
 * bars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;
using Messages = Resources.Messages;

namespace MelteLor;

/// <summary>
/// Turns a <see cref="BeamRebarDefinition"/> into bar placements along a
/// <see cref="BeamChain"/> and runs the code-compliance checks.
/// </summary>
public static class BeamRebarSolver
{
    /// <summary>Small length used to decide whether two stations coincide (feet).</summary>
    private const double Tolerance = 1e-9;

    /// <summary>Group counter used to tie the pieces of one bar together.</summary>
    private static int _grupo;

    /// <summary>Solves one chain: builds every bar run, the stirrups and the checks.</summary>
    public static BeamLayout Solve(BeamChain chain, BeamRebarDefinition definition)
    {
        // When the options set a cover override, it replaces the chain's own cover for every bar,
        // stirrup and check below.
        double cover = definition.Options.CoverOverride ?? chain.Cover;

        var bars = new List<BeamBarPlacement>();
        var stirrups = new List<BeamStirrupSet>();

        // Each span's extra bars are placed before the chain-wide runs, and every call appends to
        // the same list.
        foreach (var span in chain.Spans)
            AddSpanRuns(bars, span, definition, cover);

        AddMainRuns(bars, chain, definition, cover);
        AddNodeRuns(bars, chain, definition, cover);
        AddSkinRuns(bars, chain, definition, cover);

        // Stirrups come after all longitudinal bars because code-derived confinement reads, from
        // this list, the smallest bar diameter near each span end. Without a stirrup bar type no
        // stirrup set is produced, and the bar helpers then count the stirrup diameter as zero.
        if (definition.Stirrups.Enabled && definition.Stirrups.BarType != null)
            foreach (var span in chain.Spans)
                stirrups.Add(ComputeStirrups(span, definition, cover, bars));

        // Checks run last so they see the complete bar and stirrup lists; an empty stirrup list
        // simply skips the stirrup checks.
        var checks = Check(chain, definition, bars, stirrups, cover);

        return new BeamLayout { Bars = bars, Stirrups = stirrups, Checks = checks };
    }

    // -------------------------------------------------------------------------
    // Distribution helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Offsets, across the beam, for <paramref name="count"/> bars spread
    /// symmetrically over a band of ±<paramref name="halfInner"/>.
    /// </summary>
    public static IReadOnlyList<double> DistributeAcross(int count, double halfInner)
    {
        var offsets = new List<double>();
        // A zero or negative count gives an empty list, so callers place no bars.
        if (count <= 0) return offsets;
        // A single bar sits on the centreline, which also avoids dividing by count − 1 = 0.
        if (count == 1)
        {
            offsets.Add(0);
            return offsets;
        }

        // Bars are evenly spaced from −halfInner to +halfInner, both ends included; for count 3
        // and halfInner 0.1 this yields −0.1, 0 and 0.1.
        for (int i = 0; i < count; i++)
            offsets.Add(-halfInner + (2.0 * halfInner * i / (count - 1)));

        return offsets;
    }

    /// <summary>Length added by a bar end for its hook, and the hook's angle.</summary>
    private static (double length, double angle) HookProperties(RebarHookType? hook, double diameter)
    {
        // With no hook or a zero diameter, the bar end adds no length and has no angle.
        if (hook == null || diameter <= Tolerance)
            return (0, 0);
        // The added straight length is the hook type's multiplier times the bar diameter; for
        // example, a multiplier of 12 on a 1.6 cm bar adds 19.2 cm.
        return (hook.StraightLineMultiplier * diameter, hook.HookAngle);
    }

    /// <summary>Half the width available across the beam to the centres of bars of the given diameter.</summary>
    private static double HalfInnerWidth(BeamSpan span, BeamRebarDefinition definition,
        double cover, double barDia)
    {
        // The stirrup takes room only when stirrups are enabled and have a bar type; otherwise its
        // diameter counts as zero.
        double stirrupDia = definition.Stirrups.Enabled ? definition.Stirrups.BarType?.BarModelDiameter ?? 0 : 0;
        // Half the width less cover, stirrup and half the bar gives the outermost bar centre. For
        // example, a 30 cm width, 4 cm cover, 0.95 cm stirrup and 1.59 cm bar give 15 − 4 − 0.95 −
        // 0.795 = 9.255 cm. Negative results are clamped to zero, so a section too narrow puts all
        // its bars on the centreline.
        return Math.Max(0, span.Width / 2 - cover - stirrupDia - barDia / 2);
    }

    /// <summary>Elevation of the bar centres of one layer, counted inward from the top or bottom face.</summary>
    private static double LayerUp(BeamSpan span, BeamRebarDefinition definition,
        double cover, double barDia, int layer, bool fromTop)
    {
        double stirrupDia = definition.Stirrups.Enabled ? definition.Stirrups.BarType?.BarModelDiameter ?? 0 : 0;
        // This is the distance from the section centre to the first layer's bar centres, measured
        // inside cover and stirrup.
        double halfHeight = span.Height / 2 - cover - stirrupDia - barDia / 2;
        // Layers of one diameter step inward by that diameter plus the minimum gap, which leaves
        // the gap as clear space between layers.
        double spacing = barDia + definition.Options.MinLayerGap;
        // Layer 1 and anything lower land on the first layer; layer 2 with a 1.59 cm bar and a 2.5
        // cm gap sits 4.09 cm further in.
        double distance = halfHeight - Math.Max(0, layer - 1) * spacing;
        // CentreUp is the elevation of the section centre; top layers go above it and bottom
        // layers below it.
        return span.CentreUp + (fromTop ? distance : -distance);
    }

    /// <summary>
    /// Splits a chain into stretches of consecutive spans that share the same
    /// face level and width; each stretch gets one continuous run.
    /// </summary>
    private static List<(BeamSpan First, double From, double To)> RunGroups(
        BeamChain chain, bool fromTop, double runStart, double runEnd, double cover)
    {
        var groups = new List<(BeamSpan First, double From, double To)>();
        // start is the index of the first span of the stretch being built; each pass of the outer
        // loop consumes one stretch.
        int start = 0;
        while (start < chain.Spans.Count)
        {
            int end = start;
            // A stretch grows while the next span matches the stretch's first span in width and in
            // the face level on the run's side. Both are rounded to whole millimetres, so tiny
            // numeric differences do not break a run.
            while (end + 1 < chain.Spans.Count
                   && FaceMm(chain.Spans[end + 1]) == FaceMm(chain.Spans[start])
                   && WidthMm(chain.Spans[end + 1]) == WidthMm(chain.Spans[start]))
                end++;

            // The first stretch starts at the chain's own run start; later stretches start at
            // their left support's AnchorFaceBefore, inset by cover.
            double from = start == 0 ? runStart : chain.Spans[start].LeftSupport.AnchorFaceBefore + cover;
            // Likewise, the last stretch ends at runEnd, and other stretches end at their right
            // support's AnchorFaceAfter less cover. Where two stretches meet, their end stations
            // therefore come from the same support's two anchor faces.
            double to = end == chain.Spans.Count - 1 ? runEnd : chain.Spans[end].RightSupport.AnchorFaceAfter - cover;
            // Only the first span of the stretch is kept, and its section sizes the bars for the
            // whole stretch.
            groups.Add((chain.Spans[start], from, to));
            start = end + 1;
        }

        return groups;

        // Face elevation in whole millimetres at 304.8 mm per foot: the top face when the run is
        // on top, otherwise the bottom face.
        double FaceMm(BeamSpan span)
            => Math.Round((span.CentreUp + (fromTop ? 1 : -1) * span.Height / 2) * 304.8);

        // Width is compared the same way, in whole millimetres.
        static double WidthMm(BeamSpan span) => Math.Round(span.Width * 304.8);
    }

    /// <summary>Nominal diameter of a role's main bar, from the definition's main reinforcement alone.</summary>
    private static double MainBarDiameter(BeamRebarDefinition definition, BeamBarRole role)
        => role switch
        {
            BeamBarRole.Top => definition.Top.Diameter,
            BeamBarRole.Bottom => definition.Bottom.Diameter,
            BeamBarRole.Skin => definition.Skin.Diameter,
            _ => Units.CmToFeet(1.6),
        };

    /// <summary>
    /// Distances from the section's centre to each layer of a run, stepping
    /// inward from the face the run sits on.
    /// </summary>
    private static List<double> LayerOffsets(BeamSpan span, BeamRebarDefinition definition,
        double cover, BeamBarRun run)
    {
        var offsets = new List<double>();
        // A disabled run, or one with no bar type or no bars, has no layers; callers treat the
        // empty list as a bare face.
        if (!run.Enabled || run.BarType == null || run.Count <= 0) return offsets;

        double stirrupDia = definition.Stirrups.Enabled ? definition.Stirrups.BarType?.BarModelDiameter ?? 0 : 0;
        // This is the inner face of the stirrup, measured from the section centre.
        double face = span.Height / 2 - cover - stirrupDia;

        var diameters = new List<double>();
        // With lines, each extra line that has a bar type and a positive count adds a layer of its
        // own diameter after the main line. Otherwise the run's Layers count gives that many
        // layers of one diameter, at least one.
        if (run.UsesLines)
        {
            diameters.Add(run.Diameter);
            diameters.AddRange(run.ExtraLines.Where(l => l.BarType != null && l.Count > 0)
                .Select(l => l.Diameter));
        }
        else
        {
            for (int i = 0; i < Math.Max(1, run.Layers); i++)
                diameters.Add(run.Diameter);
        }

        // The first layer touches the inner stirrup face, and each next offset steps in by both
        // half diameters plus the gap. For example, a 25.05 cm face with two layers of 1.59 cm
        // bars and a 2.5 cm gap gives 24.255 cm, then 24.255 − 4.09 = 20.165 cm.
        double offset = face - diameters[0] / 2;
        offsets.Add(offset);
        for (int i = 1; i < diameters.Count; i++)
        {
            offset -= diameters[i - 1] / 2 + definition.Options.MinLayerGap + diameters[i] / 2;
            offsets.Add(offset);
        }

        return offsets;
    }

    /// <summary>
    /// Elevation for bars of <paramref name="barDia"/> set just inside the
    /// innermost layer of a run, or against the face when the run has none.
    /// </summary>
    private static double RunMaxUp(BeamSpan span, BeamRebarDefinition definition,
        double cover, BeamBarRun run, double barDia, bool fromTop)
    {
        var offsets = LayerOffsets(span, definition, cover, run);
        double distance;

        // With no main layers on that face, the bar sits against the stirrup like a first layer.
        if (offsets.Count == 0)
        {
            double stirrupDia = definition.Stirrups.Enabled ? definition.Stirrups.BarType?.BarModelDiameter ?? 0 : 0;
            distance = span.Height / 2 - cover - stirrupDia - barDia / 2;
        }
        else
        {
            // The innermost layer's diameter is the main diameter, or, when lines are used, the
            // last valid extra line's diameter, matching the order LayerOffsets builds.
            double dia = run.Diameter;
            if (run.UsesLines)
            {
                double last = run.ExtraLines.Where(l => l.BarType != null && l.Count > 0).Select(l => l.Diameter)
                    .LastOrDefault();
                if (last > 0) dia = last;
            }
            // The bar sits one clear gap inside the innermost layer: that layer's centre offset
            // less its half diameter, the minimum gap and this bar's half diameter.
            distance = offsets[^1] - dia / 2 - definition.Options.MinLayerGap - barDia / 2;
        }

        // The distance from the centre is turned into an elevation on the requested side.
        return span.CentreUp + (fromTop ? distance : -distance);
    }

    /// <summary>
    /// Lap length of a bar: the definition's own length, unless the lap is
    /// taken from the local code, which gives the class-B tension lap.
    /// </summary>
    public static double LapLength(BeamRebarDefinition definition, RebarBarType? barType, bool topBar)
    {
        var lap = definition.Lap;
        // A disabled lap gives zero, which Empalmar reads as a bar that is never split.
        if (!lap.Enabled) return 0;
        // The definition's own length is used when an explicit length is set, no bar type is
        // known, code laps are off, or the code is ACI 318. The class-B lap applies only under the
        // local code.
        if (lap.ExplicitLength.HasValue || barType == null || !definition.Options.LapFromCode
            || definition.Options.Code == DesignCode.Aci318)
            return lap.LengthFor(barType);
        // A missing or non-positive concrete strength falls back to 210.
        double fc = definition.Options.ConcreteStrengthKgCm2 > 0 ? definition.Options.ConcreteStrengthKgCm2 : 210;
        double classB = LapDefinition.ClassBTensionLap(barType.BarNominalDiameter, topBar, fc, 4200);
        // If the class-B formula yields no usable length, the definition's length is used instead.
        return classB > Tolerance ? classB : lap.LengthFor(barType);
    }

    /// <summary>True when a top bar has more than 30 cm of concrete cast below it.</summary>
    private static bool IsTopCast(BeamChain chain, bool fromTop, double? up, double start, double end)
    {
        // Only top bars can be top-cast.
        if (!fromTop) return false;
        // Without an elevation, or without spans, the bar is counted as top-cast.
        if (up is null || chain.Spans.Count == 0) return true;
        // The spans that overlap the bar's station range decide; if none overlap, every span of
        // the chain is used.
        var fuerte = chain.Spans.Where(s => s.End > start && s.Start < end).ToList();
        if (fuerte.Count == 0) fuerte = chain.Spans.ToList();
        // The bar is top-cast if, in any of those spans, it stands more than 30 cm above the
        // span's bottom face.
        return fuerte.Any(s => up.Value - (s.CentreUp - s.Height / 2) > Units.CmToFeet(30));
    }

    /// <summary>
    /// Splits a bar from <paramref name="start"/> to <paramref name="end"/> into
    /// pieces no longer than the maximum bar length, lapped away from the
    /// <c>2·h</c> zones at interior supports. <paramref name="fueraDeZona"/>
    /// counts the joints that found no preferred station.
    /// </summary>
    public static List<(double start, double end)> Empalmar(BeamChain chain,
        BeamRebarDefinition definition, double start, double end, bool fromTop, RebarBarType? barType,
        out int fueraDeZona, double gancho = 0, double? up = null, bool traccion = true)
    {
        // fueraDeZona is reset so that callers see only this call's count.
        fueraDeZona = 0;
        var runs = new List<(double start, double end)>();
        double limit = definition.Options.MaxBarLength;

        // Tension bars use LapLength, with the top-cast test at the given elevation. Otherwise, as
        // for the skin runs, the definition's plain lap length is used.
        double lap = traccion
            ? LapLength(definition, barType, IsTopCast(chain, fromTop, up, start, end))
            : definition.Lap.LengthFor(barType);

        // The bar is returned whole when there is no length limit, when it already fits with hook
        // growth at its ends, when there is no lap, or when the lap is at least 80 % of the limit.
        if (limit <= Tolerance || (end - start) + EdgeGrowth(start, end) <= limit + Tolerance || lap <= Tolerance
            || lap >= limit * 0.8)
        {
            runs.Add((start, end));
            return runs;
        }

        // Each interior support forbids laps within twice the deepest adjacent span's height of
        // either face. For example, faces at 9.85 m and 10.15 m with a 0.5 m depth forbid 8.85 m
        // to 11.15 m.
        var prohibited = new List<(double from, double to)>();
        foreach (var support in chain.Supports.Where(s => !s.IsEnd))
        {
            double height = chain.Spans
                .Where(s => s.LeftSupport.Index == support.Index || s.RightSupport.Index == support.Index)
                .Select(s => s.Height).DefaultIfEmpty(0).Max();
            prohibited.Add((support.FaceBefore - 2 * height, support.FaceAfter + 2 * height));
        }

        // Candidate lap centres are the span midpoints for top bars. For bottom bars they are
        // points half a lap outside each forbidden zone, so the lap just touches the zone's edge;
        // these are kept only where the whole lap lies inside the bar.
        var level = fromTop
            ? chain.Spans.Select(s => s.MidStation).ToList()
            : prohibited.SelectMany(z => new[] { z.from - lap / 2, z.to + lap / 2 })
                .Where(s => s - lap / 2 > start + Tolerance && s + lap / 2 < end - Tolerance).ToList();
        // Candidates whose lap would reach into a forbidden zone are dropped, and the rest are
        // sorted so that the loop below keeps the farthest one that fits.
        level = level.Where(IsClearOfProhibited).ToList();
        level.Sort();

        // s0 is the start of the piece being cut; guard caps the loop at 100 joints so that it
        // always ends.
        double s0 = start;
        int guard = 0;
        while ((end - s0) + EdgeGrowth(s0, end) > limit + Tolerance && guard++ < 100)
        {
            // cota is the farthest station this piece may reach; the first piece loses the hook
            // growth at the bar's start so that hook plus straight length stays within the limit.
            double cota = s0 + limit - (s0 <= start + Tolerance ? gancho : 0);
            double? optimal = null;
            // This keeps the last candidate whose lap starts more than one lap beyond s0 and ends
            // by cota, which gives the longest piece that still ends at a preferred station.
            foreach (var s in level)
                if (s - lap / 2 > s0 + lap && s + lap / 2 <= cota + Tolerance)
                    optimal = s;

            double printer;
            if (optimal.HasValue)
                printer = optimal.Value;
            else
            {
                // No preferred station fits, so the joint counts as out of zone, and the piece is
                // cut to end at cota where possible.
                fueraDeZona++;
                double mark = cota - lap / 2;
                // The candidates are the mark and the points half a lap before each forbidden
                // zone. The largest one not past the mark that leaves more than a lap after s0 and
                // is clear of every zone is taken; if none qualifies, the mark is used as it is.
                printer = new[] { mark }.Concat(prohibited.Select(z => z.from - lap / 2))
                    .Where(s => s <= mark + Tolerance && s - lap / 2 > s0 + lap && IsClearOfProhibited(s))
                    .Select(s => (double?)s).Max() ?? mark;
            }

            // The piece ends half a lap past the lap centre and the next piece starts half a lap
            // before it, so consecutive pieces overlap by exactly one lap.
            runs.Add((s0, printer + lap / 2));
            s0 = printer - lap / 2;
        }

        // The remainder becomes the final piece. For example, a 20 m top bar with a 12 m limit, a
        // 0.6 m lap, no hook, span midpoints at 5 m and 15 m, and a zone from 8.85 m to 11.15 m
        // gives pieces 0–5.3, 4.7–15.3 and 14.7–20.
        runs.Add((s0, end));
        return runs;

        // Hook growth counts only at an end that coincides with the bar's own start or end; inner
        // piece ends have no hook.
        double EdgeGrowth(double from, double to)
            => (from <= start + Tolerance ? gancho : 0) + (to >= end - Tolerance ? gancho : 0);

        // A station is clear when its whole lap lies entirely before or entirely after each
        // forbidden zone.
        bool IsClearOfProhibited(double station)
            => prohibited.All(z => station + lap / 2 <= z.from + Tolerance || station - lap / 2 >= z.to - Tolerance);
    }

    // -------------------------------------------------------------------------
    // Bar generation
    // -------------------------------------------------------------------------

    /// <summary>
    /// Emits the top and bottom main runs of a chain: one continuous run per
    /// stretch of alike spans, per layer or per line, split and lapped.
    /// </summary>
    private static void AddMainRuns(List<BeamBarPlacement> bars, BeamChain chain,
        BeamRebarDefinition definition, double cover)
    {
        // An empty chain has no stations to run between.
        if (chain.Spans.Count == 0) return;

        // At an end support the run starts at the span's start, inset by cover; at an interior
        // support it starts from that support's AnchorFaceBefore, inset by cover. The far end of
        // the chain mirrors this.
        double runStart = chain.Spans[0].LeftSupport.IsEnd
            ? chain.Spans[0].Start + cover
            : chain.Spans[0].LeftSupport.AnchorFaceBefore + cover;
        var last = chain.Spans[^1];
        double runEnd = last.RightSupport.IsEnd ? last.End - cover : last.RightSupport.AnchorFaceAfter - cover;

        foreach ((var run, var role, bool isTop) in new[]
        {
            (definition.Top, BeamBarRole.Top, true),
            (definition.Bottom, BeamBarRole.Bottom, false),
        })
        {
            // A run is skipped when it is disabled, untyped or has no bars, just as LayerOffsets
            // treats it.
            if (!run.Enabled || run.BarType == null || run.Count <= 0) continue;

            // There is one run per stretch of alike spans, and each stretch's first span sizes its
            // bars.
            foreach ((var span, double sStart, double sEnd) in RunGroups(chain, isTop, runStart, runEnd, cover))
            {
                double diameter = run.Diameter;
                double halfInner = HalfInnerWidth(span, definition, cover, diameter);
                (double hookLength, double hookAngle) = HookProperties(run.EndHookType, diameter);

                // In line mode, each line has its own bar type, count and diameter, laid from the
                // face inward.
                if (run.UsesLines)
                {
                    double stirrupDia = definition.Stirrups.Enabled ? definition.Stirrups.BarType?.BarModelDiameter ?? 0 : 0;
                    double face = span.Height / 2 - cover - stirrupDia;
                    var lines = new List<(RebarBarType BarType, int Count, double Diameter)>
                    {
                        (run.BarType, run.Count, diameter),
                    };
                    lines.AddRange(run.ExtraLines.Where(l => l.BarType != null && l.Count > 0)
                        .Select(l => (l.BarType!, l.Count, l.Diameter)));

                    // The stepping is the same as in LayerOffsets: the first line sits against the
                    // stirrup face, and each next line steps in by both half diameters plus the
                    // gap.
                    double distance = face - lines[0].Diameter / 2;
                    for (int line = 0; line < lines.Count; line++)
                    {
                        if (line > 0)
                            distance -= lines[line - 1].Diameter / 2 + definition.Options.MinLayerGap + lines[line].Diameter / 2;
                        double up = span.CentreUp + (isTop ? distance : -distance);
                        // Width and hook are worked out per line, because lines may differ in
                        // diameter.
                        double lineHalfInner = HalfInnerWidth(span, definition, cover, lines[line].Diameter);
                        (double lineHook, double lineAngle) = HookProperties(run.EndHookType, lines[line].Diameter);
                        // The end growth passed to Empalmar is the hook length plus two diameters,
                        // and only when a hook exists; for example, a 19.2 cm hook on a 1.6 cm bar
                        // adds 22.4 cm at each free end.
                        var pieces = Empalmar(chain, definition, sStart, sEnd, isTop, lines[line].BarType, out _,
                            lineHook > Tolerance ? lineHook + 2 * lines[line].Diameter : 0, up, true);

                        // The same cut pieces are reused at every position across the beam, so all
                        // bars of a line lap at the same stations.
                        foreach (double across in DistributeAcross(lines[line].Count, lineHalfInner))
                        {
                            // The static counter only increases, so group numbers stay distinct
                            // across calls and none is zero; all pieces of this bar share the
                            // number.
                            int group = _grupo += 1;
                            foreach ((double start, double end) in pieces)
                                bars.Add(new BeamBarPlacement
                                {
                                    Role = role,
                                    StartStation = start,
                                    EndStation = end,
                                    Across = across,
                                    Up = up,
                                    SpanIndex = -1,
                                    Label = (isTop ? Messages.gK() : Messages.gk()) + Messages.gY()
                                        + (line > 0 ? Messages.gy() + (line + 1) : string.Empty),
                                    HookLength = lineHook,
                                    HookAngle = lineAngle,
                                    BarType = line > 0 ? lines[line].BarType : null,
                                    HookAtStart = Math.Abs(start - sStart) < Tolerance,
                                    HookAtEnd = Math.Abs(end - sEnd) < Tolerance,
                                    Group = group,
                                });
                        }
                    }
                }
                else
                {
                    // Layer mode gives each layer an equal share of the bars, rounded up. For
                    // example, 5 bars in 2 layers place 3, then 2, and the loop stops once all
                    // bars are placed even if layers remain.
                    int perLayer = (int)Math.Ceiling((double)run.Count / Math.Max(1, run.Layers));
                    int placed = 0;
                    for (int layer = 1; layer <= Math.Max(1, run.Layers) && placed < run.Count; layer++)
                    {
                        int inLayer = Math.Min(perLayer, run.Count - placed);
                        // In layer mode all bars share the run's diameter, so LayerUp's uniform
                        // step applies and halfInner is the same for every layer.
                        double up = LayerUp(span, definition, cover, diameter, layer, isTop);
                        // Bars are cut per layer because the elevation feeds the top-cast test and
                        // so the lap length.
                        var pieces = Empalmar(chain, definition, sStart, sEnd, isTop, run.BarType, out _,
                            hookLength > Tolerance ? hookLength + 2 * diameter : 0, up, true);

                        foreach (double across in DistributeAcross(inLayer, halfInner))
                        {
                            int group = _grupo += 1;
                            foreach ((double start, double end) in pieces)
                                bars.Add(new BeamBarPlacement
                                {
                                    Role = role,
                                    StartStation = start,
                                    EndStation = end,
                                    Across = across,
                                    Up = up,
                                    SpanIndex = -1,
                                    Label = (isTop ? Messages.gK() : Messages.gk()) + Messages.gY()
                                        + (layer > 1 ? Messages.gZ() + layer : string.Empty),
                                    HookLength = hookLength,
                                    HookAngle = hookAngle,
                                    HookAtStart = Math.Abs(start - sStart) < Tolerance,
                                    HookAtEnd = Math.Abs(end - sEnd) < Tolerance,
                                    Group = group,
                                });
                        }

                        placed += inLayer;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Extra bars at each interior support, set just inside the main layers.
    /// Each end reaches the node's length past the support face; where no span
    /// continues on that side the bar anchors at the far face with a hook.
    /// </summary>
    private static void AddNodeRuns(List<BeamBarPlacement> bars, BeamChain chain,
        BeamRebarDefinition definition, double cover)
    {
        foreach (var support in chain.Supports)
        {
            // The support's node definition must exist, have bars enabled, have a bar type and
            // have a positive count.
            var nodo = definition.ForSupport(support.Index);
            if (nodo is not { Any: true, BarType: not null } || nodo.Count <= 0)
                continue;

            // These are the spans ending and starting at this support; either one is null at the
            // chain's ends.
            var left = chain.Spans.FirstOrDefault(s => s.RightSupport.Index == support.Index);
            var right = chain.Spans.FirstOrDefault(s => s.LeftSupport.Index == support.Index);
            double leftEnd = nodo.LeftLength;
            double rightEnd = nodo.RightLength;

            // When an interior support has no span on one side, the bar anchors on that side at
            // the support's anchor face inset by cover, and that end gets a hook.
            bool wrapsFromLeft = left == null && !support.IsEnd;
            bool wrapsToRight = right == null && !support.IsEnd;
            // Otherwise the bar reaches the node's left length before FaceBefore and its right
            // length after FaceAfter. For example, 1.2 m lengths with faces at 5.85 m and 6.15 m
            // give 4.65 m to 7.35 m.
            double start = wrapsFromLeft ? support.AnchorFaceBefore + cover : support.FaceBefore - leftEnd;
            double end = wrapsToRight ? support.AnchorFaceAfter - cover : support.FaceAfter + rightEnd;

            // A zero or negative length places nothing.
            if (end - start <= Tolerance)
                continue;

            // The right span sizes the section, or else the left span, or else the chain's first
            // span.
            var span = right ?? left ?? chain.Spans[0];
            double diameter = nodo.BarType.BarModelDiameter;
            double halfInner = HalfInnerWidth(span, definition, cover, diameter);

            // Top and bottom node bars are switched on separately, and RunMaxUp sets each just
            // inside the matching main run's layers.
            foreach ((bool enabled, BeamBarRole nodeRole, bool fromTop, var bar) in new[]
            {
                (nodo.TopEnabled, BeamBarRole.NodeTop, true, definition.Top),
                (nodo.BottomEnabled, BeamBarRole.NodeBottom, false, definition.Bottom),
            })
            {
                if (!enabled) continue;
                double up = RunMaxUp(span, definition, cover, bar, diameter, fromTop);
                // Each node bar is a single piece with its own group, never split by Empalmar. Its
                // hook uses the main run's end hook type with the node bar's diameter, and only
                // when one end anchors at a support.
                foreach (double across in DistributeAcross(nodo.Count, halfInner))
                    bars.Add(new BeamBarPlacement
                    {
                        Role = nodeRole,
                        StartStation = start,
                        EndStation = end,
                        Across = across,
                        Up = up,
                        SpanIndex = -1,
                        Label = string.Format(Messages.gz(), fromTop ? Messages.gc() : Messages.gD(), support.Index + 1),
                        BarType = nodo.BarType,
                        Group = _grupo += 1,
                        HookAtStart = wrapsFromLeft,
                        HookAtEnd = wrapsToRight,
                        HookLength = wrapsFromLeft || wrapsToRight ? HookProperties(bar.EndHookType, diameter).length : 0,
                        HookAngle = wrapsFromLeft || wrapsToRight ? HookProperties(bar.EndHookType, diameter).angle : 0,
                    });
            }
        }
    }

    /// <summary>
    /// Extra bars of one span at its start, middle and end, top and bottom,
    /// over the span's length from the face (or its clear span) in the span's layer.
    /// </summary>
    private static void AddSpanRuns(List<BeamBarPlacement> bars, BeamSpan span,
        BeamRebarDefinition definition, double cover)
    {
        // Extras are looked up by this span's index; a missing, empty, untyped or zero-count
        // definition adds nothing.
        var sextra = definition.ForSpan(span.Index);
        if (sextra is not { Any: true, BarType: not null } || sextra.Count <= 0)
            return;

        double diameter = sextra.BarType.BarModelDiameter;
        double halfInner = HalfInnerWidth(span, definition, cover, diameter);

        // Each extra is LengthFromFace long when that is set, or the span's clear span otherwise.
        double set = sextra.LengthFromFace > Tolerance ? sextra.LengthFromFace : span.ClearSpan;

        // There are six positions: start, middle and end, each at the top and at the bottom. For
        // example, a span from 0 m to 6 m with a 1.5 m length gives 0–1.5, 2.25–3.75 and 4.5–6 m.
        foreach ((bool enabled, bool fromTop, double thIis, double thAs, string label) in new[]
        {
            (sextra.TopStart, true, span.Start, span.Start + set, Messages.HA()),
            (sextra.TopMiddle, true, span.MidStation - set / 2, span.MidStation + set / 2, Messages.Ha()),
            (sextra.TopEnd, true, span.End - set, span.End, Messages.HB()),
            (sextra.BottomStart, false, span.Start, span.Start + set, Messages.HA()),
            (sextra.BottomMiddle, false, span.MidStation - set / 2, span.MidStation + set / 2, Messages.Ha()),
            (sextra.BottomEnd, false, span.End - set, span.End, Messages.HB()),
        })
        {
            if (!enabled) continue;
            // Each bar is clipped to the span's own stations, so a clear-span length at the start
            // or end reaches no further than the span.
            double start = Math.Max(span.Start, thIis);
            double end = Math.Min(span.End, thAs);
            if (end - start <= Tolerance)
                continue;

            // The layer number comes from the definition, at least 1, and the layer step uses the
            // extra bar's diameter, not the main run's.
            double up = LayerUp(span, definition, cover, diameter, Math.Max(1, sextra.Layer), fromTop);
            // Extras are single pieces labelled with the span and the position; each has its own
            // group and none carries a hook.
            foreach (double across in DistributeAcross(sextra.Count, halfInner))
                bars.Add(new BeamBarPlacement
                {
                    Role = BeamBarRole.SpanExtra,
                    StartStation = start,
                    EndStation = end,
                    Across = across,
                    Up = up,
                    SpanIndex = span.Index,
                    Label = string.Format(Messages.Hb(), fromTop ? Messages.gc() : Messages.gD(), span.Label, label),
                    BarType = sextra.BarType,
                    Group = _grupo += 1,
                });
        }
    }

    /// <summary>
    /// Skin bars along both side faces, spread evenly between the top and
    /// bottom layers over the whole chain.
    /// </summary>
    private static void AddSkinRuns(List<BeamBarPlacement> bars, BeamChain chain,
        BeamRebarDefinition definition, double cover)
    {
        if (!definition.Skin.Enabled || definition.Skin.BarType == null || definition.Skin.Count <= 0)
            return;
        if (chain.Spans.Count == 0) return;

        // The chain's Section gives the width and height here, instead of any single span.
        var section = chain.Section;
        double diameter = definition.Skin.Diameter;
        double halfW = HalfInnerWidth(section, definition, cover, diameter);
        // Skin levels are spread between the first top-layer and bottom-layer elevations for a bar
        // of the skin diameter.
        double top = LayerUp(section, definition, cover, diameter, 1, true);
        double bottom = LayerUp(section, definition, cover, diameter, 1, false);
        // Skin runs cover the whole chain, from the first span's start to the last span's end,
        // with no cover inset.
        double runStart = chain.Spans[0].Start;
        double runEnd = chain.Spans[^1].End;

        // The count is split into pairs, one bar per side face per level, so an odd count drops
        // its last bar; at least one level is made. For example, a count of 4 gives 2 levels, at
        // 1/3 and 2/3 of the way from bottom to top.
        int horizontal = Math.Max(1, definition.Skin.Count / 2);
        for (int level = 1; level <= horizontal; level++)
        {
            double t = (double)level / (horizontal + 1);
            double up = bottom + (top - bottom) * t;
            // Skin bars are cut as non-tension bars, using the definition's lap and no hook, so
            // the pieces do not depend on the level.
            var piece = Empalmar(chain, definition, runStart, runEnd, true, definition.Skin.BarType,
                out _, 0, null, false);
            // The same pieces are set on both side faces, and each side forms its own group.
            foreach (double across in new[] { -halfW, halfW })
            {
                int group = _grupo += 1;
                foreach ((double start, double end) in piece)
                    bars.Add(new BeamBarPlacement
                    {
                        Role = BeamBarRole.Skin,
                        StartStation = start,
                        EndStation = end,
                        Across = across,
                        Up = up,
                        SpanIndex = -1,
                        Label = Messages.gL(),
                        Group = group,
                    });
            }
        }
    }

    // -------------------------------------------------------------------------
    // Stirrups
    // -------------------------------------------------------------------------

    /// <summary>
    /// Resolves the stirrup series of one span.
    /// </summary>
    private static BeamStirrupSet ComputeStirrups(BeamSpan span, BeamRebarDefinition definition,
        double cover, IReadOnlyList<BeamBarPlacement> bars)
    {
        var runs = new List<StirrupRun>();
        // Here the stirrup diameter counts whenever a bar type exists; Solve calls this only when
        // stirrups are enabled and typed.
        double stirrupDia = definition.Stirrups.BarType?.BarModelDiameter ?? 0;

        // Stirrup legs sit on their own centreline, cover plus half the stirrup diameter in from
        // each face.
        double halfWidth = Math.Max(0, span.Width / 2 - cover - stirrupDia / 2);
        double bottomUp = span.CentreUp - (span.Height / 2 - cover - stirrupDia / 2);
        double topUp = span.CentreUp + (span.Height / 2 - cover - stirrupDia / 2);

        // Stirrups fill the whole span, from Start to End.
        double runStart = span.Start;
        double runEnd = span.End;

        // A zero-length span returns its frame with no runs.
        if (runEnd - runStart <= Tolerance)
            return new BeamStirrupSet
            {
                SpanIndex = span.Index,
                Runs = runs,
                HalfWidth = halfWidth,
                BottomUp = bottomUp,
                TopUp = topUp,
            };

        // A span's own formula text overrides the shared one, and it is used even when formulas
        // are switched off overall.
        var raw = definition.ForSpan(span.Index)?.StirrupFormula;
        bool overridden = !string.IsNullOrWhiteSpace(raw);
        var expression = overridden ? raw! : definition.Stirrups.FormulaText;

        // Uniform spacing is used when no span override exists and formulas are off, or when the
        // chosen text does not parse.
        if (!overridden && !definition.Stirrups.UseFormula
            || !TieSpacingFormula.TryParse(expression, out var formula, out _))
        {
            // Uniform spacing defaults to 20 cm when unset. The count includes a stirrup at the
            // start, so 6 m at 20 cm gives 31.
            double uniform = definition.Stirrups.UniformSpacing > Tolerance
                ? definition.Stirrups.UniformSpacing
                : Units.CmToFeet(20);
            runs.Add(new StirrupRun
            {
                StartElevation = runStart,
                Count = (int)Math.Floor((runEnd - runStart) / uniform) + 1,
                Spacing = uniform,
                Label = Messages.HC(),
            });
            return new BeamStirrupSet
            {
                SpanIndex = span.Index,
                Runs = runs,
                HalfWidth = halfWidth,
                BottomUp = bottomUp,
                TopUp = topUp,
            };
        }

        // Code-derived confinement replaces the parsed zones only for the shared formula; span
        // overrides are kept as written.
        if (!overridden && definition.Stirrups.ConfinementFromCode)
            formula = ConfinementFormula(span, definition, cover, bars, formula);

        // Left zones grow from the start toward the middle, right zones grow from the end back
        // toward the middle, and the remainder fills the gap between lower and upper.
        double middle = (runStart + runEnd) / 2;
        double lower = runStart;
        double upper = runEnd;
        double leftStop = 0;
        double rightStop = 0;

        // For example, a 6 m span with zones of 1 at 5 cm and 10 at 10 cm gets left runs at 5 cm
        // and at 15–105 cm, and right runs at 595 cm and at 495–585 cm. That leaves 105–495 cm for
        // the remainder.
        foreach (var zone in formula.Zones)
        {
            if (zone.Quantity <= 0 || zone.Spacing <= Tolerance)
                continue;

            // Each zone places as many stirrups as both its quantity and the room left before the
            // middle allow, and its run starts one spacing after lower.
            int drawing = Math.Min(zone.Quantity, (int)Math.Floor((middle - lower) / zone.Spacing + 1e-6));
            // When a zone no longer fits, its spacing is remembered as the left stop and the later
            // zones are skipped.
            if (drawing <= 0)
            {
                leftStop = zone.Spacing;
                break;
            }

            runs.Add(new StirrupRun
            {
                StartElevation = lower + zone.Spacing,
                Count = drawing,
                Spacing = zone.Spacing,
                Label = Messages.Hc(),
            });
            lower += drawing * zone.Spacing;

            // A zone cut short by the middle also ends the left side, with its spacing kept as the
            // stop.
            if (drawing < zone.Quantity)
            {
                leftStop = zone.Spacing;
                break;
            }
        }

        // The right side works back toward the middle, or toward lower if the left zones ended
        // past it.
        double boundary = Math.Max(middle, lower);

        foreach (var zone in formula.Zones)
        {
            if (zone.Quantity <= 0 || zone.Spacing <= Tolerance)
                continue;

            // The right side mirrors the left, counted from the end. One stirrup is dropped when
            // it would land within 0.5 cm of the left side's last stirrup.
            int drawing = Math.Min(zone.Quantity, (int)Math.Floor((upper - boundary) / zone.Spacing + 1e-6));
            if (drawing > 0 && upper - drawing * zone.Spacing <= lower + Units.CmToFeet(0.5))
                drawing--;

            if (drawing <= 0)
            {
                rightStop = zone.Spacing;
                break;
            }

            // The run starts at its lowest stirrup, newUpper, and steps up toward the old upper.
            double newUpper = upper - drawing * zone.Spacing;
            runs.Add(new StirrupRun
            {
                StartElevation = newUpper,
                Count = drawing,
                Spacing = zone.Spacing,
                Label = Messages.HD(),
            });
            upper = newUpper;

            if (drawing < zone.Quantity)
            {
                rightStop = zone.Spacing;
                break;
            }
        }

        // The remainder takes the spacing of the zone that stopped, or the smaller of the two if
        // both sides stopped. When every zone fit, it takes the formula's remainder spacing.
        double stop = leftStop > Tolerance && rightStop > Tolerance
            ? Math.Min(leftStop, rightStop)
            : Math.Max(leftStop, rightStop);
        double remainder = stop > Tolerance ? stop : formula.RemainderSpacing;

        if (remainder > Tolerance && upper - lower > Tolerance)
        {
            // The count covers stirrups strictly between lower and upper: the gap less 0.5 cm,
            // divided by the spacing, rounded up, minus one. For example, a 390 cm gap at 20 cm
            // gives ceil(389.5 / 20) − 1 = 19 stirrups, from lower + 20 to lower + 380.
            int count = (int)Math.Ceiling((upper - lower - Units.CmToFeet(0.5)) / remainder) - 1;
            if (count > 0)
                runs.Add(new StirrupRun
                {
                    StartElevation = lower + remainder,
                    Count = count,
                    Spacing = remainder,
                    Label = stop > Tolerance ? Messages.HE() : Messages.Hd(),
                });
        }

        // The stirrup hook uses the stirrup's model diameter.
        var hook = HookProperties(definition.Stirrups.HookType, stirrupDia);
        // Runs are returned in station order, whichever side produced them.
        return new BeamStirrupSet
        {
            SpanIndex = span.Index,
            Runs = runs.OrderBy(z => z.StartElevation).ToList(),
            HalfWidth = halfWidth,
            BottomUp = bottomUp,
            TopUp = topUp,
            HookLength = hook.length,
            HookAngle = hook.angle,
        };
    }

    /// <summary>Smallest nominal diameter of the enabled top and bottom main bars, or zero.</summary>
    private static double SmallestMainBarDiameter(BeamRebarDefinition definition)
        => new[] { definition.Top, definition.Bottom }
            .Where(r => r.Enabled && r.BarType != null)
            .Select(r => r.BarType!.BarNominalDiameter)
            .DefaultIfEmpty(0).Min();

    /// <summary>Bar type of a placement, falling back to the definition's type for its role.</summary>
    private static RebarBarType? BarTypeOf(BeamRebarDefinition definition, BeamBarPlacement bar)
        => bar.BarType ?? bar.Role switch
        {
            BeamBarRole.Top => definition.Top.BarType,
            BeamBarRole.Bottom => definition.Bottom.BarType,
            BeamBarRole.NodeTop or BeamBarRole.NodeBottom => definition.Nodes.FirstOrDefault(n => n.BarType != null)?.BarType,
            BeamBarRole.SpanExtra => definition.Spans.FirstOrDefault(s => s.BarType != null)?.BarType,
            _ => null,
        };

    /// <summary>
    /// Smallest longitudinal bar diameter within <c>2·h</c> of either end of a
    /// span, falling back to the smallest main bar.
    /// </summary>
    private static double SmallestEndZoneBarDiameter(BeamSpan span, BeamRebarDefinition definition,
        IReadOnlyList<BeamBarPlacement> bars)
    {
        // The end zones are the first and last 2·h of the span, and a bar counts if its stations
        // overlap either zone.
        double zone = 2 * span.Height;
        double smallest = bars
            .Where(b => b.Role != BeamBarRole.Skin
                        && (b.StartStation < span.Start + zone && b.EndStation > span.Start
                            || b.StartStation < span.End && b.EndStation > span.End - zone))
            .Select(b => BarTypeOf(definition, b)?.BarNominalDiameter ?? 0)
            .Where(d => d > Tolerance)
            .DefaultIfEmpty(0).Min();
        // Skin bars are excluded. If no typed bar lies in the zones, the smallest enabled main
        // bar's nominal diameter is used, which may be zero.
        return smallest > Tolerance ? smallest : SmallestMainBarDiameter(definition);
    }

    /// <summary>
    /// Maximum stirrup spacing in the confined end zones: <c>d/4</c>, and under
    /// the local code no more than <c>8·db</c>, <c>24·dstirrup</c> and 30 cm.
    /// <paramref name="outerLimit"/> is the local code's other limit: the larger
    /// of <c>d/4</c> and 15 cm, within <c>10·db</c>, <c>24·dstirrup</c> and 30 cm.
    /// </summary>
    private static double ConfinementZoneSpacing(BeamSpan span, BeamRebarDefinition definition,
        double cover, double barDia, out double quarterDepth, out double outerLimit)
    {
        double stirrupDia = definition.Stirrups.BarType?.BarNominalDiameter ?? 0;
        // The depth here is the height less cover and a fixed 3 cm; the ratio check uses the same
        // depth.
        double depth = span.Height - cover - Units.CmToFeet(3);
        // Any code other than ACI 318 is treated as the local code.
        bool nec = definition.Options.Code != DesignCode.Aci318;

        quarterDepth = depth / 4;
        double spacing = quarterDepth;
        // For example, a 60 cm height with 4 cm cover gives a 53 cm depth and d/4 = 13.25 cm. A
        // 1.59 cm bar gives 8·db = 12.72 cm and a 0.95 cm stirrup gives 24·ds = 22.8 cm, so 12.72
        // cm governs. Zero diameters skip their limits.
        if (nec)
        {
            if (barDia > Tolerance)
                spacing = Math.Min(spacing, 8 * barDia);
            if (stirrupDia > Tolerance)
                spacing = Math.Min(spacing, 24 * stirrupDia);
            spacing = Math.Min(spacing, Units.CmToFeet(30));
        }

        // The outer limit is worked out under every code, but it is only shown in the check text;
        // in the same example it is min(15, 15.9, 22.8, 30) = 15 cm.
        outerLimit = Math.Max(quarterDepth, Units.CmToFeet(15));
        if (barDia > Tolerance)
            outerLimit = Math.Min(outerLimit, 10 * barDia);
        if (stirrupDia > Tolerance)
            outerLimit = Math.Min(outerLimit, 24 * stirrupDia);
        outerLimit = Math.Min(outerLimit, Units.CmToFeet(30));

        return spacing;
    }

    /// <summary>Effective depth used for the proposal: height less cover, stirrup and half the smallest main bar.</summary>
    public static double ProposalDepth(double height, BeamRebarDefinition definition, double cover)
    {
        // A 0.95 cm stirrup and a 1.59 cm bar are assumed when none are defined.
        double stirrupDia = definition.Stirrups.BarType?.BarModelDiameter ?? Units.CmToFeet(0.95);
        double barDia = new[] { definition.Top, definition.Bottom }
            .Where(r => r.Enabled && r.BarType != null)
            .Select(r => r.Diameter)
            .DefaultIfEmpty(Units.CmToFeet(1.59)).Min();
        // For example, a 60 cm height and 4 cm cover with those defaults give 60 − 4 − 0.95 −
        // 0.795 = 54.255 cm.
        return height - cover - stirrupDia - barDia / 2;
    }

    /// <summary>Rounds a spacing down to a multiple of 2.5 cm, never below 5 cm.</summary>
    public static double RoundDownPractical(double spacing) =>
            Units.CmToFeet(Math.Max(5, Math.Floor(Units.FeetToCm(spacing) / 2.5 + Tolerance) * 2.5));

    /// <summary>
    /// Confinement from the code: the formula's single first stirrup when it
    /// has one, then the confined spacing over <c>2·h</c> at each end, with the
    /// remainder no wider than <c>d/2</c>.
    /// </summary>
    private static TieSpacingFormula.Parsed ConfinementFormula(BeamSpan span, BeamRebarDefinition definition,
        double cover, IReadOnlyList<BeamBarPlacement> bars, TieSpacingFormula.Parsed formula)
    {
        // The confined spacing is rounded down to 2.5 cm steps, so 12.72 cm becomes 12.5 cm.
        double endSpacing = RoundDownPractical(ConfinementZoneSpacing(span, definition, cover,
            SmallestEndZoneBarDiameter(span, definition, bars), out _, out _));
        // The remainder is half the proposal depth, rounded down, and capped by the formula's own
        // remainder when it has one; for example, 54.255 / 2 = 27.13 cm becomes 25 cm.
        double remainder = RoundDownPractical(ProposalDepth(span.Height, definition, cover) / 2);
        if (formula.RemainderSpacing > Tolerance)
            remainder = Math.Min(remainder, formula.RemainderSpacing);
        // The end spacing never exceeds the remainder, so the confined zones are never sparser
        // than the middle.
        endSpacing = Math.Min(endSpacing, remainder);

        var result = new TieSpacingFormula.Parsed { RemainderSpacing = remainder };
        double first = 0;
        // Only a formula whose first usable zone holds a single stirrup keeps that stirrup, at its
        // spacing; every other zone in the formula is replaced.
        var zone = formula.Zones.FirstOrDefault(z => z.Quantity > 0 && z.Spacing > Tolerance);
        if (zone != null && zone.Quantity == 1)
        {
            result.Zones.Add(new StirrupZoneDefinition { Quantity = 1, Spacing = zone.Spacing });
            first = zone.Spacing;
        }

        // Enough end stirrups are placed to cover 2·h after the first one, at least one. For
        // example, h = 60 cm, a first stirrup at 5 cm and 12.5 cm spacing give ceil(115 / 12.5) =
        // 10.
        int count = Math.Max(1, (int)Math.Ceiling((2 * span.Height - first) / endSpacing - Tolerance));
        result.Zones.Add(new StirrupZoneDefinition { Quantity = count, Spacing = endSpacing });
        return result;
    }

    // -------------------------------------------------------------------------
    // Checks
    // -------------------------------------------------------------------------

    /// <summary>
    /// Checks a resolved layout against the code: stirrup spacing in the
    /// confined and central zones, minimum bottom ratio, clashes, clear bar
    /// spacing, bar length, laps and skin reinforcement.
    /// </summary>
    private static IReadOnlyList<CodeCheck> Check(BeamChain chain, BeamRebarDefinition definition,
        IReadOnlyList<BeamBarPlacement> bars, IReadOnlyList<BeamStirrupSet> stirrups, double cover)
    {
        var checks = new List<CodeCheck>();
        // The nominal stirrup diameter feeds the 24·dstirrup figure shown in the message.
        double stirrupDia = definition.Stirrups.BarType?.BarNominalDiameter ?? 0;

        foreach (var span in chain.Spans)
        {
            // This is the same depth as in ConfinementZoneSpacing, and it is used for the gross
            // area below.
            double depth = span.Height - cover - Units.CmToFeet(3);
            double barDia = SmallestEndZoneBarDiameter(span, definition, bars);
            bool nec = definition.Options.Code != DesignCode.Aci318;
            double maxSpacing = ConfinementZoneSpacing(span, definition, cover, barDia,
                out double quarterDepth, out double outerLimit);
            var set = stirrups.FirstOrDefault(s => s.SpanIndex == span.Index);

            if (set != null && set.Runs.Count > 0)
            {
                // A single run is checked as it is. Otherwise every run except the plain remainder
                // run counts as confined, and the widest confined spacing is compared with the
                // limit. The plain remainder run carries the label ComputeStirrups gives it when
                // no zone stopped.
                IEnumerable<StirrupRun> confined = set.Runs.Count <= 1
                    ? set.Runs
                    : set.Runs.Where(r => r.Label != Messages.Hd());
                double worst = confined.Any() ? confined.Max(r => r.Spacing) : 0;
                checks.Add(new CodeCheck
                {
                    Title = string.Format(Messages.He(), span.Label),
                    Required = nec
                        ? string.Format(Messages.Hf(), Units.FeetToCm(maxSpacing), Units.FeetToCm(quarterDepth),
                            Units.FeetToCm(8 * barDia), Units.FeetToCm(24 * stirrupDia), Units.FeetToCm(outerLimit))
                        : string.Format(Messages.HF(), Units.FeetToCm(maxSpacing)),
                    Achieved = string.Format(Messages.HG(), Units.FeetToCm(worst), set.Describe()),
                    Passes = worst <= maxSpacing + Tolerance,
                });

                // Central runs are the plain remainder run and the uniform series, and their
                // widest spacing must not exceed half the proposal depth.
                var central = set.Runs.Where(r => r.Label == Messages.Hd() || r.Label == Messages.HC()).ToList();
                if (central.Count > 0)
                {
                    double allowed = ProposalDepth(span.Height, definition, cover) / 2;
                    double widest = central.Max(r => r.Spacing);
                    checks.Add(new CodeCheck
                    {
                        Title = string.Format(Messages.Hg(), span.Label),
                        Required = string.Format(Messages.HH(), Units.FeetToCm(allowed)),
                        Achieved = string.Format(Messages.HG(), Units.FeetToCm(widest), set.Describe()),
                        Passes = widest <= allowed + 1e-6,
                    });
                }
            }

            // ACI 318, or a missing concrete strength, uses 0.0033; otherwise the ratio is 0.7·√fc
            // / 4200, so fc 210 gives 0.7 × 14.49 / 4200 ≈ 0.00242.
            double fc = definition.Options.ConcreteStrengthKgCm2;
            bool aci = definition.Options.Code == DesignCode.Aci318 || fc <= 0;
            double minRatio = aci ? 0.0033 : 0.7 * Math.Sqrt(fc) / 4200;
            string required = aci ? Messages.HI() : string.Format(Messages.Hh(), minRatio, fc);
            // Area comes from bottom main bars crossing the span's midpoint, one piece per group
            // so that a lap there is not counted twice. Typed pieces use πd²/4 of the nominal
            // diameter.
            double area = bars
                .Where(b => b.Role == BeamBarRole.Bottom
                            && b.StartStation <= span.MidStation + Tolerance
                            && b.EndStation >= span.MidStation - Tolerance)
                .GroupBy(b => b.Group)
                .Select(g => g.First())
                .Sum(b => BarArea(b));
            // For example, a 30 cm width and 53 cm depth give 1590 cm², and three 1.59 cm bars
            // (5.96 cm²) give 0.00375, which passes 0.0033.
            double gross = span.Width * depth;
            double ratio = gross > Tolerance ? area / gross : 0;
            checks.Add(new CodeCheck
            {
                Title = string.Format(Messages.Hi(), span.Label),
                Required = required,
                Achieved = string.Format(Messages.HJ(), ratio),
                Passes = ratio >= minRatio - 1e-12,
            });
        }

        var clashes = new List<string>();
        var all = bars.ToList();
        // Every pair of bars is compared once. Pieces of one group overlap at their laps, so pairs
        // within a group are skipped, but group 0 is never exempt.
        for (int a = 0; a < all.Count; a++)
        {
            for (int b = a + 1; b < all.Count; b++)
            {
                var first = all[a];
                var second = all[b];
                if (first.Group == second.Group && first.Group != 0)
                    continue;

                // An untyped bar takes the main diameter of its role, or 1.6 cm for roles without
                // one.
                double firstDia = first.BarType?.BarModelDiameter ?? MainBarDiameter(definition, first.Role);
                double secondDia = second.BarType?.BarModelDiameter ?? MainBarDiameter(definition, second.Role);
                double distance = Math.Sqrt((first.Across - second.Across) * (first.Across - second.Across)
                                            + (first.Up - second.Up) * (first.Up - second.Up));
                double overlap = Math.Min(first.EndStation, second.EndStation)
                                 - Math.Max(first.StartStation, second.StartStation);
                // A clash means the centre distance is below the sum of the radii, less a 0.0001
                // ft tolerance, while the station ranges also overlap.
                if (distance < (firstDia + secondDia) / 2 - 0.0001 && overlap > Tolerance)
                {
                    // Each label pair is listed once, and only the first three appear in the
                    // result.
                    string key = first.Label + Messages.Hj() + second.Label;
                    if (!clashes.Contains(key))
                        clashes.Add(key);
                }
            }
        }

        checks.Add(new CodeCheck
        {
            Title = Messages.HK(),
            Required = Messages.Hk(),
            Achieved = clashes.Count == 0
                ? Messages.HM()
                : string.Join(Messages.HL(), clashes.Take(3)) + (clashes.Count > 3 ? Messages.Hl() : string.Empty),
            Passes = clashes.Count == 0,
        });

        // This tracks the pair with the smallest margin of clear gap over its requirement, not the
        // smallest raw gap.
        double minClear = double.MaxValue;
        double minRequired = 0;
        string worstAt = string.Empty;
        foreach (var span in chain.Spans)
        {
            // A row is the set of bars crossing a span's midpoint at the same elevation, rounded
            // to the millimetre; each row keeps one piece per group, sorted across the beam.
            foreach (var row in bars
                         .Where(b => b.StartStation <= span.MidStation + Tolerance && b.EndStation >= span.MidStation - Tolerance)
                         .GroupBy(b => Math.Round(b.Up * 304.8)))
            {
                var ordered = row.GroupBy(b => b.Group).Select(g => g.First()).OrderBy(b => b.Across).ToList();
                for (int i = 1; i < ordered.Count; i++)
                {
                    double previousDia = ordered[i - 1].BarType?.BarModelDiameter ?? MainBarDiameter(definition, ordered[i - 1].Role);
                    double currentDia = ordered[i].BarType?.BarModelDiameter ?? MainBarDiameter(definition, ordered[i].Role);
                    double clear = ordered[i].Across - ordered[i - 1].Across - (previousDia + currentDia) / 2;
                    // The required clear gap is the larger bar diameter, at least 2.5 cm. For
                    // example, 1.59 cm bars at 0 cm and 9.255 cm leave 7.665 cm against the 2.5 cm
                    // required.
                    double needed = Math.Max(Math.Max(previousDia, currentDia), Units.CmToFeet(2.5));
                    if (clear - needed < minClear - minRequired)
                    {
                        minClear = clear;
                        minRequired = needed;
                        worstAt = span.Label + Messages.Hm() + ordered[i].Label;
                    }
                }
            }
        }

        // No check is added when no row holds two bars.
        if (minClear < double.MaxValue)
            checks.Add(new CodeCheck
            {
                Title = Messages.HN(),
                Required = string.Format(Messages.Hn(), Units.FeetToCm(minRequired)),
                Achieved = string.Format(Messages.HO(), Units.FeetToCm(minClear), worstAt),
                Passes = minClear >= minRequired - 0.0001,
            });

        if (definition.Options.MaxBarLength > Tolerance)
        {
            // Each bar has its pieces less one as joints, summed over groups; single-piece bars
            // add none.
            int joints = bars.GroupBy(b => b.Group).Sum(g => Math.Max(0, g.Count() - 1));
            double longest = bars.Count == 0 ? 0 : bars.Max(b => b.Length);
            // The lap description follows LapLength's choice: disabled, explicit length, the
            // code's class-B lap, or the Diameters figure.
            string lapText = !definition.Lap.Enabled
                ? Messages.Hr()
                : definition.Lap.ExplicitLength.HasValue
                    ? string.Format(Messages.HR(), Units.FeetToCm(definition.Lap.ExplicitLength.Value))
                    : definition.Options.LapFromCode && definition.Options.Code != DesignCode.Aci318
                        ? Messages.Hq()
                        : definition.Lap.Diameters.ToString(Messages.Hp()) + Messages.HQ();
            // The longest piece may exceed the limit by 1 cm, and lengths are shown in metres.
            checks.Add(new CodeCheck
            {
                Title = Messages.Ho(),
                Required = string.Format(Messages.HP(), Units.FeetToCm(definition.Options.MaxBarLength) / 100, lapText),
                Achieved = string.Format(Messages.HS(), joints, Units.FeetToCm(longest) / 100),
                Passes = longest <= definition.Options.MaxBarLength + Units.CmToFeet(1),
            });
        }

        // Lap checks apply under the local code only.
        if (definition.Options.Code != DesignCode.Aci318)
            checks.AddRange(LapChecks(chain, definition, bars));

        // A chain whose tallest span is at least 90 cm requires skin bars; shallower chains always
        // pass.
        bool deep = (chain.Spans.Count > 0 ? chain.Spans.Max(s => s.Height) : 0) >= Units.CmToFeet(90);
        checks.Add(new CodeCheck
        {
            Title = Messages.Hs(),
            Required = deep ? Messages.Ht() : Messages.HT(),
            Achieved = definition.Skin.Enabled ? string.Format(Messages.HU(), definition.Skin.Count) : Messages.HM(),
            Passes = !deep || definition.Skin.Enabled,
        });

        return checks;

        // Untyped pieces, which are the line-0 and layered main bars, use the bottom run's bar
        // area.
        double BarArea(BeamBarPlacement bar) => bar.BarType == null
            ? definition.Bottom.BarArea
            : Math.PI * bar.BarType.BarNominalDiameter * bar.BarType.BarNominalDiameter / 4;
    }

    /// <summary>
    /// Local-code lap checks: the shortest lap of the main bars against the
    /// class-B tension lap, and laps falling inside the <c>2·h</c> zone at
    /// interior supports.
    /// </summary>
    private static IEnumerable<CodeCheck> LapChecks(BeamChain chain, BeamRebarDefinition definition,
        IReadOnlyList<BeamBarPlacement> bars)
    {
        // With no spans there is nothing to check.
        if (chain.Spans.Count == 0)
            yield break;

        var laps = new List<(BeamBarPlacement Bar, double Start, double End)>();
        // Laps are the overlaps between consecutive pieces of each main top or bottom bar, sorted
        // by start, and each lap is stored with its earlier piece.
        foreach (var group in bars
                     .Where(b => b.Group != 0 && (b.Role == BeamBarRole.Top || b.Role == BeamBarRole.Bottom))
                     .GroupBy(b => b.Group))
        {
            var pieces = group.OrderBy(b => b.StartStation).ToList();
            for (int i = 1; i < pieces.Count; i++)
            {
                double lapStart = pieces[i].StartStation;
                double lapEnd = pieces[i - 1].EndStation;
                // Pieces that only touch, or that leave a gap, produce no lap.
                if (lapEnd - lapStart > Tolerance)
                    laps.Add((pieces[i - 1], lapStart, lapEnd));
            }
        }

        // With no laps, neither check is produced.
        if (laps.Count == 0)
            yield break;

        double fc = definition.Options.ConcreteStrengthKgCm2 > 0 ? definition.Options.ConcreteStrengthKgCm2 : 210;
        double shortest = double.MaxValue;
        string required = string.Empty;
        string achieved = string.Empty;
        bool passes = true;

        foreach (var (bar, lapStart, lapEnd) in laps)
        {
            // An untyped piece takes the bar type of its role's main run.
            var barType = bar.BarType ?? (bar.Role == BeamBarRole.Top ? definition.Top.BarType : definition.Bottom.BarType);
            if (barType == null)
                continue;

            double db = barType.BarNominalDiameter;
            // The span used is the one containing the lap's midpoint.
            var span = SpanAt((lapStart + lapEnd) / 2);
            double below = bar.Up - (span.CentreUp - span.Height / 2);
            // Here a top bar counts as top-cast when it stands more than 30 cm above that span's
            // bottom face, the same rule as IsTopCast.
            bool topBar = bar.IsTop && below > Units.CmToFeet(30);
            double needed = LapDefinition.ClassBTensionLap(db, topBar, fc, 4200);
            double length = lapEnd - lapStart;
            if (needed <= Tolerance || db <= Tolerance)
                continue;

            // Any lap more than 0.1 cm short of its class-B length fails the check.
            if (length < needed - Units.CmToFeet(0.1))
                passes = false;

            // The reported lap is the one with the least spare length; since a failing lap has
            // less spare than any passing one, it is a failing lap whenever any lap fails.
            double margin = length - needed;
            if (margin < shortest)
            {
                shortest = margin;
                required = string.Format(Messages.awx(), Units.FeetToCm(needed), needed / db, bar.Label,
                    topBar ? Messages.awY() : string.Empty, fc);
                achieved = string.Format(Messages.awy(), Units.FeetToCm(length), length / db);
            }
        }

        if (shortest < double.MaxValue)
            yield return new CodeCheck
            {
                Title = Messages.awZ(),
                Required = required,
                Achieved = achieved,
                Passes = passes,
            };

        // Every lap that overlaps 2·h from either face of an interior support is listed once per
        // bar label and support.
        var inZone = new List<string>();
        foreach (var (bar, lapStart, lapEnd) in laps)
        {
            foreach (var support in chain.Supports.Where(s => !s.IsEnd))
            {
                double height = chain.Spans
                    .Where(s => s.LeftSupport.Index == support.Index || s.RightSupport.Index == support.Index)
                    .Select(s => s.Height).DefaultIfEmpty(0).Max();
                // The zone tested here matches the one Empalmar avoids when it chooses lap
                // stations.
                if (lapStart < support.FaceAfter + 2 * height - Tolerance
                    && lapEnd > support.FaceBefore - 2 * height + Tolerance)
                {
                    string key = string.Format(Messages.awz(), bar.Label, support.Index + 1);
                    if (!inZone.Contains(key))
                        inZone.Add(key);
                }
            }
        }

        // This check is always produced once laps exist, and it passes when no lap lies in a zone.
        yield return new CodeCheck
        {
            Title = Messages.aXA(),
            Required = Messages.aXa(),
            Achieved = inZone.Count == 0
                ? Messages.aXb()
                : string.Format(Messages.aXB(), inZone.Count, string.Join(Messages.HL(), inZone.Take(3)),
                    inZone.Count > 3 ? Messages.Hl() : string.Empty),
            Passes = inZone.Count == 0,
        };

        // A lap midpoint outside every span falls back to the span with the nearest midpoint.
        BeamSpan SpanAt(double station)
            => chain.Spans.FirstOrDefault(s => station >= s.Start - Tolerance && station <= s.End + Tolerance)
               ?? chain.Spans.OrderBy(s => Math.Abs(s.MidStation - station)).First();
    }
}
