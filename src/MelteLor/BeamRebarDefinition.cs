/*
 * Holds one beam chain's reinforcement input as a mutable model: continuous top, bottom and skin
 * runs, stirrups, extra bars per support and per span, and lap and option settings. CreateDefault
 * reads the document's bar and hook types and seeds a definition with one node row per chain
 * support and one span row per chain span. Each row picks the bar type nearest a target diameter.
 * Validate then checks the edited model and returns readable messages instead of throwing, and an
 * empty list means no problem was found.
 */
namespace MelteLor;

using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

/// <summary>Reinforcement and Preview values for beam chains.</summary>
public sealed class BeamRebarDefinition
{
    public BeamBarRun Top { get; set; } = new BeamBarRun();
    public BeamBarRun Bottom { get; set; } = new BeamBarRun();
    public BeamBarRun Skin { get; set; } = new BeamBarRun { Enabled = false, Count = 2 };
    public BeamStirrupDefinition Stirrups { get; set; } = new BeamStirrupDefinition();
    public List<BeamNodeReinforcement> Nodes { get; set; } = new List<BeamNodeReinforcement>();
    public List<BeamSpanReinforcement> Spans { get; set; } = new List<BeamSpanReinforcement>();
    public LapDefinition Lap { get; set; } = new LapDefinition();
    public BeamRebarOptions Options { get; set; } = new BeamRebarOptions();

    /// <summary>
    /// Rebuilt from Options.Code on every read, so a change to the code option takes effect at once
    /// with no cached value to refresh.
    /// </summary>
    public CodeLimits Limits => CodeLimits.For(Options.Code);

    /// <summary>
    /// Returns the first row whose SupportIndex matches, so a duplicate index hides later rows;
    /// null when no row matches, and callers must handle that.
    /// </summary>
    public BeamNodeReinforcement? ForSupport(int index) =>
        Nodes.FirstOrDefault(node => node.SupportIndex == index);

    /// <summary>
    /// Same lookup by SpanIndex: the first match wins and null means no row.
    /// </summary>
    public BeamSpanReinforcement? ForSpan(int index) =>
        Spans.FirstOrDefault(span => span.SpanIndex == index);

    /// <summary>
    /// Checks continuous bars, additional top/bottom-span bars, stirrups, and per-support/span plans.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        // Every check appends to this list instead of returning early, so all problems are
        // reported together.
        List<string> issues = new List<string>();
        // Skin bars do not count here, so a definition with only skin bars enabled still fails
        // this check.
        if (!Top.Enabled && !Bottom.Enabled && !Stirrups.Enabled)
        {
            issues.Add("Enable at least one reinforcement group.");
        }
        if (Top.Enabled && Top.BarType == null) { issues.Add("Choose a top rebar type."); }
        if (Bottom.Enabled && Bottom.BarType == null) { issues.Add("Choose a bottom rebar type."); }
        if (Top.Enabled && Top.Count < 2) { issues.Add("At least 2 top bars are required."); }
        if (Bottom.Enabled && Bottom.Count < 2) { issues.Add("At least 2 bottom bars are required."); }
        if (Stirrups.Enabled && Stirrups.BarType == null) { issues.Add("Choose a stirrup type."); }
        // Extra lines are checked only for enabled runs. A missing bar type is reported before the
        // count, so a line with neither gets one message. Messages number the first extra line as
        // 2 (index 0 gives i + 2 = 2).
        foreach ((BeamBarRun run, string name) in new[] {
            (Top, "top"), (Bottom, "bottom") }
           )
        {
            if (!run.Enabled) { continue; }
            for (int i = 0; i < run.ExtraLines.Count; i++)
            {
                BeamBarLine line = run.ExtraLines[i];
                if (line.BarType == null)
                {
                    issues.Add("Segment line " + (i + 2) + ": choose a " + name +
                        " rebar type or clear its count.");
                }
                else if (line.Count < 1)
                {
                    issues.Add("Segment line " + (i + 2) + " (" + name +
                        "): count must be at least 1.");
                }
            }
        }
        TieSpacingFormula.Parsed parsed;
        if (Stirrups.Enabled && Stirrups.UseFormula &&
            !TieSpacingFormula.TryParse(Stirrups.FormulaText, out parsed, out string error))
        {
            issues.Add("Global stirrup formula: " + error);
        }
        // Per-span formulas are parsed whenever stirrups are enabled, even when the global
        // UseFormula is off; spans with a blank formula are skipped.
        foreach (BeamSpanReinforcement span in Spans.Where(
                     span => !string.IsNullOrWhiteSpace(span.StirrupFormula)))
        {
            if (Stirrups.Enabled &&
                !TieSpacingFormula.TryParse(span.StirrupFormula, out parsed, out string spanError))
            {
                issues.Add("Span " + (span.SpanIndex + 1) + " stirrup formula: " + spanError);
            }
        }
        // The minimum spacing applies only in uniform mode, and the 2 cm limit goes through
        // Units.CmToFeet before the comparison.
        if (Stirrups.Enabled && !Stirrups.UseFormula &&
            Stirrups.UniformSpacing < Units.CmToFeet(2.0))
        {
            issues.Add("Uniform stirrup spacing is below 2 cm.");
        }
        // Only rows whose Any is true are checked. The length rule fails only when both LeftLength
        // and RightLength are zero or negative, so one positive side is enough.
        foreach (BeamNodeReinforcement node in Nodes.Where(node => node.Any))
        {
            if (node.BarType == null)
            {
                issues.Add("Support " + (node.SupportIndex + 1) + ": choose a bar type.");
            }
            if (node.Count < 1)
            {
                issues.Add("Support " + (node.SupportIndex + 1) + ": count must be at least 1.");
            }
            if (node.LeftLength <= 0 && node.RightLength <= 0)
            {
                issues.Add("Support " + (node.SupportIndex + 1) +
                    ": enter a positive straight-bar length.");
            }
        }
        // Span rows with Any set are checked for a bar type only.
        foreach (BeamSpanReinforcement span in Spans.Where(span => span.Any))
        {
            if (span.BarType == null)
            {
                issues.Add("Span " + (span.SpanIndex + 1) + ": choose a bar type.");
            }
        }
        return issues;
    }

    /// <summary>Seeds one editable node row per support and one span row per span.</summary>
    /// <returns>Defaults.</returns>
    public static BeamRebarDefinition CreateDefault(Document doc, BeamChain chain)
    {
        // Bar types with a non-positive nominal diameter are dropped and the rest are sorted by
        // diameter. PickBarType's OrderBy is stable, so when Distancia gives two types the same
        // value, the smaller diameter comes first.
        List<RebarBarType> barTypes = new FilteredElementCollector(doc)
            .OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
            .Where(barType => barType.BarNominalDiameter > 0)
            .OrderBy(barType => barType.BarNominalDiameter).ToList();
        // Only hook types with the StirrupTie style are offered for stirrups.
        List<RebarHookType> hookTypes = new FilteredElementCollector(doc)
            .OfClass(typeof(RebarHookType)).Cast<RebarHookType>()
            .Where(type => type.Style == RebarStyle.StirrupTie).ToList();
        // Prefers the first stirrup hook whose name contains the localized text, then the first
        // stirrup hook of any name. The result is null when the document has none, and the
        // definition is still built with no hook.
        RebarHookType? hook = hookTypes.FirstOrDefault(
            type => type.Name.Contains(Localization.Text("\u6d6a\u52fe\u7b4b", "arch"))) ?? hookTypes.FirstOrDefault();

        // Top, bottom, support and span bars target 1.59 cm, and skin and stirrup bars target 0.95
        // cm. If the document has no usable bar types, every BarType is null and Validate reports
        // it. Skin starts disabled, and stirrups start in formula mode with the default formula.
        BeamRebarDefinition result = new BeamRebarDefinition
        {
            Top = new BeamBarRun { BarType = PickBarType(barTypes, Units.CmToFeet(1.59)), Count = 2 },
            Bottom = new BeamBarRun { BarType = PickBarType(barTypes, Units.CmToFeet(1.59)), Count = 2 },
            Skin = new BeamBarRun
            {
                Enabled = false,
                BarType = PickBarType(barTypes, Units.CmToFeet(0.95)),
                Count = 2
            },
            Stirrups = new BeamStirrupDefinition
            {
                BarType = PickBarType(barTypes, Units.CmToFeet(0.95)),
                HookType = hook,
                FormulaText = Resources.Messages.DefaultStirrupFormula(),
                UseFormula = true
            }
        };
        // One node row per support copies support.Index and starts with both top and bottom
        // switched off.
        foreach (BeamSupport support in chain.Supports)
        {
            result.Nodes.Add(new BeamNodeReinforcement
            {
                SupportIndex = support.Index,
                TopEnabled = false,
                BottomEnabled = false,
                BarType = PickBarType(barTypes, Units.CmToFeet(1.59)),
                Count = 2
            });
        }
        // Span rows start at layer 1 with two bars of the 1.59 cm pick.
        foreach (BeamSpan span in chain.Spans)
        {
            result.Spans.Add(new BeamSpanReinforcement
            {
                SpanIndex = span.Index,
                BarType = PickBarType(barTypes, Units.CmToFeet(1.59)),
                Count = 2,
                Layer = 1
            });
        }
        return result;
    }

    /// <summary>Chooses the type whose nominal diameter is closest to target.</summary>
    private static RebarBarType? PickBarType(List<RebarBarType> types, double target) =>
        types.OrderBy(type => BarTypeInfo.Distancia(type, target)).FirstOrDefault();
}
