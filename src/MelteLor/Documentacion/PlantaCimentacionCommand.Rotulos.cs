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

            List<Line> lados = new List<Line>();
            foreach (object borde in cara.EdgeLoops[0])
            {
                Line line = ((Edge)borde).AsCurve() as Line;
                if (line == null)
                {
                    return null;
                }

                lados.Add(line);
            }

            if (lados.Count != 4)
            {
                return null;
            }

            for (int i = 0; i < 4; i++)
            {
                // A dot product above 0.02 between consecutive edge directions means that corner
                // is more than about 1.1° away from square.
                if (Math.Abs(lados[i].Direction.DotProduct(lados[(i + 1) % 4].Direction)) > 0.02)
                {
                    return null;
                }
            }

            XYZ horizontal = new XYZ(lados[0].Direction.X, lados[0].Direction.Y, 0.0);
            // A vertical first edge has no horizontal direction to report.
            if (horizontal.GetLength() < 1E-09)
            {
                return null;
            }

            return (LA: lados[0].Length, LB: lados[1].Length, Longitudinal: horizontal.Normalize());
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
            XYZ centro = (caja.Min + caja.Max) / 2.0;
            if (cara == null)
            {
                return new XYZ(centro.X, centro.Y, cota);
            }

            context.ZCoord = cara.Origin.Z;
            context.bordes = new List<Curve>();
            foreach (object lazo in cara.EdgeLoops)
            {
                EdgeArray edgeArray = (EdgeArray)lazo;
                foreach (object arista in edgeArray)
                {
                    Edge edge = (Edge)arista;
                    context.bordes.Add(edge.AsCurve());
                }
            }

            // Candidates are flattened to Z = 0, with the box centre tried first.
            List<XYZ> candidatos = new List<XYZ> { new XYZ(centro.X, centro.Y, 0.0) };
            // Each side is split into 14 steps and i, j run 1..13, giving 169 interior points; the
            // box boundary itself is never sampled.
            double pasoX = (caja.Max.X - caja.Min.X) / 14.0;
            double pasoY = (caja.Max.Y - caja.Min.Y) / 14.0;
            for (int i = 1; i < 14; i++)
            {
                for (int j = 1; j < 14; j++)
                {
                    candidatos.Add(new XYZ(caja.Min.X + ((double)i * pasoX), caja.Min.Y + ((double)j * pasoY), 0.0));
                }
            }

            XYZ mejor = null;
            double mejorHolgura = -1.0;
            double mejorDistancia = double.MaxValue;
            foreach (XYZ punto in candidatos)
            {
                if (!IsPointOnFace(punto, ref context))
                {
                    continue;
                }

                double distancia = DistanceToNearestEdge(punto, ref context);
                // Clearance is rounded to whole centimetres in metres, so 0.4512 m and 0.4498 m
                // both become 0.45 and tie; the tie is then won by the point nearer the centre.
                double holgura = Math.Round(distancia / FeetPerMetre, 2);
                double distanciaCentro = punto.DistanceTo(new XYZ(centro.X, centro.Y, 0.0));
                if (holgura > mejorHolgura + 1E-06 || (Math.Abs(holgura - mejorHolgura) <= 1E-06 && distanciaCentro < mejorDistancia))
                {
                    mejorHolgura = holgura;
                    mejorDistancia = distanciaCentro;
                    mejor = punto;
                }
            }

            // When no grid point lies on the face, the box centre is used.
            XYZ elegido = mejor ?? centro;
            return new XYZ(elegido.X, elegido.Y, cota);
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
            XYZ centro = marco.OfPoint(new XYZ((xlo + xhi) / 2.0, (ylo + yhi) / 2.0, 0.0));
            XYZ ejeX = new XYZ(marco.BasisX.X, marco.BasisX.Y, 0.0);
            ejeX = ((ejeX.GetLength() < 1E-09) ? XYZ.BasisX : ejeX.Normalize());
            if (ejeX.X < -1E-06 || (Math.Abs(ejeX.X) <= 1E-06 && ejeX.Y < 0.0))
            {
                ejeX = ejeX.Negate();
            }

            return new FoundationFrame(new XYZ(centro.X, centro.Y, 0.0), ejeX, XYZ.BasisZ.CrossProduct(ejeX), xhi - xlo, yhi - ylo, caja.Min.Z, caja.Max.Z);
        }

        private static (double DiamCm, double AnchoCm) GetFootingDimensions(FamilyInstance instancia)
        {
            BoundingBoxXYZ boundingBoxXYZ = instancia.get_BoundingBox(null);
            // The second value is the box height in centimetres, returned as AnchoCm.
            double altoCm = Math.Round((boundingBoxXYZ.Max.Z - boundingBoxXYZ.Min.Z) / FeetPerMetre * 100.0);
            if (instancia.Location is LocationCurve locationCurve && locationCurve.Curve is Line line)
            {
                // Horizontal normal to the location line; the width across the line is the spread
                // of box corners projected onto it.
                XYZ normal = new XYZ(0.0 - line.Direction.Y, line.Direction.X, 0.0).Normalize();
                // The maximum is taken over six corners but the minimum over four.
                double anchoPies = GetBoxCorners(boundingBoxXYZ).Concat(new XYZ[2]
                {
                    new XYZ(boundingBoxXYZ.Max.X, boundingBoxXYZ.Max.Y, boundingBoxXYZ.Min.Z),
                    new XYZ(boundingBoxXYZ.Min.X, boundingBoxXYZ.Min.Y, boundingBoxXYZ.Max.Z)
                }).Select(o => o.DotProduct(normal)).DefaultIfEmpty(0.0).Max() - GetBoxCorners(boundingBoxXYZ).Select(o => o.DotProduct(normal)).Min();
                // A diameter on the type takes precedence, the first parameter name winning when
                // both exist.
                Autodesk.Revit.DB.Parameter parameter = instancia.Symbol.LookupParameter("PSC_DIAM") ?? instancia.Symbol.LookupParameter("PSC_PBD_DIAM");
                double diaPies = (parameter == null) ? 0.0 : parameter.AsDouble();
                double diamCm = diaPies / FeetPerMetre * 100.0;
                // Without a positive diameter, the cross-line extent in cm is used, capped at 200;
                // e.g. 2.5 ft gives 76.2, rounded to 76.
                return (diamCm > 0.0) ? (Math.Round(diamCm), altoCm) : (Math.Round(Math.Min(anchoPies / FeetPerMetre * 100.0, 200.0)), altoCm);
            }

            // Elements not located by a line use the smaller plan side of their box, in
            // centimetres.
            return (Math.Round(Math.Min(boundingBoxXYZ.Max.X - boundingBoxXYZ.Min.X, boundingBoxXYZ.Max.Y - boundingBoxXYZ.Min.Y) / FeetPerMetre * 100.0), altoCm);
        }

        /// <summary>
        /// Existing non-empty Mark values are kept; unmarked items are grouped by clave, biggest
        /// groups first and then by the key's third value descending, and each group gets prefijo + "A" +
        /// the next unused number, compared case-insensitively. With prefijo = "Z" and marks "ZA1" and
        /// "za3", three groups receive ZA2, ZA4 and ZA5.
        /// </summary>
        private static Dictionary<ElementId, string> AssignTypeMarks<T>(List<T> elementos, Func<T, (double, double, double)> clave, string prefijo, Func<T, Element> elementoDe)
        {
            Dictionary<ElementId, string> marcas = new Dictionary<ElementId, string>();
            List<T> sinMarca = new List<T>();
            foreach (T registro in elementos)
            {
                string marca = elementoDe(registro).get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()?.Trim() ?? "";
                if (marca.Length > 0)
                {
                    marcas[elementoDe(registro).Id] = marca;
                }
                else
                {
                    sinMarca.Add(registro);
                }
            }

            // Built once from the kept marks; generated marks cannot collide with each other
            // because numero only grows.
            HashSet<string> usadas = marcas.Values.ToHashSet(StringComparer.OrdinalIgnoreCase);
            int numero = 1;
            foreach (IGrouping<(double, double, double), T> conjunto in from grupo in sinMarca.GroupBy(clave)
                                                                     orderby grupo.Count() descending, grupo.Key.Item3 descending
                                                                     select grupo)
            {
                while (usadas.Contains(string.Format(CultureInfo.InvariantCulture, "{0}A{1}", prefijo, numero)))
                {
                    numero++;
                }

                foreach (T miembro in conjunto)
                {
                    marcas[elementoDe(miembro).Id] = string.Format(CultureInfo.InvariantCulture, "{0}A{1}", prefijo, numero);
                }

                numero++;
            }

            return marcas;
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
            double angulo = Math.Atan2(direccion.Y, direccion.X);
            if (angulo > 1.5707973267948965)
            {
                angulo -= Math.PI;
            }
            else if (angulo <= -1.5707953267948966)
            {
                angulo += Math.PI;
            }

            return angulo;
        }

        /// <summary>
        /// Per column record with rebar on its host, skips stirrups and steep bars, then keys each
        /// bar by direction (0 nearer AxisX, 1 nearer AxisY), whether its midpoint is above the
        /// footing mid-height, and formatted diameter. Each key collects the bars' offsets across
        /// their direction; hosts with no qualifying bars get no entry.
        /// </summary>
        private static Dictionary<ElementId, List<GridLabel>> BuildRebarLayers(List<ColumnRecord> zapatas, Dictionary<ElementId, List<Element>> porHost)
        {
            Dictionary<ElementId, List<GridLabel>> capas = new Dictionary<ElementId, List<GridLabel>>();
            foreach (ColumnRecord zapata in zapatas)
            {
                if (!porHost.TryGetValue(zapata.Host.Id, out List<Element> barras))
                {
                    continue;
                }

                double zMedia = (zapata.Frame.Zmin + zapata.Frame.TopZ) / 2.0;
                Dictionary<(int, bool, string), List<double>> desplazamientos = new Dictionary<(int, bool, string), List<double>>();
                foreach (Element barra in barras)
                {
                    foreach (global::Geometry.RebarPositionTools.BarPosition posicion in global::Geometry.RebarPositionTools.EnumerateBarPositions(barra))
                    {
                        if (posicion.Estribo)
                        {
                            continue;
                        }

                        Line line = global::Geometry.RebarPositionTools.GetLongestCenterline(posicion);
                        // A vertical direction component above 0.3 means a slope steeper than
                        // about 17°.
                        if (line == null || Math.Abs(line.Direction.Z) > 0.3)
                        {
                            continue;
                        }

                        XYZ dir = new XYZ(line.Direction.X, line.Direction.Y, 0.0);
                        if (!(dir.GetLength() < 1E-09))
                        {
                            dir = dir.Normalize();
                            int eje = (Math.Abs(dir.DotProduct(zapata.Frame.AxisX)) >= Math.Abs(dir.DotProduct(zapata.Frame.AxisY))) ? 0 : 1;
                            XYZ p = line.Evaluate(0.5, normalized: true);
                            // Nominal diameter is preferred, model diameter otherwise.
                            double diametro = ((posicion.Tipo.BarNominalDiameter > 0.0) ? posicion.Tipo.BarNominalDiameter : posicion.Tipo.BarModelDiameter);
                            (int, bool, string) clave = (eje, p.Z > zMedia, MelteLor.Instalaciones.RotulosRedCommand.FormatDiameter(diametro));
                            if (!desplazamientos.TryGetValue(clave, out var lista))
                            {
                                lista = (desplazamientos[clave] = new List<double>());
                            }

                            // Offset is measured along the other axis, so the gaps between
                            // parallel bars of one layer give their spacing.
                            lista.Add((p - zapata.Frame.Centro).DotProduct((eje == 0) ? zapata.Frame.AxisY : zapata.Frame.AxisX));
                        }
                    }
                }

                List<GridLabel> rotulos = new List<GridLabel>();
                // Sorted by direction, then bottom layer before top since false sorts first.
                foreach (var capa in from kv in desplazamientos
                                      orderby kv.Key.Item1, kv.Key.Item2
                                      select kv)
                {
                    List<double> ordenados = capa.Value.OrderBy((double v) => v).ToList();
                    List<double> huecos = new List<double>();
                    for (int i = 1; i < ordenados.Count; i++)
                    {
                        // Gaps of 5 mm or less count as the same bar position and are ignored.
                        if (ordenados[i] - ordenados[i - 1] > 0.016404199475065617)
                        {
                            huecos.Add(ordenados[i] - ordenados[i - 1]);
                        }
                    }

                    // No usable gaps gives "MR" + diameter; otherwise the median gap in metres,
                    // e.g. offsets 0, 0.656, 1.312 ft give gaps of 0.656 ft and "@0.2".
                    string texto = ((huecos.Count == 0) ? ("MR " + capa.Key.Item3) : ("E" + capa.Key.Item3 + "@" + FormatNumber(ElevacionesCommand.Median(huecos) / FeetPerMetre)));
                    rotulos.Add(new GridLabel(capa.Key.Item1, capa.Key.Item2, texto));
                }

                if (rotulos.Count > 0)
                {
                    capas[zapata.Host.Id] = rotulos;
                }
            }

            return capas;
        }

        /// <summary>
        /// Writes one multi-line note per direction, rotated along that direction and shifted from
        /// the centre toward -perpendicular, near the edge but no closer than halfway.
        /// </summary>
        private static void PlaceRebarLabels(Autodesk.Revit.DB.Document doc, ViewPlan vista, ColumnRecord zapata, List<GridLabel> malla, ElementId tipoTexto, int escala, double cota)
        {
            bool dosCapas = malla.Any((GridLabel c) => !c.Superior) && malla.Any((GridLabel c) => c.Superior);
            // Line height is 2 mm on paper scaled by view scale escala, in feet.
            double altoLinea = 0.006561679790026247 * escala;
            for (int i = 0; i < 2; i++)
            {
                List<string> lineas = (from c in malla
                                     where c.Axis == i
                                     orderby !c.Superior
                                     select ComposeText(c, dosCapas)).ToList();
                if (lineas.Count == 0)
                {
                    continue;
                }

                XYZ direccion = ((i == 0) ? zapata.Frame.AxisX : zapata.Frame.AxisY);
                XYZ transversal = ((i == 0) ? zapata.Frame.AxisY : zapata.Frame.AxisX);
                double semiAncho = ((i == 0) ? zapata.Frame.SizeY : zapata.Frame.SizeX) / 2.0;
                // With half size 1.0 ft, two lines and scale 50, altoLinea is 0.328 and 1.0 - 2.3 ×
                // 0.328 = 0.245, clamped up to 0.5.
                double desp = semiAncho - (0.85 * (double)lineas.Count + 0.6) * altoLinea;
                if (desp < semiAncho / 2.0)
                {
                    desp = semiAncho / 2.0;
                }

                XYZ punto = zapata.Frame.Centro - transversal * desp;
                CreateTextNote(doc, vista, new XYZ(punto.X, punto.Y, cota), string.Join("\n", lineas), tipoTexto, VerticalTextAlignment.Middle, NormalizeAngle(direccion));
            }
        }

        private static string ComposeText(GridLabel etiqueta, bool dosCapas)
        {
            // "(S1)" is appended only to top lines when both layers exist.
            string texto = (etiqueta.Superior ? "Sup" : "Inf") + " " + etiqueta.Texto;
            if (dosCapas && etiqueta.Superior)
            {
                texto += " (S1)";
            }

            return texto;
        }

        /// <summary>
        /// Without labels, a fixed single note is returned. Otherwise, for bottom then top, texts
        /// along axis eje and across it are compared; equal texts merge into one note for both
        /// directions, else each non-empty side gets its own note.
        /// </summary>
        private static List<string> BuildReinforcementNotes(List<GridLabel> ml, int eje)
        {
            List<string> notas = new List<string>();
            if (ml == null || ml.Count == 0)
            {
                notas.Add("CIMENT. NERVADA POR FUNDIR");
                return notas;
            }

            bool[] capas = new bool[] { false, true };
            for (int i = 0; i < capas.Length; i++)
            {
                bool sup = capas[i];
                string arg = (sup ? "SUPERIOR" : "INFERIOR");
                string paralelas = string.Join(" · ", ml.Where((GridLabel c) => c.Axis == eje && c.Superior == sup).Select((GridLabel c) => c.Texto));
                string perpendiculares = string.Join(" · ", ml.Where((GridLabel c) => c.Axis != eje && c.Superior == sup).Select((GridLabel c) => c.Texto));
                if (paralelas.Length == 0 && perpendiculares.Length == 0)
                {
                    continue;
                }

                if (paralelas == perpendiculares)
                {
                    notas.Add($"ARMADURA {arg}: {paralelas} (ambas direcciones)");
                    continue;
                }

                if (paralelas.Length > 0)
                {
                    notas.Add($"ARMADURA {arg}: {paralelas} (paralela a la línea)");
                }

                if (perpendiculares.Length > 0)
                {
                    notas.Add($"ARMADURA {arg}: {perpendiculares} (perpendicular a la línea)");
                }
            }

            return notas;
        }
    }
}
