/*
 * Holds the designer's reinforcement choices for one wall and turns measured geometry into a
 * starting set of them. CreateDefault picks bar and hook types from the model and gives every node
 * an end definition, enabled only at free ends. It then runs PlacaRebarSolver repeatedly, adding
 * bars to end elements whose supported bar spacing exceeds the code limit. Validate collects
 * readable messages instead of throwing. CodeLimits is chosen from Options.Code each time it is
 * read, and every limit check uses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor;

/// <summary>What the designer has chosen — everything else derives from this.</summary>
public sealed class PlacaRebarDefinition
{
    public DistributedRunDefinition Vertical { get; set; } = new();
    public DistributedRunDefinition Horizontal { get; set; } = new();

    public RebarHookType? HorizontalHookType { get; set; }

    /// <summary>
    /// Looked up again on every read, so changing Options.Code changes every limit at once; any
    /// code other than Aci318 gets the E060 limits.
    /// </summary>
    public CodeLimits Limits => CodeLimits.For(Options.Code);

    public List<BoundaryElementDefinition> BoundaryElements { get; set; } = new();

    /// <summary>
    /// Returns the first definition with this node index, or null when there is none, so a
    /// duplicate entry for the same node is never seen.
    /// </summary>
    public BoundaryElementDefinition? For(int nodeIndex) => BoundaryElements.FirstOrDefault(b => b.NodeIndex == nodeIndex);

    public PlacaEndAnchorage Anchorage { get; set; } = new();

    public LapDefinition Lap { get; set; } = new();

    public PlacaRebarOptions Options { get; set; } = new();

    public Dictionary<ElementId, SectionSketch> Sketches { get; } = new();

    /// <summary>
    /// The comparison includes equality: under E060 a wall exactly 20 cm thick already needs two
    /// curtains.
    /// </summary>
    public bool RequiresTwoCurtains(double thickness) => thickness >= Limits.TwoCurtainThickness;

    /// <summary>Starting point for a new placa, derived from its measured geometry.</summary>
    public static PlacaRebarDefinition CreateDefault(Document doc, PlacaGeometry placa)
    {
        // Types with no nominal diameter are dropped, so a zero diameter never reaches the bar
        // type selection below.
        var barTypes = new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
            .Where(b => b.BarNominalDiameter > 0)
            .OrderBy(b => b.BarNominalDiameter)
            .ToList();
        // Chooses the available type that BarTypeInfo.Distancia ranks closest to the target; on a
        // tie the smaller diameter wins, because the list is already sorted and OrderBy keeps that
        // order.
        RebarBarType Pick(double target) => barTypes.OrderBy(b => BarTypeInfo.Distancia(b, target)).FirstOrDefault()!;

        var hooks = new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)).Cast<RebarHookType>()
            .Where(h => h.Style == RebarStyle.StirrupTie).ToList();
        // Prefers a tie-style hook whose name contains "Standard" and otherwise takes the first
        // tie-style hook; it stays null when the model has none.
        var hook = hooks.FirstOrDefault(h => h.Name.Contains("Standard")) ?? hooks.FirstOrDefault();

        var d = new PlacaRebarDefinition
        {
            Vertical = new DistributedRunDefinition { BarType = Pick(Units.CmToFeet(0.95)), Spacing = Units.CmToFeet(20) },
            Horizontal = new DistributedRunDefinition { BarType = Pick(Units.CmToFeet(0.95)), Spacing = Units.CmToFeet(20) },
            HorizontalHookType = hook,
            Options = new PlacaRebarOptions(),
        };
        foreach (var node in placa.Nodes)
        {
            // The length is 15% of the developed length, kept between one and six thicknesses. For
            // a thickness of 0.2 m: 4 m gives 0.6; 1 m gives 0.15, raised to 0.2; 10 m gives 1.5,
            // capped at 1.2.
            d.BoundaryElements.Add(new BoundaryElementDefinition
            {
                NodeIndex = node.Index,
                Enabled = node.Kind == PlacaNodeKind.FreeEnd,
                Length = ValueHelpers.Clamp(placa.DevelopedLength * 0.15, placa.Thickness, placa.Thickness * 6.0),
                LongitudinalBarType = Pick(Units.CmToFeet(1.59)),
                BarsPerFace = 1,
                TieBarType = Pick(Units.CmToFeet(0.95)),
                TieSpacing = Units.CmToFeet(10),
                TieHookType = hook,
            });
        }

        // A solver failure leaves the defaults built so far, with or without the bars added by
        // earlier passes.
        try
        {
            // Each pass adds one bar per face to every enabled end element that is still too
            // sparse. Elements start at 1 and stop growing at 6, so six passes are enough to reach
            // that cap.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                // The layout is solved again on every pass, so each check sees the bars added in
                // the pass before.
                var boundaryFails = PlacaRebarSolver.Solve(placa, d).BoundaryElements
                    .Where(b => b.SupportedBarSpacing > d.Limits.MaxSupportedBarSpacing + 1e-6)
                    .Select(b => d.For(b.NodeIndex))
                    .Where(b => b is not null && b.Enabled && b.BarsPerFace < 6)
                    .Cast<BoundaryElementDefinition>()
                    .ToList();
                if (boundaryFails.Count == 0) break;
                foreach (var b in boundaryFails) b.BarsPerFace += 1;
            }
        }
        catch (Exception)
        {
            // El cálculo de layout y los validadores reportarán el error de forma
            // explícita; aquí solo se conserva el default más conservador posible.
        }
        return d;
    }

    /// <summary>
    /// Returns every problem it finds, not only the first. An empty list means the definition
    /// passed all of these checks.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var issues = new List<string>();
        issues.AddRange(Anchorage.Validate());
        foreach (var sketch in Sketches.Values)
            issues.AddRange(SectionSketchGeometry.ValidateBlocking(sketch));
        // When every sketch's ties have a distribution, the sketches govern the layout, so only
        // the cover is checked and the run and end element checks below are skipped. This branch
        // needs at least one sketch.
        if (Sketches.Count > 0 && Sketches.Values.All(s => s.Ties.All(t => t.Distribution != null)))
        {
            if (Options.CoverOverride is { } sketchCover && (!double.IsFinite(sketchCover) || sketchCover < Units.CmToFeet(0.5)))
                issues.Add("El recubrimiento debe ser finito y de 0.5 cm como mínimo.");
            return issues;
        }
        // Reported only when vertical and horizontal runs and all end elements are switched off
        // together.
        if (!Vertical.Enabled && !Horizontal.Enabled
            && !BoundaryElements.Any(b => b.Enabled)) issues.Add("No queda ninguna familia de armadura activa.");
        if (Vertical.Enabled && Vertical.BarType is null) issues.Add("Elige un tipo para la armadura vertical.");
        if (Horizontal.Enabled && Horizontal.BarType is null) issues.Add("Elige un tipo para la armadura horizontal.");
        if (Vertical.Enabled && Vertical.Spacing <= 0) issues.Add("El espaciamiento vertical debe ser mayor que cero.");
        if (Horizontal.Enabled && Horizontal.Spacing <= 0) issues.Add("El espaciamiento horizontal debe ser mayor que cero.");
        foreach (var b in BoundaryElements.Where(b => b.Enabled))
        {
            if (b.LongitudinalBarType is null) issues.Add($"El borde {b.NodeIndex + 1} no tiene tipo para las barras de refuerzo.");
            if (b.TieBarType is null) issues.Add($"El borde {b.NodeIndex + 1} no tiene tipo para las barras de cerramiento.");
            // Only enabled end elements are checked, so a disabled one may keep any length, type
            // or bar count.
            if (b.Length < Units.CmToFeet(10)) issues.Add($"El borde {b.NodeIndex + 1} es demasiado corto para albergar estribos.");
            if (b.TieSpacing < Units.CmToFeet(2)) issues.Add($"El paso de estribos del borde {b.NodeIndex + 1} está por debajo del mínimo práctico.");
            if (b.BarsPerFace < 0 || b.BarsPerFace > 12)
                issues.Add($"El borde {b.NodeIndex + 1} tiene {b.BarsPerFace} barras por cara; deben estar entre 0 y 12.");
            // A variable tie pitch is accepted only if its formula text parses; the parser's
            // reason is appended to the message.
            if (b.UseVariableTieSpacing && !TieSpacingFormula.TryParse(b.TieSpacingFormulaText, out _, out var reason))
                issues.Add($"El paso variable de estribos del borde {b.NodeIndex + 1} no está normalizado: {reason}");
        }
        // A spacing of zero or less already got its own message above, so this range check starts
        // above zero to avoid reporting it twice.
        if (Vertical.Enabled && Vertical.Spacing > 0 && Vertical.Spacing < Units.CmToFeet(2))
            issues.Add("El espaciamiento vertical está por debajo del mínimo práctico de 2 cm.");
        if (Horizontal.Enabled && Horizontal.Spacing > 0 && Horizontal.Spacing < Units.CmToFeet(2))
            issues.Add("El espaciamiento horizontal está por debajo del mínimo práctico de 2 cm.");
        // This path checks only the lower bound of the cover.
        if (Options.CoverOverride is { } cover && cover < Units.CmToFeet(0.5))
            issues.Add("El recubrimiento debe ser finito y de 0.5 cm como mínimo.");
        return issues;
    }
}

public sealed class DistributedRunDefinition
{
    public bool Enabled { get; set; } = true;
    public RebarBarType? BarType { get; set; }
    /// <summary>
    /// Zero when no type is chosen; this uses the model diameter, while BarArea uses the nominal
    /// diameter.
    /// </summary>
    public double Diameter => BarType?.BarModelDiameter ?? 0;
    public double Spacing { get; set; } = Units.CmToFeet(20);
    /// <summary>
    /// Area of a round bar, π·d²/4, from the nominal diameter.
    /// </summary>
    public double BarArea => BarType is null ? 0 : Math.PI * BarType.BarNominalDiameter * BarType.BarNominalDiameter / 4.0;
}

public sealed class BoundaryElementDefinition
{
    public required int NodeIndex { get; init; }
    public bool Enabled { get; set; } = true;
    public double Length { get; set; } = Units.CmToFeet(40);
    public RebarBarType? LongitudinalBarType { get; set; }
    public int BarsPerFace { get; set; } = 1;
    public RebarBarType? TieBarType { get; set; }
    public bool UseVariableTieSpacing { get; set; }
    /// <summary>
    /// Only parsed when UseVariableTieSpacing is on; otherwise the fixed TieSpacing applies.
    /// </summary>
    public string TieSpacingFormulaText { get; set; } = "ancho / 2";
    public RebarHookType? TieHookType { get; set; }
    public bool UseCrossTies { get; set; } = true;
    public double TieSpacing { get; set; } = Units.CmToFeet(10);
    public bool MirrorTieZonesAtTop { get; set; } = true;
    public RebarBarType? CrossTieBarType { get; set; }
    /// <summary>
    /// With no separate cross-tie type, cross ties use the tie bar type; the hook below falls back
    /// to the tie hook in the same way.
    /// </summary>
    public RebarBarType? EffectiveCrossTieBarType => CrossTieBarType ?? TieBarType;
    public RebarHookType? CrossTieHookType { get; set; }
    public RebarHookType? EffectiveCrossTieHookType => CrossTieHookType ?? TieHookType;

    /// <summary>
    /// Number of bars that form the boundary element's perimeter: the four corners
    /// plus <see cref="BarsPerFace"/> on each of the two long faces.
    /// </summary>
    public int BarCount => 4 + (2 * BarsPerFace);

    /// <summary>Cross ties per perimeter loop: one per intermediate bar position.</summary>
    public int CrossTiesPerLoop => !UseCrossTies ? 0 : Math.Max(0, BarsPerFace);
}

public sealed class LapDefinition
{
    public bool Enabled { get; set; } = true;
    /// <summary>Diameters of lap length, used unless a length is set.</summary>
    public double Diameters { get; set; } = 40.0;
    /// <summary>Exact lap length; overrides the diameter rule when set.</summary>
    public double? ExplicitLength { get; set; }

    /// <summary>
    /// Order of precedence: disabled gives 0, then an explicit length, then diameters × nominal
    /// diameter. With no bar type and no explicit length it gives 0. Example: 40 diameters of a 16
    /// mm bar gives 64 cm.
    /// </summary>
    public double LengthFor(RebarBarType? barType)
    {
        if (!Enabled) return 0;
        if (ExplicitLength is { } explicitLength) return explicitLength;
        if (barType is not null)
            return Diameters * barType.BarNominalDiameter;
        return 0;
    }

    /// <summary>
    /// The length is rounded to whole centimetres for display.
    /// </summary>
    public string Describe(RebarBarType? barType)
        => Enabled ? $"{Units.FeetToCm(LengthFor(barType)):0.} cm" : "sin vuelta";

    /// <summary>
    /// Empalme de tracción clase B: 1.3 veces la longitud de desarrollo, con un mínimo de 30 cm.
    /// </summary>
    public static double ClassBTensionLap(
        double nominalDiameter,
        bool topBar,
        double fcKgCm2 = 210.0,
        double fyKgCm2 = 4200.0)
    {
        // Any input that is not positive gives 0 instead of a division by zero or the square root
        // of a negative number.
        if (nominalDiameter <= 0 || fcKgCm2 <= 0 || fyKgCm2 <= 0) return 0;
        // The divisor depends on whether the nominal diameter is at most 20.6 mm.
        double cb = nominalDiameter <= Units.MmToFeet(20.6) ? 8.2 : 6.6;
        // Top bars multiply the length by 1.3.
        double alpha = topBar ? 1.3 : 1.0;
        double td = (fyKgCm2 * alpha * nominalDiameter) / (cb * Math.Sqrt(fcKgCm2));
        // The class B factor is 1.3 times the development length, and the result is never below 30
        // cm.
        return Math.Max(1.3 * td, Units.CmToFeet(30));
    }
}

public sealed class PlacaRebarOptions
{
    public DesignCode Code { get; set; }
    public bool UseDetectedBoundaries { get; set; } = true;
    public bool UnobscuredInView { get; set; } = true;
    public string? PartitionName { get; set; } = null;
    /// <summary>Null keeps the code's own cover; set only to override it on purpose.</summary>
    public double? CoverOverride { get; set; }
}

/// <summary>
/// One limit per design code, gathered in a single place rather than spread through the
/// class. Every check reads from here, so nothing else in the file can disagree with it.
/// </summary>
public sealed class CodeLimits
{
    public required DesignCode Code { get; init; }
    public required double MinHorizontalRatio { get; init; }
    public required double MinVerticalRatio { get; init; }
    /// <summary>Absolute spacing ceiling, whichever is smaller than this and
    /// <see cref="MaxSpacingThicknessFactor"/> × thickness.</summary>
    public required double MaxSpacingAbsolute { get; init; }
    public required double MaxSpacingThicknessFactor { get; init; }
    /// <summary>From this thickness the bars go on both faces.</summary>
    public required double TwoCurtainThickness { get; init; }
    /// <summary>Transverse reinforcement pitch allowed inside boundary elements.</summary>
    public required double MaxTieSpacingInBoundary { get; init; }
    /// <summary>
    /// CreateDefault compares each solved end element's supported bar spacing with this value, plus
    /// a small tolerance, to decide whether to add bars.
    /// </summary>
    public required double MaxSupportedBarSpacing { get; init; }

    public static CodeLimits E060 { get; } = new()
    {
        Code = DesignCode.E060,
        MinHorizontalRatio = 0.0025,
        MinVerticalRatio = 0.0015,
        MaxSpacingAbsolute = Units.CmToFeet(40),
        MaxSpacingThicknessFactor = 3,
        TwoCurtainThickness = Units.CmToFeet(20),
        MaxTieSpacingInBoundary = Units.CmToFeet(10),
        MaxSupportedBarSpacing = Units.CmToFeet(25),
    };

    public static CodeLimits Aci318 { get; } = new()
    {
        Code = DesignCode.Aci318,
        MinHorizontalRatio = 0.0025,
        MinVerticalRatio = 0.0025,
        MaxSpacingAbsolute = Units.CmToFeet(45),
        MaxSpacingThicknessFactor = 3,
        TwoCurtainThickness = Units.CmToFeet(25),
        MaxTieSpacingInBoundary = Units.CmToFeet(15),
        MaxSupportedBarSpacing = Units.CmToFeet(35),
    };

    public static CodeLimits For(DesignCode code) => code == DesignCode.Aci318 ? Aci318 : E060;

    /// <summary>
    /// The smaller of the fixed ceiling and a multiple of the thickness: with E060, a 10 cm wall
    /// gives min(40 cm, 30 cm) = 30 cm; a 20 cm wall gives 40 cm.
    /// </summary>
    public double MaxSpacingFor(double thickness) => Math.Min(MaxSpacingAbsolute, MaxSpacingThicknessFactor * thickness);
}

/// <summary>One verified condition with the values that led to it, for display and report.</summary>
public sealed class CodeCheck
{
    public required string Title { get; init; }
    public required string Required { get; init; }
    public required string Achieved { get; init; }
    public required bool Passes { get; init; }

    /// <summary>
    /// Title, requirement and achieved value on one line; Passes is not part of the text.
    /// </summary>
    public string Describe() => $"{Title}: exige {Required}; se logra {Achieved}";
}
