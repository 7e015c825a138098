/*
 * Groups slab geometries into vertical stacks by their plan origin, marks each slab as the bottom
 * or top of its stack, and validates each stack pair by pair. BuildStacks must run first: its
 * sorted groups feed both BuildPositionMap and Analyze, and every other member relies on that
 * bottom-to-top order. Analyze compares each slab with the one directly above it and collects
 * errors and warnings into a report. Elevations, thicknesses and covers are in Revit internal feet
 * and are converted to centimetres only for messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;

namespace MelteLor
{
    /// <summary>Position of a slab inside its stack.</summary>
    public readonly struct PlacaStackPosition
    {
        public PlacaStackPosition(bool isBottom, bool isTop)
        {
            IsBottom = isBottom;
            IsTop = isTop;
        }

        public bool IsBottom { get; }
        public bool IsTop { get; }

        /// <summary>A slab that is both the bottom and the top of its stack.</summary>
        public static PlacaStackPosition Single => new PlacaStackPosition(true, true);
    }

    /// <summary>
    /// A stack of slabs sharing the same horizontal location.
    /// Each <see cref="PlacaGeometry"/> is one block; the list is ordered from the
    /// bottom slab to the top.
    /// </summary>
    public sealed class PlacaStack
    {
        public PlacaStack(string axisLabel, IReadOnlyList<PlacaGeometry> placas)
        {
            AxisLabel = axisLabel;
            Placas = placas;
        }

        public string AxisLabel { get; }
        /// <summary>
        /// Must be non-empty and ordered by rising base elevation, because the elevation properties
        /// read the first and last entries; BuildStacks never creates an empty group.
        /// </summary>
        public IReadOnlyList<PlacaGeometry> Placas { get; }

        /// <summary>Lowest elevation of the stack (internal feet).</summary>
        public double BottomElevation => Placas[0].BaseElevation;

        /// <summary>Highest elevation of the stack (internal feet).</summary>
        public double TopElevation => Placas[Placas.Count - 1].TopElevation;

        /// <summary>Total height of the assembly (internal feet).</summary>
        public double TotalHeight => TopElevation - BottomElevation;

        /// <summary>True when the position holds more than one block.</summary>
        public bool IsStack => Placas.Count > 1;

        /// <summary>
        /// Matches by ElementId rather than by object reference, so a different geometry instance
        /// of the same element is still found; returns -1 when the slab is not in this stack.
        /// </summary>
        public int IndexOf(PlacaGeometry placa)
        {
            for (int i = 0; i < Placas.Count; i++)
            {
                if (Placas[i].ElementId == placa.ElementId) return i;
            }
            return -1;
        }

        /// <summary>
        /// Elevations are converted to centimetres and then divided by 100, so they are formatted
        /// in metres; the last argument depends only on whether the stack holds one slab.
        /// </summary>
        public string Describe() =>
            string.Format(
                Resources.Messages.RL(),
                AxisLabel,
                Placas.Count,
                Units.FeetToCm(BottomElevation) / 100.0,
                Units.FeetToCm(TopElevation) / 100.0,
                Placas.Count == 1 ? Resources.Messages.qg() : Resources.Messages.JW());
    }

    /// <summary>
    /// Result of validating one stack. A stack with no issues is fully valid; a
    /// single-block stack is always valid (it is just an ordinary slab).
    /// </summary>
    public sealed class PlacaStackReport
    {
        public required PlacaStack Stack { get; init; }
        public required IReadOnlyList<StackIssue> Issues { get; init; }

        /// <summary>
        /// Cover differences are the only warnings Analyze produces, so a stack with mixed covers
        /// but no other mismatch has warnings and no errors.
        /// </summary>
        public bool HasErrors => Issues.Any(i => i.IsError);
        public bool HasWarnings => Issues.Any(i => !i.IsError);
    }

    #region Analyzer

    /// <summary>
    /// Groups slabs that sit on top of one another around the same axis line into
    /// stacks, and validates the contiguity rules.
    /// </summary>
    public static class PlacaStackAnalyzer
    {
        /// <summary>Two slabs stack when their axis points differ by less than this.</summary>
        private static readonly double AxisTolerance = Units.CmToFeet(2.0);

        /// <summary>Max gap/overlap tolerated between a slab's top and the slab above it.</summary>
        private static readonly double ContiguityTolerance = Units.CmToFeet(1.0);

        /// <summary>Max deviation tolerated between consecutive slabs' thickness, outline and cover.</summary>
        private static readonly double OutlineTolerance = Units.CmToFeet(1.0);

        /// <summary>
        /// Groups slabs into stacks. A slab joins an existing stack when its axis
        /// point is within <see cref="AxisTolerance"/> of that stack's axis point.
        /// </summary>
        public static IReadOnlyList<PlacaStack> BuildStacks(IReadOnlyList<PlacaGeometry> placas)
        {
            var groups = new List<List<PlacaGeometry>>();

            foreach (var placa in placas)
            {
                // Only the X and Y of the origin are compared, so slabs at any height join the
                // same group if they sit at the same plan position.
                XYZ origin = placa.LocalSystem.Origin;

                // Each group is keyed by its first-added slab's origin, not by an average, so a
                // slab 1.5 cm from that origin joins even if it is 3 cm from another member.
                List<PlacaGeometry>? matching = groups.FirstOrDefault(group =>
                {
                    XYZ groupOrigin = group[0].LocalSystem.Origin;
                    double dx = groupOrigin.X - origin.X;
                    double dy = groupOrigin.Y - origin.Y;
                    // AxisTolerance is 2 cm; for example, origins offset by 1.2 cm in X and 1.6 cm
                    // in Y are 2.0 cm apart, which is not strictly less, so they form separate
                    // stacks.
                    return Math.Sqrt(dx * dx + dy * dy) < AxisTolerance;
                });

                if (matching == null)
                {
                    groups.Add(new List<PlacaGeometry> { placa });
                }
                else
                {
                    matching.Add(placa);
                }
            }

            var stacks = new List<PlacaStack>();
            foreach (var group in groups)
            {
                // List.Sort is not stable, so slabs with equal base elevations may end up in
                // either order.
                group.Sort((a, b) => a.BaseElevation.CompareTo(b.BaseElevation));

                // After sorting, the label uses the bottom slab's origin, which may differ from
                // the origin that was used for matching.
                XYZ originPoint = group[0].LocalSystem.Origin;
                var label = string.Format(
                    Resources.Messages.hE(),
                    Units.FeetToCm(originPoint.X),
                    Units.FeetToCm(originPoint.Y));

                stacks.Add(new PlacaStack(label, group));
            }

            // The largest stacks come first; stacks of equal size are ordered by their label text.
            return stacks
                .OrderByDescending(stack => stack.Placas.Count)
                .ThenBy(stack => stack.AxisLabel)
                .ToList();
        }

        /// <summary>
        /// Maps each slab ElementId to its position inside its stack.
        /// </summary>
        public static Dictionary<ElementId, PlacaStackPosition> BuildPositionMap(
            IReadOnlyList<PlacaStack> stacks)
        {
            var map = new Dictionary<ElementId, PlacaStackPosition>();
            foreach (var stack in stacks)
            {
                for (int i = 0; i < stack.Placas.Count; i++)
                {
                    // A one-slab stack gets both flags true, the same as
                    // PlacaStackPosition.Single; an ElementId that appears in two stacks keeps the
                    // position from the stack processed last.
                    map[stack.Placas[i].ElementId] = new PlacaStackPosition(
                        isBottom: i == 0,
                        isTop: i == stack.Placas.Count - 1);
                }
            }
            return map;
        }

        /// <summary>Validates every stack.</summary>
        public static IReadOnlyList<PlacaStackReport> Analyze(IReadOnlyList<PlacaStack> stacks)
        {
            return stacks.Select(Analyze).ToList();
        }

        /// <summary>
        /// Validates contiguity, gaps and overlaps between consecutive stacked
        /// blocks. Single-block stacks are always valid.
        /// </summary>
        public static PlacaStackReport Analyze(PlacaStack stack)
        {
            var issues = new List<StackIssue>();

            // A lone slab has no neighbour to compare with, so it returns an empty issue list.
            if (!stack.IsStack)
            {
                return new PlacaStackReport { Stack = stack, Issues = issues };
            }

            // For n slabs there are n-1 adjacent pairs, and every pair is checked independently,
            // so one bad slab can produce issues in two pairs.
            for (int i = 0; i < stack.Placas.Count - 1; i++)
            {
                PlacaGeometry lower = stack.Placas[i];
                PlacaGeometry upper = stack.Placas[i + 1];

                var title = string.Format(
                    Resources.Messages.he(),
                    lower.Name,
                    upper.Name);

                // 1. Contiguity: the upper slab must start exactly at the top of
                //    the lower one. A non-zero gap or overlap are both errors.
                double verticalGap = upper.BaseElevation - lower.TopElevation;
                // A positive gap means the upper base is above the lower top. For example, a lower
                // top at 3.00 ft and an upper base at 3.05 ft give a gap of about 1.52 cm, which
                // exceeds the 1 cm tolerance.
                if (Math.Abs(verticalGap) > ContiguityTolerance)
                {
                    // The sign selects the kind text, while the reported amount is always the
                    // absolute value in centimetres.
                    string kind = verticalGap > 0 ? Resources.Messages.hG() : Resources.Messages.hf();
                    issues.Add(new StackIssue(
                        StackIssueSeverity.Error,
                        string.Format(
                            Resources.Messages.Rl(),
                            title,
                            kind,
                            Math.Abs(Units.FeetToCm(verticalGap)))));
                }

                // 2. Thickness must match.
                if (Math.Abs(upper.Thickness - lower.Thickness) > OutlineTolerance)
                {
                    issues.Add(new StackIssue(
                        StackIssueSeverity.Error,
                        string.Format(
                            Resources.Messages.RM(),
                            title,
                            Units.FeetToCm(lower.Thickness),
                            Units.FeetToCm(upper.Thickness))));
                }

                // 3. Heading must match.
                double headingDot = lower.LocalSystem.BasisX.DotProduct(upper.LocalSystem.BasisX);
                // A dot product of 0.999 corresponds to about 2.56 degrees. Opposite X axes give
                // -1 and are reported as 180 degrees even if the outlines coincide.
                if (headingDot < 0.999)
                {
                    issues.Add(new StackIssue(
                        StackIssueSeverity.Error,
                        string.Format(
                            Resources.Messages.Rm(),
                            title,
                            Math.Acos(ValueHelpers.Clamp(headingDot, -1.0, 1.0)) * 180.0 / Math.PI)));
                }
                else
                {
                    // 4. Plan outline must coincide.
                    if (!OutlinesCoincide(lower, upper, out double outlineDeviation))
                    {
                        issues.Add(new StackIssue(
                            StackIssueSeverity.Error,
                            string.Format(
                                Resources.Messages.RN(),
                                title,
                                Units.FeetToCm(outlineDeviation))));
                    }
                }

                // 5. Mixed covers are reported as a warning.
                if (Math.Abs(upper.Cover - lower.Cover) > OutlineTolerance)
                {
                    // A cover mismatch is only a warning, so it never sets HasErrors on the
                    // report.
                    issues.Add(new StackIssue(
                        StackIssueSeverity.Warning,
                        string.Format(
                            Resources.Messages.Rn(),
                            title,
                            Units.FeetToCm(lower.Cover),
                            Units.FeetToCm(upper.Cover))));
                }
            }

            return new PlacaStackReport { Stack = stack, Issues = issues };
        }

        /// <summary>
        /// True if both blocks occupy the same plan footprint, within
        /// <see cref="OutlineTolerance"/>.
        /// </summary>
        private static bool OutlinesCoincide(
            PlacaGeometry lower,
            PlacaGeometry upper,
            out double maxDeviation)
        {
            // Stays 0 when both simplified outlines are empty, which then counts as coinciding.
            maxDeviation = 0.0;

            // Outline points placed at each block's base elevation, flattened to
            // the plan and simplified.
            List<XYZ> ProjectLower(IReadOnlyList<XYZ> outline) =>
                PlacaGeneratorViewModel.SimplifyPolygon(
                    outline.Select(p => Flatten(lower.PointAt(p, lower.BaseElevation))).ToList());

            // Each outline is placed at its own slab's base elevation through PointAt and
            // flattened to Z = 0. Without flattening, every distance would include the vertical
            // offset between the slabs.
            List<XYZ> ProjectUpper(IReadOnlyList<XYZ> outline) =>
                PlacaGeneratorViewModel.SimplifyPolygon(
                    outline.Select(p => Flatten(upper.PointAt(p, upper.BaseElevation))).ToList());

            var lowerOutline = ProjectLower(lower.Outline);
            var upperOutline = ProjectUpper(upper.Outline);

            // Different vertex counts after simplification fail at once, with the deviation set to
            // double.MaxValue instead of a measured distance.
            if (lowerOutline.Count != upperOutline.Count) { maxDeviation = double.MaxValue; return false; }

            // Each lower vertex is matched to its nearest upper vertex regardless of order. For
            // example, a square shifted 0.5 cm gives 0.5 cm for every vertex, so it passes.
            foreach (var p in lowerOutline)
            {
                double nearest = upperOutline.Min(q => q.DistanceTo(p));
                maxDeviation = Math.Max(maxDeviation, nearest);
            }

            // The comparison is inclusive, so a deviation of exactly 1 cm still counts as
            // coinciding.
            return maxDeviation <= OutlineTolerance;
        }

        private static XYZ Flatten(XYZ p) => new XYZ(p.X, p.Y, 0.0);
    }

    #endregion
}
