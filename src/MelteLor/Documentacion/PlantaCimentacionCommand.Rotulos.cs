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
        private static string FormatNumber(double valor) => valor.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// Magnitudes under 0.005 print as a plain "0", so rounding noise never reaches the
        /// drawing.
        /// </summary>
        private static string FormatDimension(double valor) => Math.Abs(valor) < 0.005 ? "0" : valor.ToString("0.##", Inv);
        /// <summary>
        /// True when a P followed by a digit 1–9 appears anywhere, e.g. "2P3" or "P1".
        /// </summary>
        private static bool MatchesPattern(string texto) => Regex.IsMatch(texto, @"P[1-9]");
        /// <summary>
        /// Rewrites digit-P-digit at a word end as digit+digit: "2P3" becomes "2+3", while a "P3"
        /// with no digit before it is kept.
        /// </summary>
        private static string ReplacePattern(string texto) => Regex.Replace(texto, @"(\d)P([1-9]\b)", "$1+$2");

        private static PlanarFace GetLargestTopFace(Floor losa)
        {
            try
            {
                // Top faces are resolved to geometry, non-planar ones dropped and the largest area
                // taken; null when none exist or any call throws.
                return HostObjectUtils.GetTopFaces(losa).Select(losa.GetGeometryObjectFromReference).OfType<PlanarFace>().OrderByDescending((PlanarFace o) => o.Area).FirstOrDefault();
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
        private static (double LA, double LB, XYZ Longitudinal)? GetRectangularFaceInfo(PlanarFace cara)
        {
            if (cara.EdgeLoops.Size != 1)
            {
                return null;
            }

            List<Line> o = new List<Line>();
            foreach (object item in cara.EdgeLoops[0])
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
        /// over box caja, and returns it at elevation cota; with no face, the box centre is returned. The
        /// face, edge curves, ejes and columnas travel together in the context used by the on-face and
        /// edge-distance helpers.
        /// </summary>
        private static XYZ FindLabelPoint(PlanarFace cara, BoundingBoxXYZ caja, double cota, List<Curve> ejes, List<BoundingBoxXYZ> columnas)
        {
            EdgeContext context = default;
            context.cara = cara;
            context.ejes = ejes;
            context.columnas = columnas;
            XYZ xYZ = (caja.Min + caja.Max) / 2.0;
            if (cara == null)
            {
                return new XYZ(xYZ.X, xYZ.Y, cota);
            }

            context.ZCoord = cara.Origin.Z;
            context.bordes = new List<Curve>();
            foreach (object current in cara.EdgeLoops)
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
            double num = (caja.Max.X - caja.Min.X) / 14.0;
            double num2 = (caja.Max.Y - caja.Min.Y) / 14.0;
            for (int i = 1; i < 14; i++)
            {
                for (int j = 1; j < 14; j++)
                {
                    list.Add(new XYZ(caja.Min.X + ((double)i * num), caja.Min.Y + ((double)j * num2), 0.0));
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
            return new XYZ(xYZ3.X, xYZ3.Y, cota);
        }

        private static List<XYZ> GetGeometryPoints(Element elemento)
        {
            PointCollector collector = default;
            // The list is created here and filled through the struct passed by reference.
            collector.Points = new List<XYZ>();
            CollectSolidPoints(elemento.get_Geometry(new Options
            {
                DetailLevel = ViewDetailLevel.Fine
            }), ref collector);
            return collector.Points;
        }

        /// <summary>
        /// Only four corners are returned: min, max, and the two XY-mixed corners at min Z, not all
        /// eight of the box.
        /// </summary>
        private static IEnumerable<XYZ> GetBoxCorners(BoundingBoxXYZ caja)
        {
            XYZ min = caja.Min;
            XYZ max = caja.Max;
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
        private static XYZ GetElementCenter(Element elemento)
        {
            if (elemento.Location is LocationPoint locationPoint)
            {
                return locationPoint.Point;
            }

            BoundingBoxXYZ boundingBoxXYZ = elemento.get_BoundingBox(null);
            return (boundingBoxXYZ.Min + boundingBoxXYZ.Max) / 2.0;
        }

        /// <summary>
        /// Builds a plan frame from local extents xlo..xhi in X and ylo..yhi in Y of transform marco, with the
        /// centre mapped to world and flattened. AxisX is the transform's horizontal X, flipped to
        /// point toward +X (or +Y when along Y), so (-0.6, 0.8) becomes (0.6, -0.8); AxisY is Z ×
        /// AxisX. Heights come from box caja.
        /// </summary>
        private static FoundationFrame CreateSlabFrame(Transform marco, double xlo, double xhi, double ylo, double yhi, BoundingBoxXYZ caja)
        {
            XYZ xYZ = marco.OfPoint(new XYZ((xlo + xhi) / 2.0, (ylo + yhi) / 2.0, 0.0));
            XYZ xYZ2 = new XYZ(marco.BasisX.X, marco.BasisX.Y, 0.0);
            xYZ2 = ((xYZ2.GetLength() < 1E-09) ? XYZ.BasisX : xYZ2.Normalize());
            if (xYZ2.X < -1E-06 || (Math.Abs(xYZ2.X) <= 1E-06 && xYZ2.Y < 0.0))
            {
                xYZ2 = xYZ2.Negate();
            }

            return new FoundationFrame(new XYZ(xYZ.X, xYZ.Y, 0.0), xYZ2, XYZ.BasisZ.CrossProduct(xYZ2), xhi - xlo, yhi - ylo, caja.Min.Z, caja.Max.Z);
        }

        private static (double DiamCm, double AnchoCm) GetFootingDimensions(FamilyInstance instancia)
        {
            BoundingBoxXYZ boundingBoxXYZ = instancia.get_BoundingBox(null);
            // The second value is the box height in centimetres, returned as AnchoCm.
            double item = Math.Round((boundingBoxXYZ.Max.Z - boundingBoxXYZ.Min.Z) / FeetPerMetre * 100.0);
            if (instancia.Location is LocationCurve locationCurve && locationCurve.Curve is Line line)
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
                Autodesk.Revit.DB.Parameter parameter = instancia.Symbol.LookupParameter("PSC_DIAM") ?? instancia.Symbol.LookupParameter("PSC_PBD_DIAM");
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
        /// groups first and then by the key's third value descending, and each group gets prefijo + "A" +
        /// the next unused number, compared case-insensitively. With prefijo = "Z" and marks "ZA1" and
        /// "za3", three groups receive ZA2, ZA4 and ZA5.
        /// </summary>
        private static Dictionary<ElementId, string> AssignTypeMarks<T>(List<T> elementos, Func<T, (double, double, double)> clave, string prefijo, Func<T, Element> elementoDe)
        {
            Dictionary<ElementId, string> dictionary = new Dictionary<ElementId, string>();
            List<T> list = new List<T>();
            foreach (T item in elementos)
            {
                string text = elementoDe(item).get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()?.Trim() ?? "";
                if (text.Length > 0)
                {
                    dictionary[elementoDe(item).Id] = text;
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
                while (hashSet.Contains(string.Format(CultureInfo.InvariantCulture, "{0}A{1}", prefijo, num)))
                {
                    num++;
                }

                foreach (T item3 in item2)
                {
                    dictionary[elementoDe(item3).Id] = string.Format(CultureInfo.InvariantCulture, "{0}A{1}", prefijo, num);
                }

                num++;
            }

            return dictionary;
        }

        private static void CreateTextNote(Autodesk.Revit.DB.Document doc, View vista, XYZ punto, string texto, ElementId tipoTexto, VerticalTextAlignment vertical, double rotacion = 0.0, HorizontalTextAlignment horizontal = HorizontalTextAlignment.Center)
        {
            try
            {
                // rotacion is in radians; if creation throws, the note is simply missing.
                TextNoteOptions options = new TextNoteOptions(tipoTexto)
                {
                    HorizontalAlignment = horizontal,
                    VerticalAlignment = vertical,
                    Rotation = rotacion
                };
                TextNote.Create(doc, vista.Id, punto, texto, options);
            }
            catch (Exception)
            {
            }
        }

        private static void CreateDetailLine(Autodesk.Revit.DB.Document doc, View vista, XYZ inicio, XYZ fin)
        {
            // Endpoints closer than 0.001 ft produce no line.
            if (inicio.DistanceTo(fin) < 0.001)
            {
                return;
            }

            try
            {
                doc.Create.NewDetailCurve(vista, Line.CreateBound(inicio, fin));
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
        private static double NormalizeAngle(XYZ direccion)
        {
            double num = Math.Atan2(direccion.Y, direccion.X);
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
        private static Dictionary<ElementId, List<GridLabel>> BuildRebarLayers(List<ColumnRecord> zapatas, Dictionary<ElementId, List<Element>> porHost)
        {
            Dictionary<ElementId, List<GridLabel>> dictionary = new Dictionary<ElementId, List<GridLabel>>();
            foreach (ColumnRecord item in zapatas)
            {
                if (!porHost.TryGetValue(item.Host.Id, out List<Element> value))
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
        private static void PlaceRebarLabels(Autodesk.Revit.DB.Document doc, ViewPlan vista, ColumnRecord zapata, List<GridLabel> malla, ElementId tipoTexto, int escala, double cota)
        {
            bool dosCapas = malla.Any((GridLabel c) => !c.Superior) && malla.Any((GridLabel c) => c.Superior);
            // Line height is 2 mm on paper scaled by view scale escala, in feet.
            double num = 0.006561679790026247 * escala;
            for (int i = 0; i < 2; i++)
            {
                List<string> list = (from c in malla
                                     where c.Axis == i
                                     orderby !c.Superior
                                     select ComposeText(c, dosCapas)).ToList();
                if (list.Count == 0)
                {
                    continue;
                }

                XYZ p2 = ((i == 0) ? zapata.Frame.AxisX : zapata.Frame.AxisY);
                XYZ xYZ = ((i == 0) ? zapata.Frame.AxisY : zapata.Frame.AxisX);
                double num2 = ((i == 0) ? zapata.Frame.SizeY : zapata.Frame.SizeX) / 2.0;
                // With half size 1.0 ft, two lines and scale 50, num is 0.328 and 1.0 - 2.3 ×
                // 0.328 = 0.245, clamped up to 0.5.
                double num3 = num2 - (0.85 * (double)list.Count + 0.6) * num;
                if (num3 < num2 / 2.0)
                {
                    num3 = num2 / 2.0;
                }

                XYZ xYZ2 = zapata.Frame.Centro - xYZ * num3;
                CreateTextNote(doc, vista, new XYZ(xYZ2.X, xYZ2.Y, cota), string.Join("\n", list), tipoTexto, VerticalTextAlignment.Middle, NormalizeAngle(p2));
            }
        }

        private static string ComposeText(GridLabel etiqueta, bool dosCapas)
        {
            // "(S1)" is appended only to top lines when both layers exist.
            string text = (etiqueta.Superior ? "Sup" : "Inf") + " " + etiqueta.Texto;
            if (dosCapas && etiqueta.Superior)
            {
                text += " (S1)";
            }

            return text;
        }

        /// <summary>
        /// Without labels, a fixed single note is returned. Otherwise, for bottom then top, texts
        /// along axis eje and across it are compared; equal texts merge into one note for both
        /// directions, else each non-empty side gets its own note.
        /// </summary>
        private static List<string> BuildReinforcementNotes(List<GridLabel> ml, int eje)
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
                string text = string.Join(" · ", ml.Where((GridLabel c) => c.Axis == eje && c.Superior == sup).Select((GridLabel c) => c.Texto));
                string text2 = string.Join(" · ", ml.Where((GridLabel c) => c.Axis != eje && c.Superior == sup).Select((GridLabel c) => c.Texto));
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
