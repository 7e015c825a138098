/*
 * Holds the reinforcement choices for a beam line: the main longitudinal run with its extra rows,
 * the bars at each support, the extra bars in each span and the stirrups. Support and span entries
 * refer to their place by index, not by reference, so they depend on the order of the chain's
 * supports and spans. Bar sizes and areas come straight from the chosen Revit bar type and drop to
 * zero while none is chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    /// <summary>
    /// A set of longitudinal bars in a beam span: as many bars as it needs to
    /// meet the design, laid out in as many layers as that takes.
    /// </summary>
    public sealed class BeamBarRun
    {
        public Autodesk.Revit.DB.Structure.RebarBarType? BarType { get; set; }

        public Autodesk.Revit.DB.Structure.RebarHookType? EndHookType { get; set; }

        /// <summary>
        /// Bars in the first row; the defaults give two bars in one layer.
        /// </summary>
        public int Count { get; set; } = 2;

        public List<BeamBarLine> ExtraLines { get; } = new List<BeamBarLine>();

        public bool UsesLines
        {
            // A row counts only when it has both a bar type and at least one bar; rows lacking
            // either are ignored here and in Describe.
            get => ExtraLines.Any(c => c.BarType != null && c.Count > 0);
        }

        public bool Enabled { get; set; } = true;

        public int Layers { get; set; } = 1;

        /// <summary>
        /// Zero while no bar type is chosen.
        /// </summary>
        public double Diameter => BarType?.BarModelDiameter ?? 0;

        public double BarArea
        {
            get
            {
                // Area of one bar from the nominal diameter, π·d²/4: d = 0.05 gives about 0.00196,
                // in the square of the diameter's unit.
                return BarType == null
                    ? 0
                    : Math.PI * BarType.BarNominalDiameter * BarType.BarNominalDiameter / 4;
            }
        }

        /// <returns>
        /// <c>2T16 + 2T12</c>, a row at a time.
        /// </returns>
        public string Describe()
        {
            if (BarType == null)
                return Resources.Messages.BeamBarRunNotComputed();

            string s = string.Format(
                Resources.Messages.BeamBarRunDescribe(),
                Count,
                BarType.Name);

            // 2T16 + 1T12: one term to a line, as it is fitted.
            int row = 2;
            // Row numbers start at 2 and advance only for rows that pass the filter, so a skipped
            // row leaves no gap in the numbering.
            foreach (BeamBarLine line in ExtraLines.Where(c => c.BarType != null && c.Count > 0))
                s += string.Format(
                    Resources.Messages.BeamBarLineTerm(),
                    row++,
                    line.Count,
                    line.BarType!.Name);
            return s;
        }
    }

    /// <summary>
    /// One row of fitted bars: so many of one bar, on one column line.
    /// </summary>
    public sealed class BeamBarLine
    {
        /// <summary>
        /// A Revit rebar type.
        /// </summary>
        public Autodesk.Revit.DB.Structure.RebarBarType? BarType { get; set; }

        public int Count { get; set; } = 2;
        public double Diameter => BarType?.BarModelDiameter ?? 0;
    }

    /// <summary>
    /// Longitudinal reinforcement at one support: the top steel into the
    /// support from either span, the bottom steel through it.
    /// </summary>
    public sealed class BeamNodeReinforcement
    {
        /// <summary>
        /// Position of this support in the chain's support list.
        /// </summary>
        public required int SupportIndex { get; set; }

        public bool TopEnabled { get; set; }
        public bool BottomEnabled { get; set; }

        /// <summary>
        /// Count, BarType and the two lengths form one set shared by the top and the bottom steel.
        /// </summary>
        public int Count { get; set; } = 2;

        public Autodesk.Revit.DB.Structure.RebarBarType? BarType { get; set; }
        public double LeftLength { get; set; }
        public double RightLength { get; set; }

        /// <summary>
        /// False when neither top nor bottom is enabled, so this entry places no bars at the
        /// support.
        /// </summary>
        public bool Any { get => TopEnabled || BottomEnabled; }
    }

    /// <summary>
    /// Extra longitudinal bars in one span, placed by six flags for top or bottom at the start,
    /// middle or end, all sharing one count, layer, bar type and length.
    /// </summary>
    public sealed class BeamSpanReinforcement
    {
        public required int SpanIndex { get; set; }

        public bool TopStart { get; set; }

        public bool TopMiddle { get; set; }

        public bool TopEnd { get; set; }

        public bool BottomStart { get; set; }

        public bool BottomMiddle { get; set; }

        public bool BottomEnd { get; set; }

        public int Count { get; set; } = 2;

        public int Layer { get; set; } = 1;

        public Autodesk.Revit.DB.Structure.RebarBarType? BarType { get; set; }
        public double LengthFromFace { get; set; }

        public string? StirrupFormula { get; set; }

        public bool Any
        {
            // True when at least one of the six positions is set.
            get => TopStart || TopMiddle || TopEnd ||
                   BottomStart || BottomMiddle || BottomEnd;
        }
    }

    /// <summary>
    /// The stirrups: one bar, one spacing, one hook.
    /// </summary>
    public sealed class BeamStirrupDefinition
    {
        public bool Enabled { get; set; } = true;
        public Autodesk.Revit.DB.Structure.RebarBarType? BarType { get; set; }
        public Autodesk.Revit.DB.Structure.RebarHookType? HookType { get; set; }

        /// <summary>
        /// Twenty centimetres passed through Units.CmToFeet, so the stored value is in that
        /// method's unit.
        /// </summary>
        public double UniformSpacing { get; set; } = Units.CmToFeet(20);

        public bool UseFormula { get; set; } = true;

        public string FormulaText { get; set; } =
            Resources.Messages.DefaultStirrupFormula();

        public bool ConfinementFromCode { get; set; }

        public int InnerLegs { get; set; } = 0;
    }

}
