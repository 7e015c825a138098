/*
 * Reads map JSON about buildings, trees and labelled zones and turns it into simple Revit solids
 * for the site's surroundings, after asking what to do with earlier context objects. The parsing
 * methods share one path: each element's string properties go through ReadStringProperties,
 * numbers through ReadNumber, and outlines through ReadPolygons and ReadPoints as plan (x, y)
 * pairs. The geometry helpers take XYZ outlines, clean or offset them into CurveLoops, and
 * extrude, revolve, split, unite or cut them. The Boolean and offset steps catch failures and fall
 * back to simpler results, so one bad outline does not stop the rest. EstimarAreaFraccion and
 * EnPoligono give a sampled measure of how much of a plot other polygons cover.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MelteLor.Ubicacion
{
    public partial class EntornoVolumetriaCommand : Comun.ComandoSeguro
    {
        /// <summary>Pregunta qué hacer con el contexto anterior: 1 = opción alternativa, 0 = opción
        /// principal, -1 = cancelado. En modo de prueba la decisión sale de la configuración de prueba.</summary>
        private static int ShowChoiceDialog(string titulo, int huellas, int alturas)
        {
            if (Comun.ModoPrueba.Activo)
            {
                // A missing or unreadable test value gives 1. A value of 0 is turned into 1 when
                // alturas is above 1, so with several heights test mode never takes the main
                // option.
                int r = Comun.ModoPrueba.ObtenerNumero(Resources.Messages.brU(), out double valor) ? (int)valor : 1;
                if (r == 0 && alturas > 1) r = 1;
                string denominacion;
                switch (r)
                {
                    case 1: denominacion = Resources.Messages.brv(); break;
                    case 0: denominacion = Resources.Messages.brW(); break;
                    default: denominacion = Resources.Messages.aUS(); break;
                }
                Comun.ModoPrueba.Registrar(Resources.Messages.bru() + titulo + Resources.Messages.brV() + denominacion);
                return r;
            }
            // The second command link is added only when huellas is above 0, so with no earlier
            // footprints the dialog can return only 0 or -1.
            var td = new TaskDialog(Resources.Messages.bpp()) { MainInstruction = Resources.Messages.brw(),
                MainContent = Resources.Messages.brX() + (huellas > 0 ? string.Format(Resources.Messages.brx(), huellas) : Resources.Messages.ge()),
                CommonButtons = TaskDialogCommonButtons.Cancel, DefaultButton = TaskDialogResult.CommandLink1 };
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Resources.Messages.brY(), Resources.Messages.bry());
            if (huellas > 0) td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Resources.Messages.brZ(), Resources.Messages.brz());
            var rr = td.Show();
            // The second link maps to 1 and the first, which is the default button, maps to 0;
            // Cancel or closing the dialog gives -1.
            if (rr == TaskDialogResult.CommandLink2) return 1;
            if (rr == TaskDialogResult.CommandLink1) return 0;
            return -1;
        }

        // ================================================================
        //  Lectura de datos (JSON)
        // ================================================================

        private static List<BuildingFootprint> ParseFootprints(string json)
        {
            var lista = new List<BuildingFootprint>();
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                // A root without the element array gives an empty list rather than an error.
                if (!doc.RootElement.TryGetProperty(Resources.Messages.arc(), out JsonElement elementos)) return lista;
                foreach (JsonElement elemento in elementos.EnumerateArray())
                {
                    Dictionary<string, string> propiedades = ReadStringProperties(elemento);
                    // Elements without this tag key are not buildings here and are skipped;
                    // ParseZoneLayout skips these same elements, so the two parsers split the
                    // elements between them.
                    if (!propiedades.ContainsKey(Resources.Messages.arl())) continue;
                    // A missing id becomes 0, so several footprints can share id 0.
                    long id = elemento.TryGetProperty(Resources.Messages.atg(), out JsonElement idElemento) ? idElemento.GetInt64() : 0L;
                    // Height comes from the first key and falls back to the second when the first
                    // is missing or not numeric.
                    double? altura = ReadNumber(propiedades, Resources.Messages.aqL()) ?? ReadNumber(propiedades, Resources.Messages.bSA());
                    double? niveles = ReadNumber(propiedades, Resources.Messages.bSa());
                    string nombre = propiedades.TryGetValue(Resources.Messages.wi(), out string valorNombre) ? valorNombre : Resources.Messages.bu();
                    // The type is cleared to the empty value when it equals one specific value, so
                    // that value is never stored as a type.
                    string tipo = propiedades.TryGetValue(Resources.Messages.arl(), out string valorTipo) && valorTipo != Resources.Messages.arL() ? valorTipo : Resources.Messages.bu();
                    // A multi-part element yields one footprint per polygon, all with the same id,
                    // name and height.
                    foreach (List<(double, double)> poligono in ReadPolygons(elemento))
                        lista.Add(new BuildingFootprint(id, poligono, altura, niveles, nombre, tipo, false, Resources.Messages.aqN(), null));
                }
            }
            return lista;
        }

        private static (List<LabeledPolygon>, List<Arbol>) ParseZoneLayout(string json)
        {
            var poligonos = new List<LabeledPolygon>();
            var arboles = new List<Arbol>();
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                if (!doc.RootElement.TryGetProperty(Resources.Messages.arc(), out JsonElement elementos)) return (poligonos, arboles);
                foreach (JsonElement elemento in elementos.EnumerateArray())
                {
                    Dictionary<string, string> propiedades = ReadStringProperties(elemento);
                    // Elements carrying either key belong to other layers and are left out of
                    // zones and trees.
                    if (propiedades.ContainsKey(Resources.Messages.arl()) || propiedades.ContainsKey(Resources.Messages.ark())) continue;
                    propiedades.TryGetValue(Resources.Messages.bSB(), out string clase);
                    if (clase == Resources.Messages.bSb() && elemento.TryGetProperty(Resources.Messages.wA(), out JsonElement xElemento) && elemento.TryGetProperty(Resources.Messages.wa(), out JsonElement yElemento))
                    {
                        // A single-point tree: height must lie in 1.5 to 40 and the second value
                        // in 1 to 30, otherwise ReadNumber gives null for it.
                        arboles.Add(new Arbol(new List<(double, double)> { (xElemento.GetDouble(), yElemento.GetDouble()) }, false,
                            ReadNumber(propiedades, Resources.Messages.aqL(), 1.5, 40), ReadNumber(propiedades, Resources.Messages.bSC(), 1, 30)));
                    }
                    else if (clase == Resources.Messages.bSc() && elemento.TryGetProperty(Resources.Messages.Tq(), out JsonElement geometria))
                    {
                        // A tree row follows a whole point list, flagged true, with the same
                        // ranges as single trees.
                        arboles.Add(new Arbol(ReadPoints(geometria), true,
                            ReadNumber(propiedades, Resources.Messages.aqL(), 1.5, 40), ReadNumber(propiedades, Resources.Messages.bSC(), 1, 30)));
                    }
                    else
                    {
                        // The label is the first key's value, else the second key's, else the
                        // class itself for one specific class, else empty.
                        string etiqueta = propiedades.TryGetValue(Resources.Messages.ari(), out string valorA) ? valorA
                            : propiedades.TryGetValue(Resources.Messages.arj(), out string valorB) ? valorB
                            : clase == Resources.Messages.bRh() ? Resources.Messages.bRh() : Resources.Messages.bu();
                        // Zones with no label are dropped.
                        if (etiqueta.Length == 0) continue;
                        long id = elemento.TryGetProperty(Resources.Messages.atg(), out JsonElement idElemento) ? idElemento.GetInt64() : 0L;
                        foreach (List<(double, double)> poligono in ReadPolygons(elemento))
                            poligonos.Add(new LabeledPolygon(id, poligono, etiqueta, propiedades.TryGetValue(Resources.Messages.wi(), out string nombre) ? nombre : Resources.Messages.bu()));
                    }
                }
            }
            return (poligonos, arboles);
        }

        private static Dictionary<string, string> ReadStringProperties(JsonElement elemento)
        {
            var resultado = new Dictionary<string, string>();
            // Anything other than an object under the properties key gives an empty dictionary.
            if (elemento.TryGetProperty(Resources.Messages.arD(), out JsonElement propiedades) && propiedades.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty p in propiedades.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String) resultado[p.Name] = p.Value.GetString() ?? Resources.Messages.bu();
            }
            return resultado;
        }

        private static double? ReadNumber(Dictionary<string, string> propiedades, string clave, double minimo = double.MinValue, double maximo = double.MaxValue)
        {
            // Commas become dots and one text fragment is removed before parsing with the
            // invariant culture, so "12,5" reads as 12.5.
            if (!propiedades.TryGetValue(clave, out string texto)
                || !double.TryParse(texto.Replace(',', '.').Replace(Resources.Messages.aol(), Resources.Messages.bu()).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double valor)
                || !(valor >= minimo) || !(valor <= maximo))
                return null;
            return valor;
        }

        private static IEnumerable<List<(double, double)>> ReadPolygons(JsonElement elemento)
        {
            var poligonos = new List<List<(double, double)>>();
            // A direct geometry gives one outline. Otherwise only members whose role equals one
            // specific value add outlines.
            if (elemento.TryGetProperty(Resources.Messages.Tq(), out JsonElement geometria))
            {
                poligonos.Add(ReadPoints(geometria));
            }
            else if (elemento.TryGetProperty(Resources.Messages.arF(), out JsonElement miembros))
            {
                foreach (JsonElement miembro in miembros.EnumerateArray())
                {
                    if ((miembro.TryGetProperty(Resources.Messages.arf(), out JsonElement rol) ? rol.GetString() : Resources.Messages.bu()) == Resources.Messages.bSD()
                        && miembro.TryGetProperty(Resources.Messages.Tq(), out JsonElement geometriaMiembro))
                        poligonos.Add(ReadPoints(geometriaMiembro));
                }
            }
            // Outlines are built in full first and then filtered by HasMinimumPoints.
            return poligonos.Where(CacheDelegados.Instance.HasMinimumPoints);
        }

        private static string CleanText(string texto)
        {
            // Keeps the characters accepted by IsNotExcludedChar and trims the ends.
            return new string(texto.Where(CacheDelegados.Instance.IsNotExcludedChar).ToArray()).Trim();
        }

        private static List<(double, double)> ReadPoints(JsonElement geometria)
        {
            var puntos = new List<(double, double)>();
            foreach (JsonElement punto in geometria.EnumerateArray())
            {
                // Points lacking either coordinate are skipped without error, which can leave
                // fewer points than the source had.
                if (punto.TryGetProperty(Resources.Messages.wA(), out JsonElement x) && punto.TryGetProperty(Resources.Messages.wa(), out JsonElement y))
                    puntos.Add((x.GetDouble(), y.GetDouble()));
            }
            return puntos;
        }

        /// <summary>Fracción de la planta cubierta por otros polígonos, estimada con una malla de
        /// 12 × 12 muestras dentro del rectángulo envolvente de la planta.</summary>
        private static double EstimarAreaFraccion(List<(double x, double y)> planta, List<List<(double x, double y)>> otras)
        {
            var limites = new PlanBounds
            {
                x0 = planta.Min(p => p.x),
                x1 = planta.Max(p => p.x),
                y0 = planta.Min(p => p.y),
                y1 = planta.Max(p => p.y)
            };
            // Only polygons accepted by IntersectsBounds against the plot's rectangle are tested;
            // with none, the result is 0 without sampling.
            List<List<(double x, double y)>> cercanas = otras.Where(limites.IntersectsBounds).ToList();
            if (cercanas.Count == 0) return 0;
            int n = 12;
            int total = 0;
            int fuera = 0;
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    // Samples sit at cell centres. With x0 = 0, x1 = 24 and n = 12, the samples
                    // are at x = 1, 3, …, 23.
                    double gx = limites.x0 + (limites.x1 - limites.x0) * (i + 0.5) / n;
                    double gy = limites.y0 + (limites.y1 - limites.y0) * (j + 0.5) / n;
                    if (!EnPoligono(planta, gx, gy)) continue; // solo revisar dentro del solar
                    total++;
                    // The counter named fuera counts plot samples that fall inside any neighbour.
                    // Example: 90 samples inside the plot and 18 of them in a neighbour give 0.2.
                    bool dentroVecino = cercanas.Any(poli => EnPoligono(poli, gx, gy));
                    if (dentroVecino) fuera++;
                }
            }
            // A plot that catches no sample, such as a very thin one, gives 0 instead of dividing
            // by zero.
            return total == 0 ? 0 : (double)fuera / total;
        }

        private static bool EnPoligono(List<(double x, double y)> poli, double x, double y)
        {
            bool dentro = false;
            // Even-odd ray casting: j trails i by one vertex so every edge, including the closing
            // one, is tested once.
            for (int i = 0, j = poli.Count - 1; i < poli.Count; j = i++)
            {
                // The first test requires the edge to straddle y, so horizontal edges never reach
                // the division and cannot divide by zero.
                if (poli[i].y > y != poli[j].y > y
                    && x < (poli[j].x - poli[i].x) * (y - poli[i].y) / (poli[j].y - poli[i].y) + poli[i].x)
                    dentro = !dentro;
            }
            return dentro;
        }

        /// <summary>Construye un CurveLoop cerrado descartando los vértices a menos de 5 cm del
        /// anterior (y el último si coincide con el primero). Devuelve null si quedan menos de 3.</summary>
        private static CurveLoop BuildCurveLoop(IList<XYZ> puntos)
        {
            var compactado = new List<XYZ>();
            foreach (XYZ punto in puntos)
            {
                // A point is kept only when it lies beyond the 5 cm threshold from the last kept
                // point. Near-duplicates are dropped, so no zero-length line is created later.
                if (compactado.Count == 0 || compactado[compactado.Count - 1].DistanceTo(punto) > 0.16404199475065617)
                    compactado.Add(punto);
            }
            // The closing point is dropped when it nearly repeats the first, because the loop
            // below closes itself.
            if (compactado.Count > 1 && compactado[0].DistanceTo(compactado[compactado.Count - 1]) < 0.16404199475065617)
                compactado.RemoveAt(compactado.Count - 1);
            // Un contorno con menos de 3 puntos no es válido para Extrusion.
            if (compactado.Count < 3) return null;
            var reconstruido = new CurveLoop();
            for (int i = 0; i < compactado.Count; i++)
                reconstruido.Append(Line.CreateBound(compactado[i], compactado[(i + 1) % compactado.Count]));
            return reconstruido;
        }

        /// <summary>Divide la extrusión en <paramref name="cortes"/> tramos separados por juntas de
        /// 0,15 pies hechas con el contorno desplazado 10 cm. Si no es posible, un único sólido.</summary>
        private static List<Solid> BuildSplitSolids(CurveLoop contorno, double altura, int cortes, ElementId material, ElementId materialJunta)
        {
            // Example: altura 30 with cortes 3 gives tramo 10, the bands 0–9.85, 10–19.85 and
            // 20–30, and joints at 9.85–10 and 19.85–20.
            double tramo = cortes > 0 ? altura / cortes : altura;
            // Fewer than 2 or more than 80 cuts, or bands of 1.5 ft or less, give one unsplit
            // solid.
            if (cortes < 2 || cortes > 80 || tramo <= 1.5)
                return new List<Solid> { ExtruirDesdeCota(contorno, 0, altura, material) };
            // The joint is first tried with the inward-offset outline and then with the outline
            // itself; a null offset is skipped.
            foreach (CurveLoop junta in new[] { OffsetLoop(contorno, 0.32808398950131235), contorno })
            {
                if (junta == null) continue;
                try
                {
                    var solidos = new List<Solid>();
                    for (int i = 0; i < cortes; i++)
                    {
                        bool ultimo = i == cortes - 1;
                        // Every band but the last is shortened by the 0.15 joint height, so the
                        // bands and joints stack without overlap up to the full height.
                        solidos.Add(ExtruirDesdeCota(contorno, i * tramo, ultimo ? tramo : tramo - 0.15, material));
                        if (!ultimo)
                            solidos.Add(ExtruirDesdeCota(junta, (i + 1) * tramo - 0.15, 0.15, materialJunta));
                    }
                    return solidos;
                }
                catch
                {
                }
            }
            // Reached only when both joint outlines failed; returns the same single solid as the
            // early exit.
            return new List<Solid> { ExtruirDesdeCota(contorno, 0, altura, material) };
        }

        /// <summary>Desplaza el contorno hacia dentro (de los dos desplazamientos, el de menor área);
        /// si Revit falla, lo intenta a mano. Devuelve null si no se puede.</summary>
        private static CurveLoop OffsetLoop(CurveLoop contorno, double distancia)
        {
            try
            {
                // Revit may offset to either side for a given sign, so both signs are built and
                // the one with the smaller area is taken as the inward one.
                CurveLoop mas = CurveLoop.CreateViaOffset(contorno, distancia, XYZ.BasisZ);
                CurveLoop menos = CurveLoop.CreateViaOffset(contorno, -distancia, XYZ.BasisZ);
                return ComputeLoopArea(mas) < ComputeLoopArea(menos) ? mas : menos;
            }
            catch
            {
            }
            try
            {
                // Any failure in either Revit offset falls back to the manual miter offset, and a
                // failure there too gives null.
                return OffsetLoopManual(contorno, distancia);
            }
            catch
            {
                return null;
            }
        }

        private static CurveLoop OffsetLoopManual(CurveLoop contorno, double distancia)
        {
            // The vertices are taken from each curve through GetCurveOrigin, which suits loops
            // made of straight lines.
            List<XYZ> vertices = contorno.Select(CacheDelegados.Instance.GetCurveOrigin).ToList();
            double doble = 0;
            for (int i = 0; i < vertices.Count; i++)
            {
                XYZ a = vertices[i];
                XYZ b = vertices[(i + 1) % vertices.Count];
                doble += a.X * b.Y - b.X * a.Y;
            }
            // The shoelace sum gives orientation: positive means counter-clockwise, where the left
            // normal (-dy, dx) points inward. The sign flips it for clockwise loops, so a positive
            // distance always moves inward.
            double signo = doble > 0 ? 1 : -1;
            var desplazados = new List<XYZ>();
            for (int i = 0; i < vertices.Count; i++)
            {
                XYZ anterior = vertices[(i + vertices.Count - 1) % vertices.Count];
                XYZ actual = vertices[i];
                XYZ siguiente = vertices[(i + 1) % vertices.Count];
                XYZ d1 = (actual - anterior).Normalize();
                XYZ d2 = (siguiente - actual).Normalize();
                XYZ n1 = new XYZ(-d1.Y, d1.X, 0) * signo;
                XYZ n2 = new XYZ(-d2.Y, d2.X, 0) * signo;
                // Miter offset: (n1 + n2) · d / (1 + n1·n2) keeps each adjacent edge exactly d
                // away. For a right angle n1·n2 = 0, so the corner moves d along each normal. A
                // factor below 0.05 means a near-reversing spike and gives null.
                double factor = 1 + n1.DotProduct(n2);
                if (factor < 0.05) return null;
                desplazados.Add(actual + (n1 + n2) * (distancia / factor));
            }
            for (int i = 0; i < vertices.Count; i++)
            {
                XYZ original = vertices[(i + 1) % vertices.Count] - vertices[i];
                XYZ nuevo = desplazados[(i + 1) % desplazados.Count] - desplazados[i];
                // Each new edge must keep its original direction and a minimum length; an edge
                // that flips or shrinks to a sliver means the offset folded, so null is returned.
                if (original.DotProduct(nuevo) <= 0 || nuevo.GetLength() < 0.06561679790026247) return null;
            }
            var resultado = new CurveLoop();
            for (int i = 0; i < desplazados.Count; i++)
                resultado.Append(Line.CreateBound(desplazados[i], desplazados[(i + 1) % desplazados.Count]));
            return resultado;
        }

        private static double ComputeLoopArea(CurveLoop ml)
        {
            double acumulado = 0;
            foreach (var curva in ml)
            {
                var p0 = curva.GetEndPoint(0);
                var p1 = curva.GetEndPoint(1);
                // Shoelace over curve endpoints; arcs count only by their chord, and the absolute
                // value makes the result independent of orientation.
                acumulado += (p0.X * p1.Y - p1.X * p0.Y);
            }
            return Math.Abs(acumulado) / 2.0;
        }

        // Rectángulo en planta a lo largo del eje a→b, prolongado (solape) en cada extremo, con
        // (ancho) hacia un lado del eje y (largo) hacia el otro.
        private static XYZ[] ComputeWallCorners(XYZ puntoA, XYZ puntoB, double ancho, double largo, double solape)
        {
            var eje = new XYZ(puntoB.X - puntoA.X, puntoB.Y - puntoA.Y, 0).Normalize();
            // The normal is the left-hand perpendicular of a→b, so ancho goes to the left of the
            // axis and largo to the right.
            var normal = new XYZ(-eje.Y, eje.X, 0);
            var centroA = puntoA - eje * solape;
            var centroB = puntoB + eje * solape;
            return new[]
            {
                centroA + normal * ancho, centroB + normal * ancho,
                centroB - normal * largo, centroA - normal * largo
            };
        }

        /// <summary>Reparte puntos cada <paramref name="paso"/> a lo largo de la polilínea,
        /// empezando por su primer vértice.</summary>
        private static List<XYZ> ResamplePolyline(IList<XYZ> contorno, double paso)
        {
            var puntos = new List<XYZ>();
            if (contorno.Count == 0) return puntos;
            puntos.Add(contorno[0]);
            // prox is the distance still to travel before the next point, carried across vertices
            // so spacing stays even around corners.
            double prox = paso;
            for (int i = 0; i + 1 < contorno.Count; i++)
            {
                var a = contorno[i];
                var b = contorno[i + 1];
                double longitud = a.DistanceTo(b);
                double acumulado = prox;
                // Example with paso 1: segments of length 2.5 and 1 give points at path distances
                // 0, 1, 2 and 3. The leftover 0.5 carries over, and a zero-length segment never
                // enters the loop body.
                while (acumulado <= longitud) { puntos.Add(a + (b - a) * (acumulado / longitud)); acumulado += paso; }
                prox = acumulado - longitud;
            }
            return puntos;
        }

        private static Solid ExtrudePolygon(IList<XYZ> contorno, double cota, double altura, ElementId material)
        {
            var elevacion = new ElevationSetter { z = cota };
            // Every point is moved to height cota through WithElevation. Unlike BuildCurveLoop,
            // there is no compaction, so repeated points are not removed here.
            List<XYZ> puntos = contorno.Select(elevacion.WithElevation).ToList();
            var loop = new CurveLoop();
            for (int i = 0; i < puntos.Count; i++)
                loop.Append(Line.CreateBound(puntos[i], puntos[(i + 1) % puntos.Count]));
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, altura,
                new SolidOptions(material, ElementId.InvalidElementId));
        }

        private static Solid CreateCylinder(XYZ centro, double radio, double cota, double altura, ElementId material)
        {
            var base_ = new XYZ(centro.X, centro.Y, cota);
            var loop = new CurveLoop();
            // The circle is built as two half arcs meeting end to end, so the loop is made of
            // bound curves that close it.
            loop.Append(Arc.Create(base_, radio, 0, Math.PI, XYZ.BasisX, XYZ.BasisY));
            loop.Append(Arc.Create(base_, radio, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY));
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, altura,
                new SolidOptions(material, ElementId.InvalidElementId));
        }

        private static Solid CreateSphere(XYZ centro, double radio, ElementId material)
        {
            XYZ arriba = centro + XYZ.BasisZ * radio;
            XYZ abajo = centro - XYZ.BasisZ * radio;
            var perfil = new CurveLoop();
            // The profile is a half circle in the XZ plane from bottom through +X to top, closed
            // by a line along the vertical axis. Revolving it a full turn about the frame's Z axis
            // through centro gives the sphere.
            perfil.Append(Arc.Create(abajo, arriba, centro + XYZ.BasisX * radio));
            perfil.Append(Line.CreateBound(arriba, abajo));
            return GeometryCreationUtilities.CreateRevolvedGeometry(new Frame(centro, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ),
                new List<CurveLoop> { perfil }, 0, 2 * Math.PI, new SolidOptions(material, ElementId.InvalidElementId));
        }

        /// <summary>Une todos los sólidos en el primero de la lista; los que no se dejan unir se
        /// devuelven aparte.</summary>
        private static List<Solid> UnionSolids(IEnumerable<Solid> solidos)
        {
            var resultado = new List<Solid>();
            Solid union = null;
            foreach (Solid s in solidos)
            {
                if (union == null)
                {
                    // The first solid seeds the union; an empty input returns an empty list.
                    union = s;
                }
                else
                {
                    try
                    {
                        union = BooleanOperationsUtils.ExecuteBooleanOperation(union, s, BooleanOperationsType.Union);
                    }
                    catch
                    {
                        // A solid whose union fails is returned separately, and the union so far
                        // stays as it was.
                        resultado.Add(s);
                    }
                }
            }
            // The union always goes first in the result, followed by the solids that could not be
            // joined.
            if (union != null) resultado.Insert(0, union);
            return resultado;
        }

        /// <summary>Rectángulo envolvente en planta de una huella.</summary>
        private sealed class PlanBounds
        {
            public double x0, x1, y0, y1;

            internal bool IntersectsBounds(List<(double x, double y)> poli)
                => poli.Count > 0 && poli.Min(p => p.x) <= x1 && poli.Max(p => p.x) >= x0
                   && poli.Min(p => p.y) <= y1 && poli.Max(p => p.y) >= y0;
        }

        /// <summary>Lleva cada punto a la cota z.</summary>
        private sealed class ElevationSetter
        {
            public double z;

            internal XYZ WithElevation(XYZ p) => new XYZ(p.X, p.Y, z);
        }

        /// <summary>Tramos consecutivos de la polilínea que pasan a menos de <paramref name="alcance"/> del centro, en planta.</summary>
        private static IEnumerable<(XYZ, XYZ)> EnumerateSegmentPairs(IList<XYZ> ruta, XYZ centro, double alcance)
        {
            for (int i = 0; i + 1 < ruta.Count; i++)
            {
                XYZ a = ruta[i], b = ruta[i + 1];
                double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
                double t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((centro.X - a.X) * dx + (centro.Y - a.Y) * dy) / l2));
                if (Math.Sqrt(Math.Pow(a.X + t * dx - centro.X, 2) + Math.Pow(a.Y + t * dy - centro.Y, 2)) <= alcance)
                    yield return (a, b);
            }
        }

        /// <summary>Las cajas en planta del hueco y del edificio se tocan.</summary>
        private static bool Solapa((Solid s, double x0, double y0, double x1, double y1) h, double x0, double y0, double x1, double y1)
            => h.x0 <= x1 && h.x1 >= x0 && h.y0 <= y1 && h.y1 >= y0;

        private static List<Solid> SubtractSolid(List<Solid> solidos, Solid herramienta, BooleanOperationsType operacion)
        {
            // With no tool, the same list instance is returned, not a copy.
            if (herramienta == null) return solidos;
            var resultado = new List<Solid>();
            foreach (Solid s in solidos)
            {
                try
                {
                    Solid r = BooleanOperationsUtils.ExecuteBooleanOperation(s, herramienta, operacion);
                    // Results of 1e-06 volume or less are dropped as fully removed; a solid whose
                    // operation throws is kept unchanged.
                    if (r != null && r.Volume > 1e-06) resultado.Add(r);
                }
                catch
                {
                    resultado.Add(s);
                }
            }
            return resultado;
        }
    }
}
