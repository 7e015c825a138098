/*
 * Prepares foundation-plan annotation: it reads slab top faces and footing geometry, picks where
 * labels go, derives footing sizes and type marks, groups each host's horizontal bars into layers
 * and writes text notes and detail lines into a plan view. The geometry helpers yield faces and a
 * FoundationFrame whose centre and axes are reused by BuildRebarLayers to classify bars and by
 * PlaceRebarLabels to place notes. Revit lengths arrive in internal feet and are divided by
 * 3.2808… to get metres before rounding or formatting. The creation helpers swallow exceptions, so
 * one failed note or line leaves a gap instead of aborting the rest.
 */
using System;
using System.Globalization;

using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Autodesk.Revit.DB;
using MelteLor.Comun;

namespace MelteLor.Documentacion
{
    public partial class PlantaCimentacionCommand : ComandoSeguro
    {
        /// <summary>
        /// Invariant culture with up to two decimals: 1.5 gives "1.5", 2.0 gives "2", 0.125 gives
        /// "0.13".
        /// </summary>
        private static string FormatNumber(double n) => n.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// Magnitudes under 0.005 print as a plain "0", so rounding noise never reaches the
        /// drawing.
        /// </summary>
        private static string FormatDimension(double n) => Math.Abs(n) < 0.005 ? "0" : n.ToString("0.##", Inv);
        /// <summary>
        /// True when a P followed by a digit 1–9 appears anywhere, e.g. "2P3" or "P1".
        /// </summary>
        private static bool MatchesPattern(string n) => Regex.IsMatch(n, @"P[1-9]");
        /// <summary>
        /// Rewrites digit-P-digit at a word end as digit+digit: "2P3" becomes "2+3", while a "P3"
        /// with no digit before it is kept.
        /// </summary>
        private static string ReplacePattern(string n) => Regex.Replace(n, @"(\d)P([1-9]\b)", "$1+$2");

        private static PlanarFace GetLargestTopFace(Floor n)
        {
            try
            {
                // Top faces are resolved to geometry, non-planar ones dropped and the largest area
                // taken; null when none exist or any call throws.
                return HostObjectUtils.GetTopFaces(n).Select(n.GetGeometryObjectFromReference).OfType<PlanarFace>().OrderByDescending((PlanarFace o) => o.Area).FirstOrDefault();
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Succeeds only for a face bounded by one loop of exactly four straight, mutually
        /// perpendicular edges; holes, arcs or other edge counts give null. LA is the first edge's
        /// length, LB the adjacent edge's, and Longitudinal is the first edge's horizontal
        /// direction.
        /// </summary>
        private static (double LA, double LB, XYZ Longitudinal)? GetRectangularFaceInfo(PlanarFace n)
        {
            if (n.EdgeLoops.Size != 1)
            {
                return null;
            }

            List<Line> o = new List<Line>();
            foreach (object item in n.EdgeLoops[0])
            {
                Line line = ((Edge)item).AsCurve() as Line;
                if (line == null)
                {
                    return null;
                }

                o.Add(line);
            }

            if (o.Count != 4)
            {
                return null;
            }

            for (int i = 0; i < 4; i++)
            {
                // A dot product above 0.02 between consecutive edge directions means that corner
                // is more than about 1.1° away from square.
                if (Math.Abs(o[i].Direction.DotProduct(o[(i + 1) % 4].Direction)) > 0.02)
                {
                    return null;
                }
            }

            XYZ xYZ = new XYZ(o[0].Direction.X, o[0].Direction.Y, 0.0);
            // A vertical first edge has no horizontal direction to report.
            if (xYZ.GetLength() < 1E-09)
            {
                return null;
            }

            return (LA: o[0].Length, LB: o[1].Length, Longitudinal: xYZ.Normalize());
        }

        /// <summary>
        /// Chooses the point on the face with the most clearance from its edges, sampled on a grid
        /// over box o, and returns it at elevation p; with no face, the box centre is returned. The
        /// face, edge curves, q and r travel together in the context used by the on-face and
        /// edge-distance helpers.
        /// </summary>
        private static XYZ FindLabelPoint(PlanarFace n, BoundingBoxXYZ o, double p, List<Curve> q, List<BoundingBoxXYZ> r)
        {
            EdgeContext context = default;
            context.cara = n;
            context.ejes = q;
            context.columnas = r;
            XYZ xYZ = (o.Min + o.Max) / 2.0;
            if (n == null)
            {
                return new XYZ(xYZ.X, xYZ.Y, p);
            }

            context.ZCoord = n.Origin.Z;
            context.bordes = new List<Curve>();
            foreach (object current in n.EdgeLoops)
            {
                EdgeArray edgeArray = (EdgeArray)current;
                foreach (object current2 in edgeArray)
                {
                    Edge edge = (Edge)current2;
                    context.bordes.Add(edge.AsCurve());
                }
            }

            // Candidates are flattened to Z = 0, with the box centre tried first.
            List<XYZ> list = new List<XYZ> { new XYZ(xYZ.X, xYZ.Y, 0.0) };
            // Each side is split into 14 steps and i, j run 1..13, giving 169 interior points; the
            // box boundary itself is never sampled.
            double num = (o.Max.X - o.Min.X) / 14.0;
            double num2 = (o.Max.Y - o.Min.Y) / 14.0;
            for (int i = 1; i < 14; i++)
            {
                for (int j = 1; j < 14; j++)
                {
                    list.Add(new XYZ(o.Min.X + ((double)i * num), o.Min.Y + ((double)j * num2), 0.0));
                }
            }

            XYZ xYZ2 = null;
            double num3 = -1.0;
            double num4 = double.MaxValue;
            foreach (XYZ item in list)
            {
                if (!IsPointOnFace(item, ref context))
                {
                    continue;
                }

                double z = DistanceToNearestEdge(item, ref context);
                // Clearance is rounded to whole centimetres in metres, so 0.4512 m and 0.4498 m
                // both become 0.45 and tie; the tie is then won by the point nearer the centre.
                double num5 = Math.Round(z / FeetPerMetre, 2);
                double num6 = item.DistanceTo(new XYZ(xYZ.X, xYZ.Y, 0.0));
                if (num5 > num3 + 1E-06 || (Math.Abs(num5 - num3) <= 1E-06 && num6 < num4))
                {
                    num3 = num5;
                    num4 = num6;
                    xYZ2 = item;
                }
            }

            // When no grid point lies on the face, the box centre is used.
            XYZ xYZ3 = xYZ2 ?? xYZ;
            return new XYZ(xYZ3.X, xYZ3.Y, p);
        }

        private static List<XYZ> GetGeometryPoints(Element n)
        {
            PointCollector collector = default;
            // The list is created here and filled through the struct passed by reference.
            collector.Points = new List<XYZ>();
            CollectSolidPoints(n.get_Geometry(new Options
            {
                DetailLevel = ViewDetailLevel.Fine
            }), ref collector);
            return collector.Points;
        }

        /// <summary>
        /// Only four corners are returned: min, max, and the two XY-mixed corners at min Z, not all
        /// eight of the box.
        /// </summary>
        private static IEnumerable<XYZ> GetBoxCorners(BoundingBoxXYZ n)
        {
            XYZ min = n.Min;
            XYZ max = n.Max;
            return new XYZ[4]
            {
                min,
                max,
                new XYZ(min.X, max.Y, min.Z),
                new XYZ(max.X, min.Y, min.Z)
            };
        }

        /// <summary>
        /// Uses the location point when there is one; elements located by a curve fall back to the
        /// centre of their model bounding box.
        /// </summary>
        private static XYZ GetElementCenter(Element n)
        {
            if (n.Location is LocationPoint locationPoint)
            {
                return locationPoint.Point;
            }

            BoundingBoxXYZ boundingBoxXYZ = n.get_BoundingBox(null);
            return (boundingBoxXYZ.Min + boundingBoxXYZ.Max) / 2.0;
        }

        /// <summary>
        /// Builds a plan frame from local extents o..p in X and q..r in Y of transform n, with the
        /// centre mapped to world and flattened. AxisX is the transform's horizontal X, flipped to
        /// point toward +X (or +Y when along Y), so (-0.6, 0.8) becomes (0.6, -0.8); AxisY is Z ×
        /// AxisX. Heights come from box s.
        /// </summary>
        private static FoundationFrame CreateSlabFrame(Transform n, double o, double p, double q, double r, BoundingBoxXYZ s)
        {
            XYZ xYZ = n.OfPoint(new XYZ((o + p) / 2.0, (q + r) / 2.0, 0.0));
            XYZ xYZ2 = new XYZ(n.BasisX.X, n.BasisX.Y, 0.0);
            xYZ2 = ((xYZ2.GetLength() < 1E-09) ? XYZ.BasisX : xYZ2.Normalize());
            if (xYZ2.X < -1E-06 || (Math.Abs(xYZ2.X) <= 1E-06 && xYZ2.Y < 0.0))
            {
                xYZ2 = xYZ2.Negate();
            }

            return new FoundationFrame(new XYZ(xYZ.X, xYZ.Y, 0.0), xYZ2, XYZ.BasisZ.CrossProduct(xYZ2), p - o, r - q, s.Min.Z, s.Max.Z);
        }

        private static (double DiamCm, double AnchoCm) GetFootingDimensions(FamilyInstance n)
        {
            BoundingBoxXYZ boundingBoxXYZ = n.get_BoundingBox(null);
            // The second value is the box height in centimetres, returned as AnchoCm.
            double item = Math.Round((boundingBoxXYZ.Max.Z - boundingBoxXYZ.Min.Z) / FeetPerMetre * 100.0);
            if (n.Location is LocationCurve locationCurve && locationCurve.Curve is Line line)
            {
                // Horizontal normal to the location line; the width across the line is the spread
                // of box corners projected onto it.
                XYZ n2 = new XYZ(0.0 - line.Direction.Y, line.Direction.X, 0.0).Normalize();
                // The maximum is taken over six corners but the minimum over four.
                double num1 = GetBoxCorners(boundingBoxXYZ).Concat(new XYZ[2]
                {
                    new XYZ(boundingBoxXYZ.Max.X, boundingBoxXYZ.Max.Y, boundingBoxXYZ.Min.Z),
                    new XYZ(boundingBoxXYZ.Min.X, boundingBoxXYZ.Min.Y, boundingBoxXYZ.Max.Z)
                }).Select(o => o.DotProduct(n2)).DefaultIfEmpty(0.0).Max() - GetBoxCorners(boundingBoxXYZ).Select(o => o.DotProduct(n2)).Min();
                // A diameter on the type takes precedence, the first parameter name winning when
                // both exist.
                Autodesk.Revit.DB.Parameter parameter = n.Symbol.LookupParameter("PSC_DIAM") ?? n.Symbol.LookupParameter("PSC_PBD_DIAM");
                double diaPies = (parameter == null) ? 0.0 : parameter.AsDouble();
                double num2 = diaPies / FeetPerMetre * 100.0;
                // Without a positive diameter, the cross-line extent in cm is used, capped at 200;
                // e.g. 2.5 ft gives 76.2, rounded to 76.
                return (num2 > 0.0) ? (Math.Round(num2), item) : (Math.Round(Math.Min(num1 / FeetPerMetre * 100.0, 200.0)), item);
            }

            // Elements not located by a line use the smaller plan side of their box, in
            // centimetres.
            return (Math.Round(Math.Min(boundingBoxXYZ.Max.X - boundingBoxXYZ.Min.X, boundingBoxXYZ.Max.Y - boundingBoxXYZ.Min.Y) / FeetPerMetre * 100.0), item);
        }

        /// <summary>
        /// Existing non-empty Mark values are kept; unmarked items are grouped by clave, biggest
        /// groups first and then by the key's third value descending, and each group gets o + "A" +
        /// the next unused number, compared case-insensitively. With o = "Z" and marks "ZA1" and
        /// "za3", three groups receive ZA2, ZA4 and ZA5.
        /// </summary>
        private static Dictionary<ElementId, string> AssignTypeMarks<T>(List<T> n, Func<T, (double, double, double)> clave, string o, Func<T, Element> p)
        {
            Dictionary<ElementId, string> dictionary = new Dictionary<ElementId, string>();
            List<T> list = new List<T>();
            foreach (T item in n)
            {
                string text = p(item).get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()?.Trim() ?? "";
                if (text.Length > 0)
                {
                    dictionary[p(item).Id] = text;
                }
                else
                {
                    list.Add(item);
                }
            }

            // Built once from the kept marks; generated marks cannot collide with each other
            // because num only grows.
            HashSet<string> hashSet = dictionary.Values.ToHashSet(StringComparer.OrdinalIgnoreCase);
            int num = 1;
            foreach (IGrouping<(double, double, double), T> item2 in from grupo in list.GroupBy(clave)
                                                                     orderby grupo.Count() descending, grupo.Key.Item3 descending
                                                                     select grupo)
            {
                while (hashSet.Contains(string.Format(CultureInfo.InvariantCulture, "{0}A{1}", o, num)))
                {
                    num++;
                }

                foreach (T item3 in item2)
                {
                    dictionary[p(item3).Id] = string.Format(CultureInfo.InvariantCulture, "{0}A{1}", o, num);
                }

                num++;
            }

            return dictionary;
        }

        private static void CreateTextNote(Autodesk.Revit.DB.Document n, View o, XYZ p, string q, ElementId r, VerticalTextAlignment s, double t = 0.0, HorizontalTextAlignment u = HorizontalTextAlignment.Center)
        {
            try
            {
                // Rotation t is in radians; if creation throws, the note is simply missing.
                TextNoteOptions options = new TextNoteOptions(r)
                {
                    HorizontalAlignment = u,
                    VerticalAlignment = s,
                    Rotation = t
                };
                TextNote.Create(n, o.Id, p, q, options);
            }
            catch (Exception)
            {
            }
        }

        private static void CreateDetailLine(Autodesk.Revit.DB.Document n, View o, XYZ p, XYZ q)
        {
            // Endpoints closer than 0.001 ft produce no line.
            if (p.DistanceTo(q) < 0.001)
            {
                return;
            }

            try
            {
                n.Create.NewDetailCurve(o, Line.CreateBound(p, q));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Folds a direction's angle into roughly (-π/2, π/2] so rotated text reads left to right;
        /// direction (-1, 0) gives π, which becomes 0. The limits sit 1e-6 past ±π/2 to absorb
        /// rounding.
        /// </summary>
        private static double NormalizeAngle(XYZ n)
        {
            double num = Math.Atan2(n.Y, n.X);
            if (num > 1.5707973267948965)
            {
                num -= Math.PI;
            }
            else if (num <= -1.5707953267948966)
            {
                num += Math.PI;
            }

            return num;
        }

        /// <summary>
        /// Per column record with rebar on its host, skips stirrups and steep bars, then keys each
        /// bar by direction (0 nearer AxisX, 1 nearer AxisY), whether its midpoint is above the
        /// footing mid-height, and formatted diameter. Each key collects the bars' offsets across
        /// their direction; hosts with no qualifying bars get no entry.
        /// </summary>
        private static Dictionary<ElementId, List<GridLabel>> BuildRebarLayers(List<ColumnRecord> n, Dictionary<ElementId, List<Element>> o)
        {
            Dictionary<ElementId, List<GridLabel>> dictionary = new Dictionary<ElementId, List<GridLabel>>();
            foreach (ColumnRecord item in n)
            {
                if (!o.TryGetValue(item.Host.Id, out List<Element> value))
                {
                    continue;
                }

                double num = (item.Frame.Zmin + item.Frame.TopZ) / 2.0;
                Dictionary<(int, bool, string), List<double>> dictionary2 = new Dictionary<(int, bool, string), List<double>>();
                foreach (Element item2 in value)
                {
                    foreach (global::Geometry.RebarPositionTools.BarPosition item3 in global::Geometry.RebarPositionTools.EnumerateBarPositions(item2))
                    {
                        if (item3.Estribo)
                        {
                            continue;
                        }

                        Line line = global::Geometry.RebarPositionTools.GetLongestCenterline(item3);
                        // A vertical direction component above 0.3 means a slope steeper than
                        // about 17°.
                        if (line == null || Math.Abs(line.Direction.Z) > 0.3)
                        {
                            continue;
                        }

                        XYZ xYZ = new XYZ(line.Direction.X, line.Direction.Y, 0.0);
                        if (!(xYZ.GetLength() < 1E-09))
                        {
                            xYZ = xYZ.Normalize();
                            int num2 = (Math.Abs(xYZ.DotProduct(item.Frame.AxisX)) >= Math.Abs(xYZ.DotProduct(item.Frame.AxisY))) ? 0 : 1;
                            XYZ p = line.Evaluate(0.5, normalized: true);
                            // Nominal diameter is preferred, model diameter otherwise.
                            double num3 = ((item3.Tipo.BarNominalDiameter > 0.0) ? item3.Tipo.BarNominalDiameter : item3.Tipo.BarModelDiameter);
                            (int, bool, string) key = (num2, p.Z > num, MelteLor.Instalaciones.RotulosRedCommand.FormatDiameter(num3));
                            if (!dictionary2.TryGetValue(key, out var value2))
                            {
                                value2 = (dictionary2[key] = new List<double>());
                            }

                            // Offset is measured along the other axis, so the gaps between
                            // parallel bars of one layer give their spacing.
                            value2.Add((p - item.Frame.Centro).DotProduct((num2 == 0) ? item.Frame.AxisY : item.Frame.AxisX));
                        }
                    }
                }

                List<GridLabel> list = new List<GridLabel>();
                // Sorted by direction, then bottom layer before top since false sorts first.
                foreach (var item4 in from kv in dictionary2
                                      orderby kv.Key.Item1, kv.Key.Item2
                                      select kv)
                {
                    List<double> list2 = item4.Value.OrderBy((double v) => v).ToList();
                    List<double> list3 = new List<double>();
                    for (int i = 1; i < list2.Count; i++)
                    {
                        // Gaps of 5 mm or less count as the same bar position and are ignored.
                        if (list2[i] - list2[i - 1] > 0.016404199475065617)
                        {
                            list3.Add(list2[i] - list2[i - 1]);
                        }
                    }

                    // No usable gaps gives "MR" + diameter; otherwise the median gap in metres,
                    // e.g. offsets 0, 0.656, 1.312 ft give gaps of 0.656 ft and "@0.2".
                    string text = ((list3.Count == 0) ? ("MR " + item4.Key.Item3) : ("E" + item4.Key.Item3 + "@" + FormatNumber(ElevacionesCommand.Median(list3) / FeetPerMetre)));
                    list.Add(new GridLabel(item4.Key.Item1, item4.Key.Item2, text));
                }

                if (list.Count > 0)
                {
                    dictionary[item.Host.Id] = list;
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Writes one multi-line note per direction, rotated along that direction and shifted from
        /// the centre toward -perpendicular, near the edge but no closer than halfway.
        /// </summary>
        private static void PlaceRebarLabels(Autodesk.Revit.DB.Document n, ViewPlan o, ColumnRecord p, List<GridLabel> q, ElementId r, int s, double t)
        {
            bool dosCapas = q.Any((GridLabel c) => !c.Superior) && q.Any((GridLabel c) => c.Superior);
            // Line height is 2 mm on paper scaled by view scale s, in feet.
            double num = 0.006561679790026247 * s;
            for (int i = 0; i < 2; i++)
            {
                List<string> list = (from c in q
                                     where c.Axis == i
                                     orderby !c.Superior
                                     select ComposeText(c, dosCapas)).ToList();
                if (list.Count == 0)
                {
                    continue;
                }

                XYZ p2 = ((i == 0) ? p.Frame.AxisX : p.Frame.AxisY);
                XYZ xYZ = ((i == 0) ? p.Frame.AxisY : p.Frame.AxisX);
                double num2 = ((i == 0) ? p.Frame.SizeY : p.Frame.SizeX) / 2.0;
                // With half size 1.0 ft, two lines and scale 50, num is 0.328 and 1.0 - 2.3 ×
                // 0.328 = 0.245, clamped up to 0.5.
                double num3 = num2 - (0.85 * (double)list.Count + 0.6) * num;
                if (num3 < num2 / 2.0)
                {
                    num3 = num2 / 2.0;
                }

                XYZ xYZ2 = p.Frame.Centro - xYZ * num3;
                CreateTextNote(n, o, new XYZ(xYZ2.X, xYZ2.Y, t), string.Join("\n", list), r, VerticalTextAlignment.Middle, NormalizeAngle(p2));
            }
        }

        private static string ComposeText(GridLabel n, bool dosCapas)
        {
            // "(S1)" is appended only to top lines when both layers exist.
            string text = (n.Superior ? "Sup" : "Inf") + " " + n.Texto;
            if (dosCapas && n.Superior)
            {
                text += " (S1)";
            }

            return text;
        }

        /// <summary>
        /// Without labels, a fixed single note is returned. Otherwise, for bottom then top, texts
        /// along axis n and across it are compared; equal texts merge into one note for both
        /// directions, else each non-empty side gets its own note.
        /// </summary>
        private static List<string> BuildReinforcementNotes(List<GridLabel> ml, int n)
        {
            List<string> list = new List<string>();
            if (ml == null || ml.Count == 0)
            {
                list.Add("CIMENT. NERVADA POR FUNDIR");
                return list;
            }

            bool[] array = new bool[] { false, true };
            for (int i = 0; i < array.Length; i++)
            {
                bool sup = array[i];
                string arg = (sup ? "SUPERIOR" : "INFERIOR");
                string text = string.Join(" · ", ml.Where((GridLabel c) => c.Axis == n && c.Superior == sup).Select((GridLabel c) => c.Texto));
                string text2 = string.Join(" · ", ml.Where((GridLabel c) => c.Axis != n && c.Superior == sup).Select((GridLabel c) => c.Texto));
                if (text.Length == 0 && text2.Length == 0)
                {
                    continue;
                }

                if (text == text2)
                {
                    list.Add($"ARMADURA {arg}: {text} (ambas direcciones)");
                    continue;
                }

                if (text.Length > 0)
                {
                    list.Add($"ARMADURA {arg}: {text} (paralela a la línea)");
                }

                if (text2.Length > 0)
                {
                    list.Add($"ARMADURA {arg}: {text2} (perpendicular a la línea)");
                }
            }

            return list;
        }
    }
}
