/*
 * Turns a sketched reinforced-concrete section into Revit tie geometry and a list of problems.
 * BuildCurves takes a tie's compiled centreline from SectionSketchDetail, cleans it in
 * PrepareNodes and maps each node through the SectionFrame into bound lines. HooksFor then picks
 * hook sides from those curves. ValidateDetailed works on the sketch alone, checking bars, then
 * bar pairs, then each tie, and collects SketchProblem records that Validate and ValidateBlocking
 * reduce to text. Lengths are in feet, centimetre limits are converted through Units, and point
 * comparisons rest on the 2 mm Coincident distance.
 */
namespace MelteLor;

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

/// <summary>
/// Converts a confirmed <see cref="SectionSketch"/> plus one compiled <see cref="SketchTie"/> into
/// straight 2D <see cref="Curve"/> segments in the section frame, picks the tie's hook orientations
/// and validates the sketch's main bars and ties.
/// </summary>
public static class SectionSketchGeometry
{
    /// <summary>
    /// Near-zero slack for comparisons against computed limits, so a value equal to its limit
    /// within rounding is not reported.
    /// </summary>
    const double Tolerance = 1e-9;
    /// <summary>
    /// Held in feet like every other length here; used both for merging nodes and as the shortest
    /// allowed tie side.
    /// </summary>
    static readonly double Coincident = Units.CmToFeet(0.2);  // 2 mm.

    /// <summary>Builds the compiled tie's ordered curve list in the section frame.</summary>
    public static IList<Curve>? BuildCurves(
        SectionSketch sketch, SketchTie tie, SectionFrame frame, out string reason)
    {
        // Empty on success; on failure the method returns null and this holds the message for the
        // caller.
        reason = string.Empty;
        IReadOnlyList<SectionPoint> centreline = SectionSketchDetail.Centreline(sketch, tie);
        // Checked once on the raw centreline and again after cleaning, because merging and
        // straightening can drop nodes below the minimum.
        if (centreline.Count < SectionSketch.MinimumNodes(tie.Kind))
        {
            reason = $"The tie requires at least {SectionSketch.MinimumNodes(tie.Kind)} " +
                     $"nodes; its compiled centreline has {centreline.Count}.";
            return null;
        }

        List<SectionPoint> nodes = PrepareNodes(centreline, tie.Kind);
        if (nodes.Count < SectionSketch.MinimumNodes(tie.Kind))
        {
            reason = "Compilation collapsed the tie below its minimum node count.";
            return null;
        }

        var curves = new List<Curve>();
        // A closed tie also gets the side from the last node back to the first, so 4 nodes give 4
        // lines; an open tie with 3 nodes gives 2 lines.
        int lineCount = tie.Kind == SketchTieKind.Closed ? nodes.Count : nodes.Count - 1;
        for (int i = 0; i < lineCount; i++)
        {
            SectionPoint a = nodes[i];
            // The modulo only wraps for a closed tie, on its final closing side.
            SectionPoint b = nodes[(i + 1) % nodes.Count];
            XYZ start = frame.Point(a), end = frame.Point(b);
            // Distance is measured after mapping into the frame, so the 2 mm limit applies to the
            // model-space line that Line.CreateBound would receive.
            if (start.DistanceTo(end) < Coincident)
            {
                reason = $"Section sketch side {i + 1} is shorter than the 2 mm geometry tolerance.";
                return null;
            }
            curves.Add(Line.CreateBound(start, end));
        }
        return curves;
    }

    /// <summary>
    /// Cleans a centreline in three steps: it drops consecutive near-duplicates, drops a repeated
    /// closing node of a closed tie, then removes nearly straight interior nodes.
    /// </summary>
    static List<SectionPoint> PrepareNodes(IReadOnlyList<SectionPoint> input, SketchTieKind kind)
    {
        var nodes = new List<SectionPoint>();
        foreach (SectionPoint node in input)
        {
            // Compares only with the last kept node, so a run of points within 2 mm of each other
            // collapses to its first point.
            if (nodes.Count == 0 || nodes[nodes.Count - 1].DistanceTo(node) > Coincident)
                nodes.Add(node);
        }
        if (kind == SketchTieKind.Closed && nodes.Count > 1
            && nodes[0].DistanceTo(nodes[nodes.Count - 1]) < Coincident)
        {
            // A closed tie's closure is implied by BuildCurves wrapping around, so a final node
            // repeating the first would create a zero-length side.
            nodes.RemoveAt(nodes.Count - 1);
        }

        bool removed = true;
        // Removes one node per pass and restarts the scan, since each removal changes the
        // neighbours of the remaining nodes. It stops when a pass removes nothing or the node
        // count reaches the minimum.
        while (removed && nodes.Count > SectionSketch.MinimumNodes(kind))
        {
            removed = false;
            int n = nodes.Count;
            // An open tie keeps both end nodes; a closed tie may lose any vertex, using wrapped
            // neighbours.
            int first = kind == SketchTieKind.Closed ? 0 : 1;
            int last = kind == SketchTieKind.Closed ? n : n - 1;
            for (int i = first; i < last; i++)
            {
                SectionPoint a = nodes[(i - 1 + n) % n], b = nodes[i], c = nodes[(i + 1) % n];
                double u1 = b.U - a.U, v1 = b.V - a.V, u2 = c.U - b.U, v2 = c.V - b.V;
                double l1 = Math.Sqrt(u1 * u1 + v1 * v1), l2 = Math.Sqrt(u2 * u2 + v2 * v2);
                if (l1 < Coincident || l2 < Coincident) continue;
                // Sine and cosine of the turn at b. Example: a=(0,0), b=(1,0), c=(2,0.01) gives
                // cross ≈ 0.01 and dot ≈ 1, so b is dropped. A U-turn (dot < 0) is kept even when
                // it is collinear.
                double cross = (u1 * v2 - v1 * u2) / (l1 * l2);
                double dot = (u1 * u2 + v1 * v2) / (l1 * l2);
                if (Math.Abs(cross) < 0.05 && dot > 0)  // nearly collinear, same direction
                {
                    nodes.RemoveAt(i);
                    removed = true;
                    break;
                }
            }
        }
        return nodes;
    }

    /// <summary>Twice the signed area of the triangle a-b-c.</summary>
    internal static double Orientation(SectionPoint a, SectionPoint b, SectionPoint c)
        => (b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U);

    /// <summary>
    /// Hook orientations at both ends.  A closed tie hooks inward at both ends, or outward when its
    /// hooks are flipped; an open tie hooks to the left unless flipped, and its second end may be
    /// set opposite to the first.
    /// </summary>
    public static (RebarHookOrientation atA, RebarHookOrientation atB) HooksFor(
        SectionSketch sketch, SketchTie tie, IList<Curve> curves, SectionFrame frame)
    {
        if (tie.Kind == SketchTieKind.Closed)
        {
            // Inward side is taken from the curve loop and the frame normal, so it follows the
            // sketch's winding.
            RebarHookOrientation inward = HookGeometry.Inward(curves, frame.Normal);
            if (!tie.FlipHooks) return (inward, inward);
            return (Opposite(inward), Opposite(inward));
        }
        RebarHookOrientation atA = tie.FlipHooks
            ? RebarHookOrientation.Right : RebarHookOrientation.Left;
        // The second end copies the first unless OppositeHooks is set.
        return (atA, tie.OppositeHooks ? Opposite(atA) : atA);
    }

    /// <summary>
    /// Any value other than Left maps to Left.
    /// </summary>
    static RebarHookOrientation Opposite(RebarHookOrientation h)
        => h == RebarHookOrientation.Left ? RebarHookOrientation.Right : RebarHookOrientation.Left;

    /// <summary>
    /// True when the message contains one of three fixed marker phrases; ValidateBlocking uses this
    /// test to keep such messages from blocking edits.
    /// </summary>
    public static bool EsSoloNorma(string mensaje)
        => mensaje.Contains("soloNorma")
        || mensaje.Contains("Solo la Norma")
        || mensaje.Contains("Only NSR-10");

    /// <summary>
    /// Validation messages without the norm-only diagnostics, so the section sketch remains editable
    /// when only a norm check fails.
    /// </summary>
    public static IReadOnlyList<string> ValidateBlocking(SectionSketch sketch)
        => Validate(sketch).Where(m => !EsSoloNorma(m)).ToList();

    /// <summary>
    /// Drops the bar and tie ids and keeps only the message text, in the same order.
    /// </summary>
    public static IReadOnlyList<string> Validate(SectionSketch sketch)
        => ValidateDetailed(sketch).Select(p => p.Text).ToList();

    public static IReadOnlyList<SketchProblem> ValidateDetailed(SectionSketch sketch)
    {
        var problems = new List<SketchProblem>();
        // Only one of these two is reported: the closed-tie rule is checked only when bars exist.
        if (sketch.Bars.Count == 0)
            problems.Add(new SketchProblem("The section sketch contains no main bars."));
        else if (!sketch.Ties.Any(t => t.Kind == SketchTieKind.Closed))
            problems.Add(new SketchProblem("Cada sección requiere un estribo cerrado."));
        foreach (SketchBar bar in sketch.Bars)
        {
            // Each bar gets at most one problem; the cover check runs only for a typed bar that
            // lies inside the region.
            if (bar.BarType is null)
                problems.Add(new SketchProblem($"Bar {bar.Id} has no observed main-bar type.", bar.Id));
            else if (!sketch.Contains(bar.Position))
                problems.Add(new SketchProblem(
                    $"Bar {bar.Id} ({bar.Position}) is outside the finite section region.", bar.Id));
            else
            {   // The bar axis must lie at least cover + d/2 from the section edge.
                // Example: 4 cm cover and a 2 cm bar need the axis 5 cm from the edge; a 4.9 cm
                // gap is reported.
                double gap = sketch.DistanceToEdge(bar.Position), need = sketch.Cover + bar.Diameter / 2;
                if (gap < need - Tolerance)
                    problems.Add(new SketchProblem(
                        $"Barra {bar.Id}: separación al borde {Units.FeetToCm(gap):0.#} cm < " +
                        $"recubrimiento {Units.FeetToCm(need):0.#} cm (ACI 25.5.6.3).", bar.Id));
            }
        }
        // Clear spacing between bars: 2.5 cm or d_b, or 4 cm or 1.5 d_b where ties govern.
        double separation = Units.CmToFeet(2.5);
        // Both minima are stored in feet so they compare directly with bar positions and
        // diameters.
        double separationTC = Units.CmToFeet(4.0);
        // Each unordered pair is checked once, and clear spacing is centre distance minus both
        // radii.
        for (int i = 0; i < sketch.Bars.Count; i++)
            for (int j = i + 1; j < sketch.Bars.Count; j++)
            {
                SketchBar a = sketch.Bars[i], b = sketch.Bars[j];
                double gap = a.Position.DistanceTo(b.Position) - (a.Diameter + b.Diameter) / 2;
                double sizeRule = Math.Max(a.Diameter, b.Diameter);
                // Tied columns always use the stricter rule. In a Placa the stricter rule applies
                // only when neither bar has the Face role.
                bool tieGoverns = sketch.MemberKind == SketchMemberKind.TiedColumn
                    || (sketch.MemberKind == SketchMemberKind.Placa && a.Role != SketchBarRole.Face
                        && b.Role != SketchBarRole.Face);
                // Example: two 1.9 cm bars in a tied column need max(4, 2.85) = 4 cm. Outside the
                // tied rule, they need max(2.5, 1.9) = 2.5 cm.
                double required = tieGoverns
                    ? Math.Max(separationTC, 1.5 * sizeRule)
                    : Math.Max(separation, sizeRule);
                if (gap < required - Tolerance)
                    problems.Add(new SketchProblem(
                        $"Bars {a.Id} and {b.Id}: clear spacing {Units.FeetToCm(gap):0.#} cm < " +
                        $"existing rule {Units.FeetToCm(required):0.#} cm " +
                        $"({(tieGoverns ? "TC 1.5d_b" : "1.5d_b/2.5 cm")}).", a.Id, b.Id));
            }
        foreach (SketchTie tie in sketch.Ties)
        {
            // The tie's label names it in every message when present; otherwise the numeric id is
            // used.
            string label = !string.IsNullOrWhiteSpace(tie.Label)
                ? $"Stirrup '{tie.Label}'" : $"Tie {tie.Id}";
            if (tie.BarType is null)
            {
                problems.Add(new SketchProblem($"{label} has no observed main-bar type.", TieId: tie.Id));
                // Without a bar type there is no bend diameter or hook size, so all later checks
                // for this tie are skipped.
                continue;
            }
            IReadOnlyList<SectionPoint> points = SectionSketchDetail.Centreline(sketch, tie);
            int minimumNodes = SectionSketch.MinimumNodes(tie.Kind);
            // Repeated ids are checked on the raw node list, separately from the centreline
            // geometry used below.
            if (tie.NodeIds.Distinct().Count() != tie.NodeIds.Count)
                problems.Add(new SketchProblem(
                    $"{label} repeats a node; an open tie needs two distinct end nodes and a " +
                    "closed tie needs distinct vertices.", TieId: tie.Id));
            if (points.Count < minimumNodes)
            {
                problems.Add(new SketchProblem(
                    $"{label} has {points.Count} {(points.Count == 1 ? "node" : "nodes")}; " +
                    $"the tie requires at least {minimumNodes} bending nodes",
                    TieId: tie.Id));
                // Too few nodes makes the side, crossing and hook checks meaningless, so the rest
                // of this tie is skipped.
                continue;
            }

            double r = tie.BarType.StirrupTieBendDiameter;
            int segments = tie.Kind == SketchTieKind.Closed ? points.Count : points.Count - 1;
            // Shoelace sum over the wrapped polygon, giving twice the signed area; only its size
            // is used, so winding does not matter.
            double area2 = 0;
            for (int i = 0; i < points.Count; i++)
                area2 += points[i].U * points[(i + 1) % points.Count].V
                       - points[(i + 1) % points.Count].U * points[i].V;
            // Applied only to closed ties and compared with a 2 mm by 2 mm square, so a flat or
            // collinear loop is reported.
            if (tie.Kind == SketchTieKind.Closed && Math.Abs(area2) < Coincident * Coincident)
                problems.Add(new SketchProblem($"{label} is degenerate.", TieId: tie.Id));
            // Non-adjacent sides must not cross each other.
            for (int i = 0; i < segments; i++)
                for (int j = i + 2; j < segments; j++)
                {
                    // In a closed tie the first and last sides share node 0, so they are adjacent
                    // and are excluded like j = i + 1.
                    if (tie.Kind == SketchTieKind.Closed && i == 0 && j == segments - 1) continue;
                    SectionPoint a = points[i], b = points[(i + 1) % points.Count],
                        c = points[j], d = points[(j + 1) % points.Count];
                    // Proper crossing only: each side's end points must lie strictly on opposite
                    // sides of the other side. Touching or collinear overlaps give products near
                    // zero and pass.
                    if (Orientation(a, b, c) * Orientation(a, b, d) < -Tolerance
                        && Orientation(c, d, a) * Orientation(c, d, b) < -Tolerance)
                        problems.Add(new SketchProblem(
                            $"{label}: two of its sides cross; ACI 26.6.2.1 forbids " +
                            "interlocking stirrups.", TieId: tie.Id));
                }
            for (int i = 0; i < segments; i++)
            {
                SectionPoint a = points[i], b = points[(i + 1) % points.Count];
                double side = a.DistanceTo(b);
                // Samples are at most 2 mm apart, so a detour outside the section longer than that
                // is caught. A short side still gets three samples (k = 0, 1, 2).
                int samples = Math.Max(2, (int)Math.Ceiling(side / Coincident));
                for (int k = 0; k <= samples; k++)
                {
                    double t = (double)k / samples;
                    var sample = new SectionPoint(a.U + (b.U - a.U) * t, a.V + (b.V - a.V) * t);
                    // A sample outside the region passes when it lies on an edge within Tolerance,
                    // so ties drawn along borders or openings are accepted.
                    if (!sketch.Contains(sample) && sketch.DistanceToEdge(sample) > Tolerance)
                    {
                        problems.Add(new SketchProblem(
                            $"{label}: side {i + 1} is outside the section and not on a " +
                            "border/opening edge (ACI 25.4.2.4).", TieId: tie.Id));
                        // At most one outside report per side.
                        break;
                    }
                }
                // The bend-diameter check runs only when the side is above the 2 mm limit, so each
                // side gets at most one length problem.
                if (side < Coincident)
                    problems.Add(new SketchProblem(
                        $"{label}: side {i + 1} is shorter than the 2 mm geometry tolerance.",
                        TieId: tie.Id));
                else if (side < r)   // each side spans at least the bend diameter
                    problems.Add(new SketchProblem(
                        $"{label}: a side is {Units.FeetToCm(side):0.#} cm but its tie is " +
                        $"{Units.FeetToCm(r):0.#} cm around its bending bar (ACI 20.6.1.2).",
                        TieId: tie.Id));
            }
            // Any hook type whose style is not StirrupTie is reported, whatever the member kind.
            if (tie.HookType is not null && tie.HookType.Style != RebarStyle.StirrupTie)
                problems.Add(new SketchProblem(
                    $"{label}: hook shape '{tie.HookType.Name}' (Style {tie.HookType.Style}) is open; " +
                    "transverse ties require a standard closed hook shape.", TieId: tie.Id));
            // A closed slab tie with no schedule and no distribution is mesh steel, not a stirrup;
            // the hook checks are skipped for it.
            bool meshTie = sketch.MemberKind == SketchMemberKind.Placa && tie.Kind == SketchTieKind.Closed
                && tie.ScheduleKey < 0 && tie.Distribution is null;
            // Extension and angle checks need a StirrupTie hook and are skipped for slab mesh
            // ties.
            if (tie.HookType is not null && tie.HookType.Style == RebarStyle.StirrupTie && !meshTie)
            {
                // Provided extension is the hook type's multiplier times the bar's model diameter.
                // The requirement below uses the nominal diameter.
                double overhang = tie.HookType.StraightLineMultiplier * tie.BarType.BarModelDiameter;
                double required = TieHookExtensionRequired(tie.HookType, tie.BarType, out string rule);
                // A zero requirement means no rule applies, so no extension check is made.
                if (required > 0 && overhang < required - Tolerance)
                    problems.Add(new SketchProblem(
                        $"{label}: hook '{tie.HookType.Name}' extension {Units.FeetToCm(overhang):0.#} cm < " +
                        $"required {Units.FeetToCm(required):0.#} cm {rule}.", TieId: tie.Id));
                // Confined members need seismic (135 degree) tie hooks.
                if (!IsSeismicTieHook(tie.HookType) && sketch.MemberKind != SketchMemberKind.Placa)
                    problems.Add(new SketchProblem(
                        tie.Kind == SketchTieKind.Open
                            ? $"{label}: hook '{tie.HookType.Name}' opens at " +
                              $"{tie.HookType.HookAngle * 180 / Math.PI:0.#} degrees; an ordinary tie hook " +
                              "bends 90 degrees (open side at ~45 degrees or less) and NSR-10 C.7.1.2 " +
                              "requires a full 135 degrees over eight tie diameters (7.5 cm minimum) " +
                              "for confined members."
                            : $"{label}: hook '{tie.HookType.Name}' is " +
                              $"{tie.HookType.HookAngle * 180 / Math.PI:0.#} degrees; NSR-10 C.7.1.2 requires a full " +
                              "135 degrees with an extension of eight tie-bar diameters (7.5 cm minimum) " +
                              "for ties in confined members.", TieId: tie.Id));
            }
        }
        return problems;
    }

    /// <summary>Seismic tie hooks bend at least 134 degrees.</summary>
    public static bool IsSeismicTieHook(RebarHookType hook) => hook.HookAngle >= 2.3387411976724013; // 134 deg

    /// <summary>
    /// The seismic rule is checked first and takes precedence over the size-based rules. The rule
    /// text is returned through the out parameter and appended to the message by ValidateDetailed.
    /// </summary>
    public static double TieHookExtensionRequired(RebarHookType hook, RebarBarType bar, out string rule)
    {
        double db = bar.BarNominalDiameter;
        if (IsSeismicTieHook(hook))
        {
            rule = "(NSR-10 C.7.1.2: 8 d_b ≥ 7.5 cm)";
            // Example: a 9.5 mm bar gives 8 × 0.95 = 7.6 cm, which exceeds 7.5 cm; a 6 mm bar is
            // held at the 7.5 cm floor.
            return Math.Max(8 * db, Units.CmToFeet(7.5));
        }
        // Limits compare nominal diameters. A 12.7 mm bar needs 6 × 1.27 = 7.62 cm, and a 19 mm
        // bar needs 12 × 1.9 = 22.8 cm.
        if (db <= Units.MmToFeet(17.0))
        {
            rule = "(318-25 table 25.3.2(a))";
            return 6 * db;   // no. 3 through no. 5 wire and deformed bars
        }
        if (db <= Units.MmToFeet(26.0))
        {
            rule = "(318-25 table 25.3.2(c))";
            return 12 * db;  // no. 6, 7 and 8 deformed bars
        }
        rule = string.Empty;
        return 0;            // larger bars: no standard-hook rule applies
    }
}

/// <summary>One validation problem, optionally tied to the bars or tie it concerns.</summary>
public sealed record SketchProblem(
    string Text, int? BarId = null, int? OtherBarId = null, int? TieId = null)
{
    /// <summary>
    /// Returns only the text, so the record prints as its message.
    /// </summary>
    public override string ToString() => Text;
}

/// <summary>Point on the section plane in section-frame coordinates (U = lateral, V = vertical).</summary>
public readonly struct SectionPoint : IEquatable<SectionPoint>
{
    public SectionPoint(double u, double v)
    {
        U = u;
        V = v;
    }

    public double U { get; }

    public double V { get; }

    public double DistanceTo(SectionPoint other)
    {
        double du = U - other.U, dv = V - other.V;
        return Math.Sqrt(du * du + dv * dv);
    }

    /// <summary>
    /// Equality allows a 1e-9 ft difference per coordinate, matching the class Tolerance rather
    /// than the 2 mm Coincident distance.
    /// </summary>
    public bool Equals(SectionPoint other)
        => Math.Abs(U - other.U) < 1e-9 && Math.Abs(V - other.V) < 1e-9;

    public override bool Equals(object? obj) => obj is SectionPoint other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Math.Round(U, 9), Math.Round(V, 9));

    /// <summary>
    /// Shown in centimetres with one decimal for messages; stored values stay in feet.
    /// </summary>
    public override string ToString()
        => $"({Units.FeetToCm(U):0.#},{Units.FeetToCm(V):0.#}) cm";
}
