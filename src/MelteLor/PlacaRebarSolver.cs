/*
 * Turns a wall outline, its elevations and the engineer's bar settings into a reinforcement
 * layout, and never changes the model. Solve offsets the outline inward twice: once to the centre
 * line of the horizontal bars and once to that of the vertical bars. It sets the vertical body
 * limits from the stack position, then builds the boundary elements before the distributed
 * vertical bars, because each distributed bar is flagged by testing it against the tie loops and
 * bar positions of those elements. Horizontal elevations follow from the body limits. The finished
 * bars and boundary elements feed the code checks stored in the returned layout. All helpers are
 * static and share only the Tolerance constant.
 */
using Autodesk.Revit.DB;
using static Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelteLor
{
    /// <summary>
    /// Resuelve la armadura de una placa de corte a partir de su geometría y de la
    /// definición de armado editada por el ingeniero.
    ///
    /// Función pura: no modifica el modelo, recibe la geometría de la placa y
    /// devuelve los cortes calculados. Toda la distancia va en pies.
    /// </summary>
    public static class PlacaRebarSolver
    {
        /// <summary>
        /// Absolute tolerance in feet. It is used for length comparisons, for skipping zero-length
        /// edges and as a margin at the ends of loops throughout the solver.
        /// </summary>
        private const double Tolerance = 1e-9;

        /// <summary>
        /// A null stackPosition is treated as Single. Throws InvalidOperationException when the
        /// thickness cannot hold both vertical curtains inside the cover.
        /// </summary>
        public static PlacaLayout Solve(PlacaGeometry placa, PlacaRebarDefinition definition,
                                        PlacaStackPosition? stackPosition = null)
        {
            PlacaStackPosition position = stackPosition ?? PlacaStackPosition.Single;
            // A cover set in the options takes precedence over the wall's own cover.
            double cover = definition.Options.CoverOverride ?? placa.Cover;

            double horizontal = definition.Horizontal.Diameter;
            double dv = definition.Vertical.Diameter;

            // Horizontal bars sit just inside the cover, so their centre line is the cover plus
            // half a horizontal diameter. Vertical bars sit inside the horizontals, so theirs is
            // the cover plus a full horizontal diameter plus half a vertical one. Example: cover
            // 0.13, horizontal 0.03 and vertical 0.04 give 0.145 and 0.18.
            double verticalCenters = cover + horizontal * 0.5;
            double boundaryCenters = cover + horizontal + dv * 0.5;
            // Both faces need boundaryCenters. If twice that value reaches the thickness, the two
            // vertical curtains would meet or cross, so the solve is refused.
            if (2.0 * boundaryCenters >= placa.Thickness)
            {
                throw new InvalidOperationException(string.Format(Messages.ErrPlacaTooThin(),
                    Units.FeetToCm(cover), Units.FeetToCm(placa.Thickness)));
            }

            IReadOnlyList<XYZ> loopHorizontal = OffsetInward(placa.Outline, verticalCenters);
            IReadOnlyList<XYZ> loopVertical = OffsetInward(placa.Outline, boundaryCenters);

            // Con bordes detectados los cortes se miden entre los bordes libres.
            // Sin ellos, entre las caras de la placa.
            double clearBottom = definition.Options.UseDetectedBoundaries
                ? placa.ClearBottom : placa.BaseElevation;
            double clearTop = definition.Options.UseDetectedBoundaries
                ? placa.ClearTop : placa.TopElevation;
            // Cover is taken off only at the free ends of a stack: at the base of a bottom piece
            // and at the head of a top piece. Intermediate ends stay at the clear limits.
            double bodyBottom = position.IsBottom ? clearBottom + cover : clearBottom;
            double bodyTop = position.IsTop ? clearTop - cover : clearTop;

            // A piece that is not the top gets a lap length of the vertical bar type and runs from
            // the wall's top elevation upward, so its bars continue into the next piece. A top
            // piece has no lap and stops at bodyTop.
            double distributedLap = position.IsTop
                ? 0.0 : definition.Lap.LengthFor(definition.Vertical.BarType);
            double barBottom = bodyBottom;
            double barTop = position.IsTop ? bodyTop : placa.TopElevation + distributedLap;

            List<BoundaryElementLayout> boundaryElements = new List<BoundaryElementLayout>();
            // Nodes with no definition, or with a disabled one, get no boundary element.
            // BuildBoundaryElement may also return null when the geometry does not fit, and that
            // node is then left out.
            foreach (PlacaNode node in placa.Nodes)
            {
                BoundaryElementDefinition boundaryDef = definition.For(node.Index);
                if (boundaryDef == null || !boundaryDef.Enabled) continue;

                var layout = BuildBoundaryElement(placa, node, boundaryDef, cover,
                    bodyBottom, bodyTop, position, definition.Lap);
                if (layout != null) boundaryElements.Add(layout);
            }

            var verticalBars = new List<VerticalBarPlacement>();
            if (definition.Vertical.Enabled && definition.Vertical.Spacing > Tolerance)
            {
                // Las verticales dentro de un elemento de borde no forman parte de la
                // cuantía distribuida.
                var boundaryVertical = boundaryElements
                    .SelectMany(f => f.BarPositions.Select(p => (point: p,
                                  diameter: definition.For(f.NodeIndex)
                                      ?.LongitudinalBarType?.BarModelDiameter ?? dv)))
                    .ToList();

                // Every distributed point is kept. A point that clashes with a boundary element is
                // only flagged, so the vertical ratio check can leave it out.
                foreach (XYZ point in DistributeAlongLoop(loopVertical, definition.Vertical.Spacing))
                {
                    // A point is flagged when it lies inside any tie loop, or when it is too close
                    // to a boundary bar. Too close means either the clear gap is below the larger
                    // of 2.5 cm and the bigger diameter, or the centres are less than half the
                    // vertical spacing apart. Example: centres 0.10 ft apart with diameters 0.04
                    // and 0.06 give a gap of 0.05. That is below max(0.082, 0.06) = 0.082, so the
                    // point is flagged.
                    bool inside = boundaryElements.SelectMany(f => f.TieLoops)
                        .Any(loop => IsInsideLoop(loop.Corners, point))
                        || boundaryVertical.Any(nb =>
                        {
                            double separation = Math.Sqrt(
                                (nb.point.X - point.X) * (nb.point.X - point.X) +
                                (nb.point.Y - point.Y) * (nb.point.Y - point.Y));
                            double minimum = Math.Max(Units.CmToFeet(2.5), Math.Max(dv, nb.diameter));
                            return separation - (dv + nb.diameter) / 2.0 < minimum - Tolerance
                                || separation < definition.Vertical.Spacing * 0.5;
                        });
                    verticalBars.Add(new VerticalBarPlacement() { Position = point, InBoundaryElement = inside });
                }
            }

            var horizontalElevations = new List<double>();
            if (definition.Horizontal.Enabled && definition.Horizontal.Spacing > Tolerance)
            {
                // Rows start half a bar diameter above the body bottom and step by the spacing
                // while they stay within half a diameter of the body top. Example: body 0 to 1.0,
                // diameter 0.04, spacing 0.25 give 0.02, 0.27, 0.52 and 0.77. The next row, 1.02,
                // passes 0.98, so the loop stops.
                double firstElevation = bodyBottom + horizontal * 0.5;
                double lastElevation = bodyTop - horizontal * 0.5;
                for (double elevation = firstElevation;
                     elevation <= lastElevation + Tolerance;
                     elevation += definition.Horizontal.Spacing)
                {
                    horizontalElevations.Add(elevation);
                }
            }

            // The checks are evaluated last because they need the flagged vertical bars and the
            // finished boundary elements.
            return new PlacaLayout()
            {
                OffsetLoopHorizontal = loopHorizontal,
                OffsetLoopVertical = loopVertical,
                VerticalBars = verticalBars,
                HorizontalElevations = horizontalElevations,
                BoundaryElements = boundaryElements,
                BarBottom = barBottom,
                BarTop = barTop,
                BodyBottom = bodyBottom,
                BodyTop = bodyTop,
                DistributedLap = distributedLap,
                Position = position,
                Checks = EvaluateCodeChecks(placa, definition, verticalBars, boundaryElements)
            };
        }

        // ------------------------------------------------------------------ geometría

        /// <summary>
        /// Traslada el contorno hacia el interior de la placa.
        ///
        /// El desplazamiento es perpendicular a cada lado y las esquinas se calculan por
        /// intersección de rectas.
        /// </summary>
        public static IReadOnlyList<XYZ> OffsetInward(IReadOnlyList<XYZ> outline, double distance)
        {
            // The outline is returned unchanged when it has fewer than three vertices or the
            // distance is not positive. The same happens when fewer than three offset corners
            // result.
            int n = outline.Count;
            if (n < 3 || distance <= Tolerance) return outline;

            var lines = new List<(XYZ point, XYZ direction)>();
            for (int i = 0; i < n; i++)
            {
                XYZ a = outline[i];
                XYZ b = outline[(i + 1) % n];
                XYZ d = b - a;
                // Zero-length edges from repeated vertices are dropped, so normalising never sees
                // a zero vector.
                if (d.GetLength() < Tolerance) continue;

                d = d.Normalize();
                // This is the left-hand normal of the edge. It points into the polygon when the
                // outline runs counterclockwise.
                XYZ normal = new XYZ(-d.Y, d.X, 0.0);
                lines.Add((a + normal * distance, d));
            }

            var points = new List<XYZ>();
            for (int i = 0; i < lines.Count; i++)
            {
                // Corner i is where the offset line of the previous edge meets that of the current
                // edge, so it lands next to original vertex i. Collinear neighbours give parallel
                // lines and no intersection, so that corner is skipped and the straight run is
                // kept.
                var previous = lines[(i - 1 + lines.Count) % lines.Count];
                var current = lines[i];
                var contact = Intersect(previous.point, previous.direction,
                                        current.point, current.direction);
                if (contact != null) points.Add(contact);
            }

            return points.Count >= 3 ? points : outline;
        }

        /// <summary>
        /// Solves a + u·t = b + v·s for t with 2D cross products: the cross of (b − a) with v,
        /// divided by the cross of u with v. Nearly parallel directions return null. The result
        /// always has Z = 0.
        /// </summary>
        private static XYZ Intersect(XYZ a, XYZ u, XYZ b, XYZ v)
        {
            double denominator = u.X * v.Y - u.Y * v.X;
            if (Math.Abs(denominator) < 1e-12) return null;
            double t = ((b.X - a.X) * v.Y - (b.Y - a.Y) * v.X) / denominator;
            return new XYZ(a.X + u.X * t, a.Y + u.Y * t, 0.0);
        }

        /// <summary>
        /// Distribuye puntos a <paramref name="spacing"/> de separación a lo largo de
        /// un contorno cerrado, empezando por el primer vértice.
        ///
        /// El resto de cada lado se arrastra al siguiente: si cada lado se divide por
        /// separado, las esquinas quedan a distancias distintas y el reparto deja de ser
        /// uniforme en contornos no rectangulares.
        /// </summary>
        public static IReadOnlyList<XYZ> DistributeAlongLoop(IReadOnlyList<XYZ> loop, double spacing)
        {
            int n = loop.Count;
            var points = new List<XYZ>();
            if (n < 3 || spacing <= Tolerance) return points;

            // Corners are always added first, so later dedup favours them over nearby interval
            // points.
            foreach (XYZ corner in loop) points.Add(corner);

            double carry = 0.0;
            for (int i = 0; i < n; i++)
            {
                XYZ from = loop[i];
                XYZ to = loop[(i + 1) % n];
                double length = from.DistanceTo(to);
                if (length < Tolerance) continue;

                XYZ unit = (to - from) / length;
                // carry is the distance walked since the last point on earlier edges, so this
                // edge's first point falls at spacing − carry. Example: spacing 1 on edges of 2.5
                // and 2. The first edge gets points at 1 and 2, and carry becomes 0.5. The second
                // edge gets points at 0.5 and 1.5, and carry is again 0.5.
                for (double d = spacing - carry; d < length - Tolerance; d += spacing)
                {
                    points.Add(from + unit * d);
                }
                carry = (carry + length) % spacing;
            }

            // Points within a third of the spacing of an earlier kept point are dropped. Example:
            // with spacing 0.6, an interval point within 0.2 of a corner disappears.
            return Deduplicate(points, spacing / 3.0);
        }

        /// <summary>
        /// Keeps the first of any near-duplicate points and preserves input order. It compares each
        /// point against every kept one, so the cost grows with the square of the count.
        /// </summary>
        private static IReadOnlyList<XYZ> Deduplicate(IReadOnlyList<XYZ> points, double minimumDistance)
        {
            var result = new List<XYZ>();
            foreach (XYZ p in points)
            {
                if (result.All(q => q.DistanceTo(p) > minimumDistance)) result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// Reparto de los estribos del elemento de borde.
        /// </summary>
        public static IReadOnlyList<StirrupRun> BuildTieSchedule(double bottom, double top,
                                                                 BoundaryElementDefinition definition, double uniformSpacing)
        {
            var runs = new List<StirrupRun>();
            // Returns no runs for a zero or negative height. Otherwise it builds a uniform
            // schedule, or a zoned one when variable spacing is on and the formula parses.
            if (top - bottom <= Tolerance) return runs;

            TieSpacingFormula.Parsed pattern;
            if (!definition.UseVariableTieSpacing
                || !TieSpacingFormula.TryParse(definition.TieSpacingFormulaText, out pattern, out _))
            {
                // Reparto uniforme. Garantiza la separación máxima en toda la altura.
                int count = (int)Math.Floor((top - bottom) / uniformSpacing) + 1;
                runs.Add(new StirrupRun() { StartElevation = bottom, Count = Math.Max(1, count),
                    Spacing = uniformSpacing, Label = Messages.BlZone() });
                return runs;
            }

            // elevation follows the top of the bottom zones laid so far. remainingTop follows the
            // lowest start of the mirrored zones.
            double elevation = bottom;
            double remainingTop = top;
            foreach (StirrupZoneDefinition zone in pattern.Zones)
            {
                if (zone.Quantity <= 0 || zone.Spacing <= Tolerance) continue;
                // Each zone's first tie sits one zone spacing above the previous end, and its last
                // tie sits Quantity − 1 spacings further up. Example from 0: a zone of 1 @ 0.05
                // ends at 0.05, then 5 @ 0.10 runs from 0.15 to 0.55. The first zone that does not
                // fit ends the bottom sequence.
                double start = elevation + zone.Spacing;
                double end = start + (zone.Quantity - 1) * zone.Spacing;
                if (end > remainingTop + Tolerance) break;
                runs.Add(new StirrupRun() { StartElevation = start, Count = zone.Quantity,
                    Spacing = zone.Spacing, Label = Messages.BlZoneSpaced() });
                elevation = end;
            }

            if (definition.MirrorTieZonesAtTop)
            {
                foreach (StirrupZoneDefinition zone in pattern.Zones)
                {
                    if (zone.Quantity <= 0 || zone.Spacing <= Tolerance) continue;
                    // Mirrored zones are laid downward from the top in the same order as at the
                    // bottom. Each one ends one spacing below remainingTop. Laying stops once a
                    // zone would reach into the bottom zones.
                    double start = remainingTop - zone.Spacing - (zone.Quantity - 1) * zone.Spacing;
                    if (start < elevation + Tolerance) break;
                    runs.Add(new StirrupRun() { StartElevation = start, Count = zone.Quantity,
                        Spacing = zone.Spacing, Label = Messages.BlMirroredZone() });
                    remainingTop = start;
                }
            }

            // El remanente se reparte en pasos iguales.
            if (pattern.RemainderSpacing > Tolerance && remainingTop - elevation > Tolerance)
            {
                // The gap between the bottom and mirrored zones gets floor(gap / spacing) ties,
                // the first one spacing above the last bottom tie. Example: a gap of 1.0 at 0.25
                // gives 4 ties.
                int count = (int)Math.Floor((remainingTop - elevation) / pattern.RemainderSpacing);
                if (count > 0)
                {
                    runs.Add(new StirrupRun() { StartElevation = elevation + pattern.RemainderSpacing,
                        Count = count, Spacing = pattern.RemainderSpacing,
                        Label = Messages.BlUniformRemainder() });
                }
            }

            // Mirrored zones are added top-down, so the runs are sorted back into rising order.
            return runs.OrderBy(r => r.StartElevation).ToList();
        }

        /// <summary>
        /// Estribos, aceros longitudinales y amarres de un elemento de borde.
        /// </summary>
        private static BoundaryElementLayout BuildBoundaryElement(PlacaGeometry placa, PlacaNode node,
            BoundaryElementDefinition definition, double cover, double bodyBottom, double bodyTop,
            PlacaStackPosition position, LapDefinition lap)
        {
            // Returns null when the length is not positive, when no longitudinal bar is set, when
            // bars do not fit in the width, or when no usable leg direction exists.
            if (definition.Length <= Tolerance || definition.LongitudinalBarType == null) return null;

            IReadOnlyList<XYZ> legs = node.LegDirections.Count > 0
                ? node.LegDirections : new[] { node.Inward };

            double tieDiameter = definition.TieBarType?.BarModelDiameter ?? 0.0;
            double barDiameter = definition.LongitudinalBarType.BarModelDiameter;
            // inner is half the node width, and the offsets are measured from the face. Example:
            // width 0.8, cover 0.13, tie 0.03 and bar 0.06 give tieFromCenter 0.255 and
            // barFromCenter 0.21.
            double inner = node.Width / 2.0;
            double tieOffset = cover + tieDiameter * 0.5;
            double barOffset = cover + tieDiameter + barDiameter * 0.5;
            double tieFromCenter = inner - tieOffset;
            double barFromCenter = inner - barOffset;
            if (tieFromCenter <= Tolerance || barFromCenter <= Tolerance) return null;

            var tieLoops = new List<TieLoopLayout>();
            var barPositions = new List<XYZ>();
            var crossTies = new List<CrossTieLayout>();
            double barSpacing = 0.0;
            // Builds one rectangular tie loop per distinct axis. Legs lying along the same line
            // share a single loop.
            foreach (XYZ u in UniqueDirections(legs))
            {
                XYZ perpendicular = new XYZ(-u.Y, u.X, 0.0);
                // opposite is true when some leg points along u, and adjacent when some leg points
                // against u.
                bool opposite = legs.Any(f => f.Normalize().DotProduct(u) > 0.9);
                bool adjacent = legs.Any(f => f.Normalize().DotProduct(u) < -0.9);

                XYZ tieCenter;
                XYZ adjacentCenter;
                // At a free end (on the end face, u pointing in) the loop runs forward along u from tieOffset to Length.
                // At other nodes each end extends by Length when a leg lies that way; otherwise it
                // stops a tieOffset short of the node's half width.
                if (node.Kind == PlacaNodeKind.FreeEnd)
                {
                    tieCenter = node.Position + u * tieOffset;
                    adjacentCenter = node.Position + u * definition.Length;
                }
                else
                {
                    double oppositeCap = adjacent ? definition.Length : inner - tieOffset;
                    double adjacentCap = opposite ? definition.Length : inner - tieOffset;
                    tieCenter = node.Position - u * oppositeCap;
                    adjacentCenter = node.Position + u * adjacentCap;
                }
                tieLoops.Add(new TieLoopLayout()
                {
                    Corners = new[]
                    {
                        tieCenter - perpendicular * tieFromCenter,
                        adjacentCenter - perpendicular * tieFromCenter,
                        adjacentCenter + perpendicular * tieFromCenter,
                        tieCenter + perpendicular * tieFromCenter
                    },
                    Axis = u
                });

                // End bars sit inside the tie line by half a tie plus half a bar diameter.
                // Example: with tie 0.03 and bar 0.06, the inset is 0.045.
                double inset = barOffset - tieOffset;
                XYZ barStart = tieCenter + u * inset;
                XYZ barEnd = adjacentCenter - u * inset;

                if (barStart.DistanceTo(barEnd) > Tolerance)
                {
                    // BarsPerFace counts only the intermediate bars, and the two end bars are
                    // added to it. Each position places a pair of bars, one on each face. Example:
                    // BarsPerFace 2 gives fractions 0, 1/3, 2/3 and 1, so 8 bars.
                    int barsPerFace = Math.Max(0, definition.BarsPerFace) + 2;

                    for (int i = 0; i < barsPerFace; i++)
                    {
                        double fraction = barsPerFace == 1 ? 0.0 : (double)i / (barsPerFace - 1);
                        XYZ along = barStart + (barEnd - barStart) * fraction;
                        barPositions.Add(along + perpendicular * barFromCenter);
                        barPositions.Add(along - perpendicular * barFromCenter);

                        // Cross-ties go only at intermediate positions and span from one face bar
                        // to the other.
                        if (definition.UseCrossTies && i != 0 && i != barsPerFace - 1)
                        {
                            crossTies.Add(new CrossTieLayout()
                            {
                                Start = along + perpendicular * barFromCenter,
                                End = along - perpendicular * barFromCenter,
                                Axis = u
                            });
                        }
                    }

                    // The supported spacing is the gap between neighbouring positions when
                    // cross-ties are used, and the whole end-to-end length otherwise. The largest
                    // value over all axes is kept. Example: a length of 0.9 with 4 positions gives
                    // 0.3.
                    double segment = barStart.DistanceTo(barEnd) / Math.Max(1, barsPerFace - 1);
                    double supported = definition.UseCrossTies ? segment : barStart.DistanceTo(barEnd);
                    barSpacing = Math.Max(barSpacing, supported);
                }
            }

            if (tieLoops.Count == 0) return null;

            // The tie spacing falls back to 10 cm when none is set.
            double tieSpacing = definition.TieSpacing > Tolerance ? definition.TieSpacing : Units.CmToFeet(10.0);
            IReadOnlyList<StirrupRun> tieRuns = BuildTieSchedule(bodyBottom, bodyTop, definition, tieSpacing);

            // Boundary bars follow the same lap rule as the distributed bars, but with the
            // longitudinal bar type.
            double boundaryLap = position.IsTop ? 0.0 : lap.LengthFor(definition.LongitudinalBarType);
            double barTop = position.IsTop ? bodyTop : placa.TopElevation + boundaryLap;

            return new BoundaryElementLayout()
            {
                NodeIndex = node.Index,
                Kind = node.Kind,
                TieLoops = tieLoops,
                BarPositions = Deduplicate(barPositions, barDiameter > Tolerance ? barDiameter : Units.CmToFeet(1.0)),
                BarBottom = bodyBottom,
                BarTop = barTop,
                LapLength = boundaryLap,
                TieSpacing = tieSpacing,
                TieRuns = tieRuns,
                CrossTies = crossTies,
                SupportedBarSpacing = barSpacing
            };
        }

        /// <summary>
        /// Normalises each leg and skips zero-length ones. A direction whose dot product with one
        /// already kept has magnitude 0.9 or more counts as the same axis, in either sense, and the
        /// first one seen wins.
        /// </summary>
        private static IReadOnlyList<XYZ> UniqueDirections(IReadOnlyList<XYZ> legs)
        {
            var result = new List<XYZ>();
            foreach (XYZ raw in legs)
            {
                if (raw.GetLength() < Tolerance) continue;
                XYZ u = raw.Normalize();
                if (result.All(r => Math.Abs(u.DotProduct(r)) < 0.9)) result.Add(u);
            }
            return result;
        }

        /// <summary>
        /// Even-odd ray cast toward +X: each edge that straddles the point's Y and crosses to its
        /// right toggles the result. Horizontal edges fail the straddle test, so their zero Y span
        /// is never divided by. Points exactly on an edge can fall either way.
        /// </summary>
        public static bool IsInsideLoop(IReadOnlyList<XYZ> loop, XYZ point)
        {
            bool inside = false;
            int n = loop.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                if ((loop[i].Y > point.Y) != (loop[j].Y > point.Y) &&
                    point.X < (loop[j].X - loop[i].X) * (point.Y - loop[i].Y) /
                              (loop[j].Y - loop[i].Y) + loop[i].X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        // ------------------------------------------------------------------ chequeo de código

        private static IReadOnlyList<CodeCheck> EvaluateCodeChecks(
            PlacaGeometry placa,
            PlacaRebarDefinition definition,
            IReadOnlyList<VerticalBarPlacement> verticalBars,
            IReadOnlyList<BoundaryElementLayout> boundaryElements)
        {
            var limits = definition.Limits;
            var checks = new List<CodeCheck>();

            if (definition.Vertical.Enabled)
            {
                // Only bars outside boundary elements count. The ratio is their count times the
                // bar area over the section area. Example: 30 bars of 0.00136 over 6.0 give
                // 0.0068.
                int coreCount = verticalBars.Count(f => !f.InBoundaryElement);
                double coreArea = coreCount * definition.Vertical.BarArea;
                double verticalRatio = placa.SectionArea > Tolerance
                    ? coreArea / placa.SectionArea : 0.0;
                checks.Add(new CodeCheck()
                {
                    Title = Messages.CodeVertical(),
                    Required = string.Format(Messages.UnitFraction(), limits.MinVerticalRatio),
                    Achieved = string.Format(Messages.CodeVerticalAchieved(), verticalRatio, coreCount),
                    Passes = verticalRatio >= limits.MinVerticalRatio
                });
            }

            if (definition.Horizontal.Enabled && definition.Horizontal.Spacing > Tolerance)
            {
                // The ratio counts two curtains: 2·A / s per unit height, divided by the
                // thickness. Example: A 0.00136, s 0.82 and t 0.66 give about 0.00503.
                double areaPerLength = 2.0 * definition.Horizontal.BarArea / definition.Horizontal.Spacing;
                double horizontalRatio = placa.Thickness > Tolerance
                    ? areaPerLength / placa.Thickness : 0.0;
                checks.Add(new CodeCheck()
                {
                    Title = Messages.CodeHorizontal(),
                    Required = string.Format(Messages.UnitFraction(), limits.MinHorizontalRatio),
                    Achieved = string.Format(Messages.UnitFraction(), horizontalRatio),
                    Passes = horizontalRatio >= limits.MinHorizontalRatio
                });
            }

            // The maximum spacing depends on the thickness. The required text shows both this
            // value and the absolute limit, but the checks compare only against maximumSpacing.
            double maximumSpacing = limits.MaxSpacingFor(placa.Thickness);
            string spacingRequired = string.Format(Messages.CodeSpacingRequired(),
                Units.FeetToCm(maximumSpacing), Units.FeetToCm(limits.MaxSpacingAbsolute));

            if (definition.Vertical.Enabled)
            {
                checks.Add(new CodeCheck()
                {
                    Title = Messages.CodeVerticalSpacing(),
                    Required = spacingRequired,
                    Achieved = string.Format(Messages.CodeSpacingAchieved(),
                        Units.FeetToCm(definition.Vertical.Spacing)),
                    Passes = definition.Vertical.Spacing <= maximumSpacing + Tolerance
                });
            }

            if (definition.Horizontal.Enabled)
            {
                checks.Add(new CodeCheck()
                {
                    Title = Messages.CodeHorizontalSpacing(),
                    Required = spacingRequired,
                    Achieved = string.Format(Messages.CodeSpacingAchieved(),
                        Units.FeetToCm(definition.Horizontal.Spacing)),
                    Passes = definition.Horizontal.Spacing <= maximumSpacing + Tolerance
                });
            }

            // This check always passes and only reports whether two curtains are required.
            bool twoCurtains = definition.RequiresTwoCurtains(placa.Thickness);
            checks.Add(new CodeCheck()
            {
                Title = Messages.CodeCurtains(),
                Required = twoCurtains
                    ? string.Format(Messages.CodeCurtainsTwo(), Units.FeetToCm(limits.TwoCurtainThickness))
                    : Messages.CodeCurtainsOneAllowed(),
                Achieved = Messages.CodeCurtainsAchieved(),
                Passes = true
            });

            foreach (BoundaryElementLayout layout in boundaryElements)
            {
                BoundaryElementDefinition def = definition.For(layout.NodeIndex);
                if (def == null) continue;

                // With more than one run, remainder runs are left out of the governing spacing. If
                // nothing is left, or there are no runs, the defined tie spacing is used. Node
                // numbers are shown one-based.
                IEnumerable<StirrupRun> governingRuns = layout.TieRuns.Count <= 1
                    ? layout.TieRuns : layout.TieRuns.Where(r => r.Label != Messages.BlUniformRemainder());
                double worst = governingRuns.Any()
                    ? governingRuns.Max(r => r.Spacing) : def.TieSpacing;
                checks.Add(new CodeCheck()
                {
                    Title = string.Format(Messages.CodeBoundaryTies(), layout.NodeIndex + 1),
                    Required = string.Format(Messages.CodeBoundaryTiesRequired(),
                        Units.FeetToCm(limits.MaxTieSpacingInBoundary)),
                    Achieved = string.Format(Messages.CodeBoundaryTiesAchieved(), Units.FeetToCm(worst), layout.DescribeSchedule(), layout.TieCount, layout.BarPositions.Count),
                    Passes = worst <= limits.MaxTieSpacingInBoundary + Tolerance
                });

                // Compares the largest unsupported span from BuildBoundaryElement with the limit.
                // The cross-tie counts are shown only when cross-ties are in use.
                checks.Add(new CodeCheck()
                {
                    Title = string.Format(Messages.CodeSupportedBars(), layout.NodeIndex + 1),
                    Required = string.Format(Messages.CodeSupportedBarsRequired(), Units.FeetToCm(limits.MaxSupportedBarSpacing)),
                    Achieved = string.Format(Messages.CodeSupportedAchieved(),
                        Units.FeetToCm(layout.SupportedBarSpacing),
                        def.UseCrossTies
                            ? string.Format(Messages.CodeCrossTies(), layout.CrossTies.Count, layout.CrossTieCount) : Messages.CodeNoCrossTies()),
                    Passes = layout.SupportedBarSpacing <= limits.MaxSupportedBarSpacing + Tolerance
                });
            }

            return checks;
        }
    }
}
