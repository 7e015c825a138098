/*
 * Assigns a label to every structural column and then places text notes for those labels on a plan
 * view. BuildColumnLabels keeps existing marks and numbers unmarked columns in two series, one by
 * rounded size and one by type name, producing an id-to-label map. PlaceColumnLabels uses that map
 * for one level's columns and tries positions from GetColumnOutline and GetCandidatePlacements,
 * falling back to ComputeLabelPlacement around the bounding box. A list of boxes is shared across
 * calls, so each note placed steers later notes away from it.
 */
using Autodesk.Revit.DB;
using Geometry;
using MelteLor.Comun;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelteLor.Documentacion
{
    public partial class PlantasEncofradoCommand : ComandoSeguro
    {

        /// <summary>
        /// Returns a label for every column with a mark or a usable outline; unmarked columns whose
        /// outline yields no points get no entry.
        /// </summary>
        private static Dictionary<ElementId, string> BuildColumnLabels(Document doc)
        {
            var porColumna = new Dictionary<ElementId, string>();
            var colConDiag = new List<(FamilyInstance col, double yKm, double xKm, bool porTipo)>();

            foreach (FamilyInstance col in new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                string nombre = GetElementMark(col);
                if (!string.IsNullOrEmpty(nombre))
                {
                    porColumna[col.Id] = nombre;
                    continue;
                }
                // Measuring in the column's own axes keeps width and depth true for rotated
                // columns.
                var inv = col.GetTransform().Inverse;
                var localPts = CollectOutlinePoints(col).Select(p => inv.OfPoint(p)).ToList();
                if (localPts.Count == 0) continue;
                double widthFt = localPts.Max(p => p.X) - localPts.Min(p => p.X);
                double depthFt = localPts.Max(p => p.Y) - localPts.Min(p => p.Y);
                // Feet divided by 3.2808… gives metres, and times 100 and rounded gives whole
                // centimetres, e.g. 1.3123 ft becomes 40.
                double widthM = Math.Round(widthFt / MetersToFeet * 100);
                double depthM = Math.Round(depthFt / MetersToFeet * 100);
                // Storing the smaller side first puts a 60 by 40 column and a 40 by 60 column in
                // one group.
                colConDiag.Add((col, Math.Min(widthM, depthM), Math.Max(widthM, depthM), IsColumnFamily(col)));
            }

            // Seeded only from existing marks, so both numbered series skip any name already in
            // use.
            var nombresUsados = new HashSet<string>(porColumna.Values, StringComparer.OrdinalIgnoreCase);
            int contador = 1;
            // Larger sections come first, and among equal areas the more frequent size, e.g. a
            // 40×60 group (2400) is numbered before a 30×30 group (900).
            foreach (var g in colConDiag.Where(c => !c.porTipo)
                .GroupBy(c => (c.yKm, c.xKm))
                .OrderByDescending(g => g.Key.yKm * g.Key.xKm)
                .ThenByDescending(g => g.Count()))
            {
                while (ElementNaming.ContainsName(nombresUsados, Resources.Messages.zT() + contador)) contador++;
                // Every column of one size group shares the same number.
                foreach (var (col, _, _, _) in g)
                    porColumna[col.Id] = Resources.Messages.zT() + contador;
                contador++;
            }
            // Restarting the counter makes the type series independent of the size series.
            contador = 1;
            // Groups by type name in ordinal order, so numbering is stable for the same set of
            // types.
            foreach (var g in colConDiag.Where(c => c.porTipo).GroupBy(c => c.col.Symbol.Name).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                while (ElementNaming.ContainsName(nombresUsados, Resources.Messages.BsZ() + contador)) contador++;
                foreach (var (col, _, _, _) in g)
                    porColumna[col.Id] = Resources.Messages.BsZ() + contador;
                contador++;
            }
            return porColumna;
        }

        /// <summary>
        /// Direction 0 is upper right, 1 upper left, 2 lower right, 3 lower left. The alignment
        /// anchors the note at the corner nearest the column so the text grows away from it, and
        /// the box matches that extent.
        /// </summary>
        private static (XYZ pos, HorizontalTextAlignment h, VerticalTextAlignment v, BoundingBox caja) ComputeLabelPlacement(
            BoundingBoxXYZ bb, string texto, int escala, int direccion)
        {
            double gap = 0.001968503937007874 * escala;
            var (w, ht) = CreateSheets(texto, 2.4, true, escala);
            bool derecha = direccion == 0 || direccion == 2;
            bool arriba = direccion < 2;
            double cx = derecha ? bb.Max.X + gap : bb.Min.X - gap;
            double cy = arriba ? bb.Max.Y + gap : bb.Min.Y - gap;
            var caja = new BoundingBox(derecha ? cx : cx - w, arriba ? cy : cy - ht, derecha ? cx + w : cx, arriba ? cy + ht : cy);
            return (new XYZ(cx, cy, 0), derecha ? HorizontalTextAlignment.Left : HorizontalTextAlignment.Right,
                arriba ? VerticalTextAlignment.Bottom : VerticalTextAlignment.Top, caja);
        }

        /// <summary>
        /// Returns the tessellated outline of the largest face FindLargestTopFace finds, flattened
        /// to Z = 0 in model coordinates. Any exception or missing face gives an empty list.
        /// </summary>
        private static List<XYZ> GetColumnOutline(FamilyInstance col)
        {
            var buscador = new BestFaceHolder();
            buscador.mejor = null;
            try
            {
                var opts = new Options { DetailLevel = ViewDetailLevel.Coarse };
                FindLargestTopFace(col.get_Geometry(opts), ref buscador);
                // The longest edge loop is taken as the outline.
                CurveLoop cara = buscador.mejor?.GetEdgesAsCurveLoops().OrderByDescending(cl => cl.GetExactLength()).FirstOrDefault();
                if (cara == null)
                    return new List<XYZ>();
                var curvas = new List<XYZ>();
                foreach (Curve c in cara)
                {
                    var puntos = c.Tessellate();
                    // Each curve's last point is skipped because it repeats the next curve's first
                    // point.
                    for (int i = 0; i + 1 < puntos.Count; i++)
                        curvas.Add(new XYZ(puntos[i].X, puntos[i].Y, 0));
                }
                return curvas;
            }
            catch (Exception)
            {
                return new List<XYZ>();
            }
        }

        /// <summary>
        /// Every outline vertex is a possible anchor, offset diagonally away from the outline's
        /// average point. Boxes whose centre falls inside the outline are dropped.
        /// </summary>
        private static List<(XYZ pos, HorizontalTextAlignment h, VerticalTextAlignment v, BoundingBox caja)> GetCandidatePlacements(
            List<XYZ> pts, string texto, int escala)
        {
            double dimTxt = 0.001968503937007874 * escala;
            var (w, ht) = CreateSheets(texto, 2.4, true, escala);
            double cxT = pts.Average(p => p.X);
            double cyT = pts.Average(p => p.Y);
            var todos = new List<(XYZ pos, HorizontalTextAlignment h, VerticalTextAlignment v, BoundingBox caja, double score)>();
            foreach (var p in pts)
            {
                bool derecha = p.X >= cxT;
                bool arriba = p.Y >= cyT;
                double tx = derecha ? p.X + dimTxt : p.X - dimTxt;
                double ty = arriba ? p.Y + dimTxt : p.Y - dimTxt;
                var caja = new BoundingBox(derecha ? tx : tx - w, arriba ? ty : ty - ht, derecha ? tx + w : tx, arriba ? ty + ht : ty);
                if (!IsPointInsidePolygon(pts, (caja.MinX + caja.EndX) / 2.0, (caja.MinY + caja.EndY) / 2.0))
                {
                    // Score orders quadrants as upper right, upper left, lower right, lower left.
                    // Within a quadrant, vertices farther out rank first: upper-right points (2,3)
                    // and (1,1) score −5 and −2.
                    int cuad = derecha && arriba ? 0 : !derecha && arriba ? 1 : derecha ? 2 : 3;
                    double penalizacion = (derecha ? p.X : -p.X) + (arriba ? p.Y : -p.Y);
                    todos.Add((new XYZ(tx, ty, 0),
                        derecha ? HorizontalTextAlignment.Left : HorizontalTextAlignment.Right,
                        arriba ? VerticalTextAlignment.Bottom : VerticalTextAlignment.Top,
                        caja, cuad * 1000000.0 - penalizacion));
                }
            }
            return todos.Count > 0
                ? todos.OrderBy(t => t.score).Select(t => (t.pos, t.h, t.v, t.caja)).ToList()
                : new List<(XYZ pos, HorizontalTextAlignment h, VerticalTextAlignment v, BoundingBox caja)>();
        }

        /// <summary>
        /// Even-odd ray test, with j trailing i so each edge is visited once. Horizontal edges fail
        /// the first test, which avoids dividing by zero. An empty list returns false.
        /// </summary>
        private static bool IsPointInsidePolygon(List<XYZ> poligono, double x, double y)
        {
            bool dentro = false;
            int j = poligono.Count - 1;
            for (int i = 0; i < poligono.Count; j = i++)
            {
                if (poligono[i].Y > y != poligono[j].Y > y &&
                    x < (poligono[j].X - poligono[i].X) * (y - poligono[i].Y) / (poligono[j].Y - poligono[i].Y) + poligono[i].X)
                    dentro = !dentro;
            }
            return dentro;
        }

        /// <summary>
        /// Returns how many notes were created. Each new note's box is appended to textCajas, which
        /// the caller owns.
        /// </summary>
        private static int PlaceColumnLabels(Document doc, ViewPlan plan, ColumnContext datosNivel,
            Dictionary<ElementId, string> rotulos, int escala, ElementId textTypeId, List<BoundingBox> textCajas)
        {
            int total = 0;
            double nivel = datosNivel.Nivel.ProjectElevation;
            // Built for all columns beforehand, so a label also avoids columns not yet processed.
            var contornos = new List<KeyValuePair<ElementId, BoundingBox>>();
            foreach (FamilyInstance col in datosNivel.Columnas)
            {
                var bb = col.get_BoundingBox(null);
                if (bb != null)
                    contornos.Add(new KeyValuePair<ElementId, BoundingBox>(col.Id, new BoundingBox(bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y)));
            }
            foreach (FamilyInstance col in datosNivel.Columnas)
            {
                if (!rotulos.TryGetValue(col.Id, out string nombre)) continue;
                var bb = col.get_BoundingBox(null);
                if (bb == null) continue;

                var puntosLocales = GetColumnOutline(col);
                // Fewer than three points cannot form an outline, so bounding-box corners are used
                // instead.
                var candidatos = puntosLocales.Count >= 3 ? GetCandidatePlacements(puntosLocales, nombre, escala) : new List<(XYZ pos, HorizontalTextAlignment h, VerticalTextAlignment v, BoundingBox caja)>();
                if (candidatos.Count == 0)
                    candidatos = Enumerable.Range(0, 4).Select(i => ComputeLabelPlacement(bb, nombre, escala, i)).ToList();

                // If every candidate collides, the best-ranked one is still used.
                var elegido = candidatos[0];
                foreach (var esquina in candidatos)
                {
                    if (!textCajas.Any(o => esquina.caja.Overlaps(o)) && !contornos.Any(o => o.Key != col.Id && esquina.caja.Overlaps(o.Value)))
                    {
                        elegido = esquina;
                        break;
                    }
                }

                // A failed note is skipped, not counted, and its box is not recorded.
                try
                {
                    var opciones = new TextNoteOptions(textTypeId) { HorizontalAlignment = elegido.h, VerticalAlignment = elegido.v };
                    TextNote.Create(doc, plan.Id, new XYZ(elegido.pos.X, elegido.pos.Y, nivel), nombre, opciones);
                    textCajas.Add(elegido.caja);
                    total++;
                }
                catch (Exception)
                {
                }
            }
            return total;
        }
    }
}
