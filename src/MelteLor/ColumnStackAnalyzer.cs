/*
 * Groups column geometries into vertical stacks by the plan position of their local origin and
 * sorts each stack bottom to top. It then walks each adjacent lower/upper pair and collects issues
 * about gaps or overlaps, section or shape changes, rotation, cover changes and longitudinal bar
 * alignment. BuildStacks must run first, and Analyze takes its stacks together with one
 * RebarDefinition that is applied to every column. The bar check lays out the same longitudinal
 * definition in both columns through RebarGenerationService and compares their plan positions. The
 * largest bar offset found over all pairs goes into the report as WorstBarOffset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace MelteLor
{
    // Coordina las columnas de las plantas por su eje (X,Y), las ordena en
    // pilares continuos de planta a planta y comprueba que sus armaduras
    // enlazan correctamente.
    public static class ColumnStackAnalyzer
    {
        // Dos pilares son el mismo eje si distan menos que esto en planta.
        static readonly double AxisTolerance = Units.CmToFeet(2);

        // Se admite una pequeña holgura de modelado entre arriba de una
        // columna y abajo de la de encima.
        static readonly double ContiguityTolerance = Units.CmToFeet(1);

        // Columnas en el mismo eje (X,Y) forman un pilar.
        public static IReadOnlyList<ColumnStack> BuildStacks(
            IReadOnlyList<ColumnGeometry> columns)
        {
            // Agrupa por proximidad en planta del origen local.
            var groups = new List<List<ColumnGeometry>>();

            // Greedy single pass: each column joins the first existing group whose first member
            // lies within AxisTolerance, so it is never compared with the other members. A column
            // 1.5 cm from that first member joins the group, but another 1.5 cm further on is 3 cm
            // away and starts a new group.
            foreach (ColumnGeometry column in columns)
            {
                XYZ origin = column.LocalSystem.Origin;
                List<ColumnGeometry> group = groups.FirstOrDefault(g =>
                {
                    XYZ o = g[0].LocalSystem.Origin;
                    double dx = o.X - origin.X;
                    double dy = o.Y - origin.Y;
                    // Only X and Y count, so columns at any elevation can share a group; origins 1
                    // cm apart in both X and Y are 1.41 cm apart, under the 2 cm tolerance.
                    return Math.Sqrt(dx * dx + dy * dy) < AxisTolerance;
                });

                // No group matched, so this column starts a new one and becomes the reference
                // point every later column is measured against.
                if (group == null)
                {
                    group = new List<ColumnGeometry>();
                    groups.Add(group);
                }
                group.Add(column);
            }

            var stacks = new List<ColumnStack>();
            foreach (List<ColumnGeometry> group in groups)
            {
                // De abajo arriba
                group.Sort((a, b) => a.BaseElevation.CompareTo(b.BaseElevation));
                // After sorting, the label is built from the lowest column's origin in
                // centimetres, so it follows that column even if others in the group sit slightly
                // off it.
                XYZ origin = group[0].LocalSystem.Origin;
                string label = string.Format(
                    Resources.Messages.StackAxisLabel(),
                    Units.FeetToCm(origin.X),
                    Units.FeetToCm(origin.Y));
                stacks.Add(new ColumnStack(label, group));
            }

            // Stacks with more columns come first, and ties are ordered by their label text.
            return stacks
                .OrderByDescending(s => s.Columns.Count)
                .ThenBy(s => s.AxisLabel)
                .ToList();
        }

        public static IReadOnlyList<StackContinuityReport> Analyze(
            IReadOnlyList<ColumnStack> stacks,
            RebarDefinition definition)
        {
            // Each stack is analysed on its own with the same definition.
            return stacks.Select(s => Analyze(s, definition)).ToList();
        }

        public static StackContinuityReport Analyze(
            ColumnStack stack,
            RebarDefinition definition)
        {
            var issues = new List<StackIssue>();
            double worst = 0;

            // When IsStack is false the report carries the stack with an empty issue list and no
            // pairwise checks are made.
            if (!stack.IsStack)
            {
                return new StackContinuityReport { Stack = stack, Issues = issues };
            }

            // A missing bar type gives 0 here instead of throwing; this value is passed to every
            // layout and chaining call below.
            double mainDiameter = definition.Stirrups.BarType?.BarModelDiameter ?? 0;

            // Pairs are consecutive in bottom-to-top order, so n columns give n−1 pairs.
            for (int i = 0; i < stack.Columns.Count - 1; i++)
            {
                ColumnGeometry lower = stack.Columns[i];
                ColumnGeometry upper = stack.Columns[i + 1];
                string pair = string.Format(
                    Resources.Messages.StackPairLabel(),
                    lower.ColumnName,
                    upper.ColumnName);

                // --- 1. Contigüidad vertical -------------------------------
                double gap = upper.BaseElevation - lower.TopElevation;
                // Positive gap means empty space and negative means overlap; for example a lower
                // top at 3.000 m and an upper base at 3.005 m give 0.5 cm, within the 1 cm
                // tolerance, so nothing is reported.
                if (Math.Abs(gap) > ContiguityTolerance)
                {
                    issues.Add(new StackIssue(
                        StackIssueSeverity.Error,
                        string.Format(
                            Resources.Messages.StackGapIssue(),
                            pair,
                            gap > 0
                                ? Resources.Messages.StackGap()
                                : Resources.Messages.StackOverlap(),
                            Math.Abs(Units.FeetToCm(gap)))));
                }

                // --- 2. Sección y forma ------------------------------------
                double dW = Math.Abs(upper.Width - lower.Width);
                double dD = Math.Abs(upper.Depth - lower.Depth);
                // When InvolvesCircle is true, only the shape kind and the width are compared, and
                // the depth difference is not used.
                bool circular = RebarGenerationService.InvolvesCircle(lower, upper);

                if (circular)
                {
                    // A switch between circular and non-circular, or a width change over 0.5 cm,
                    // is reported as a shape mismatch warning.
                    if (lower.IsCircular != upper.IsCircular
                        || dW > Units.CmToFeet(0.5))
                    {
                        issues.Add(new StackIssue(
                            StackIssueSeverity.Warning,
                            string.Format(
                                Resources.Messages.StackShapeMismatch(),
                                pair,
                                lower.SectionText,
                                upper.SectionText)));
                    }
                }
                else if (dW > Units.CmToFeet(0.5) || dD > Units.CmToFeet(0.5))
                {
                    // For two non-circular sections, a change over 0.5 cm in width or depth is a
                    // warning: 30×40 to 30×40.4 passes, while 30×40 to 25×40 is reported.
                    issues.Add(new StackIssue(
                        StackIssueSeverity.Warning,
                        string.Format(
                            Resources.Messages.StackSectionChange(),
                            pair,
                            Units.FeetToCm(lower.Width),
                            Units.FeetToCm(lower.Depth),
                            Units.FeetToCm(upper.Width),
                            Units.FeetToCm(upper.Depth))));
                }

                // --- 3. Orientación ----------------------------------------
                double rotation = circular
                    ? 0
                    : AngleBetween(lower.LocalSystem.BasisX, upper.LocalSystem.BasisX);

                // Rotation is 0 for circular pairs; otherwise a turn of the local X axis over half
                // a degree is an error, and AngleBetween folds opposite directions so a 179.8°
                // difference counts as 0.2°.
                if (rotation > 0.5)
                {
                    issues.Add(new StackIssue(
                        StackIssueSeverity.Error,
                        string.Format(
                            Resources.Messages.StackRotation(),
                            pair,
                            rotation)));
                }

                // --- 4. Recubrimiento --------------------------------------
                if (Math.Abs(upper.Cover - lower.Cover) > Units.CmToFeet(0.2))
                {
                    // A cover difference over 0.2 cm is only a warning, and it compares the
                    // columns' own covers even when CoverOverride drives the bar layout.
                    issues.Add(new StackIssue(
                        StackIssueSeverity.Warning,
                        string.Format(
                            Resources.Messages.StackCoverChange(),
                            pair,
                            Units.FeetToCm(lower.Cover),
                            Units.FeetToCm(upper.Cover))));
                }

                // --- 5. Alineación de hierros longitudinales ---------------
                double offset = CheckLongitudinalAlignment(
                    lower, upper, definition, mainDiameter, pair, issues);
                // worst keeps the largest nearest-bar distance across all pairs of the stack.
                worst = Math.Max(worst, offset);
            }

            return new StackContinuityReport
            {
                Stack = stack,
                Issues = issues,
                WorstBarOffset = worst
            };
        }

        // Devuelve el mayor desplazamiento entre cada hierro longitudinal de
        // abajo y el hierro de arriba más cercano a su posición.
        static double CheckLongitudinalAlignment(
            ColumnGeometry lower,
            ColumnGeometry upper,
            RebarDefinition definition,
            double mainDiameter,
            string pair,
            ICollection<StackIssue> issues)
        {
            IReadOnlyList<BarPlacement> lowerBars;
            IReadOnlyList<BarPlacement> upperBars;
            // Both layouts use the same longitudinal definition, with the override cover for both
            // columns when it is set and each column's own cover otherwise. If either layout
            // throws InvalidOperationException the pair gets no alignment issues and returns 0,
            // which leaves the stack's worst unchanged.
            try
            {
                lowerBars = RebarGenerationService.SolveLongitudinalLayout(
                    lower,
                    definition.Longitudinal,
                    mainDiameter,
                    definition.Options.CoverOverride ?? lower.Cover);
                upperBars = RebarGenerationService.SolveLongitudinalLayout(
                    upper,
                    definition.Longitudinal,
                    mainDiameter,
                    definition.Options.CoverOverride ?? upper.Cover);
            }
            catch (InvalidOperationException)
            {
                return 0;
            }

            // A count difference is only a warning; the per-bar check below still runs, matching
            // each lower bar with whichever upper bar is nearest.
            if (lowerBars.Count != upperBars.Count)
            {
                issues.Add(new StackIssue(
                    StackIssueSeverity.Warning,
                    string.Format(
                        Resources.Messages.StackBarCountMismatch(),
                        pair,
                        lowerBars.Count,
                        upperBars.Count)));
            }

            // Posición en planta de los hierros de arriba
            List<XYZ> upperPoints = upperBars
                .Select(bar => upper.PointAt(bar.U, bar.V, upper.BaseElevation))
                .ToList();

            // Upper bars are placed at the upper column's base and lower bars at the lower
            // column's top, so bars are compared where the columns meet, using only X and Y
            // distance.
            double worst = 0;
            int stray = 0;
            int noChain = 0;

            bool circular = RebarGenerationService.InvolvesCircle(lower, upper);
            // The returned flags are read with the same index as lowerBars; upper bars are passed
            // only for circular pairs, and null otherwise.
            bool[] chained = RebarGenerationService.ContinuingBars(
                lower,
                lowerBars,
                upper,
                circular ? upperBars : null,
                mainDiameter,
                definition.Options.CoverOverride);

            for (int i = 0; i < lowerBars.Count; i++)
            {
                BarPlacement bar = lowerBars[i];
                XYZ point = lower.PointAt(bar.U, bar.V, lower.TopElevation);

                double nearest = double.MaxValue;
                foreach (XYZ up in upperPoints)
                {
                    double dx = up.X - point.X;
                    double dy = up.Y - point.Y;
                    nearest = Math.Min(nearest, Math.Sqrt(dx * dx + dy * dy));
                }
                // With no upper bars, nearest stays at MaxValue, so every lower bar counts as
                // stray and none of them raises worst.
                if (nearest == double.MaxValue)
                {
                    stray++;
                    continue;
                }

                worst = Math.Max(worst, nearest);

                // When bars extend to the upper level, an unchained lower bar is counted
                // separately and skips the splice test, so it is never also counted as stray.
                if (definition.Longitudinal.ExtendToUpperLevel && !chained[i])
                {
                    noChain++;
                    continue;
                }

                // A bar within the splice tolerance of its bar type is aligned, and beyond it the
                // bar is stray; for example a 1 cm offset against a 2 cm tolerance passes.
                if (nearest <= RebarGenerationService.SpliceTolerance(bar.BarType))
                {
                    continue;
                }
                stray++;
            }

            // Circular pairs get a message that also names both sections; both messages give the
            // unchained count out of all lower bars.
            if (noChain > 0 && circular)
            {
                issues.Add(new StackIssue(
                    StackIssueSeverity.Warning,
                    string.Format(
                        Resources.Messages.StackUnchainedCircular(),
                        pair,
                        lower.SectionText,
                        upper.SectionText,
                        noChain,
                        lowerBars.Count)));
            }
            else if (noChain > 0)
            {
                issues.Add(new StackIssue(
                    StackIssueSeverity.Warning,
                    string.Format(
                        Resources.Messages.StackUnchainedBars(),
                        pair,
                        noChain,
                        lowerBars.Count)));
            }

            // Stray bars are an error, and the message shows the worst offset in centimetres, a
            // figure that also includes the distances of unchained bars.
            if (stray > 0)
            {
                issues.Add(new StackIssue(
                    StackIssueSeverity.Error,
                    string.Format(
                        Resources.Messages.StackStrayBars(),
                        pair,
                        stray,
                        lowerBars.Count,
                        Units.FeetToCm(worst))));
            }

            return worst;
        }

        static double AngleBetween(XYZ a, XYZ b)
        {
            double cos = a.Normalize().DotProduct(b.Normalize());
            // Clamping keeps Acos away from dot products that rounding pushes just outside [-1,
            // 1], which would give NaN.
            double angle = Math.Acos(ValueHelpers.Clamp(cos, -1, 1)) * 180 / Math.PI;

            // Un eje local no tiene sentido: 180° equivale a 0°.
            return Math.Min(angle, Math.Abs(180 - angle));
        }
    }
}
