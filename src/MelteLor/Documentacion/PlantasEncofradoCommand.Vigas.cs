/*
 * Fits a plan view to one level's structure, draws the beam and slab faces in that view, and
 * labels the beams. The crop is set to the union of the beam, slab and column bounding boxes,
 * widened by the grid lines that are re-extended over them. Each visible beam's upward faces and
 * each slab's top faces are traced as flat detail lines. Beams are then labelled with their
 * section size and, when sloped, their slope. All steps read the same ColumnContext (view, level,
 * floor, beams, slabs, columns). Labels go through a LabelLayoutState whose occupied-box list
 * comes from the caller, so later text avoids earlier text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Annotations;
using App.Icons;
using Autodesk.Revit.DB;
using MelteLor.Comun;
using Geometry;
using static Resources.Messages;

namespace MelteLor.Documentacion;

public partial class PlantasEncofradoCommand : ComandoSeguro
{
    /// <summary>
    /// Ajusta el recorte de la vista a las columnas + vigas + losas de la planta +
    /// todas las grillas que las cruzan (prolongándolas hasta cubrir el conjunto).
    ///
    /// La extensión de cada grilla en la vista de planta se fija como
    /// DatumExtentType.ViewSpecific y se gestiona con SetCurveInView.
    /// </summary>
    private static void FitCropBoxToElements(Document doc, ColumnContext c)
    {
        ViewPlan vp = c.Vista;

        // Bounding boxes de todos los elementos estructurales del nivel.
        List<BoundingBoxXYZ> bboxes = c.Vigas.Cast<Element>()
                                            .Concat(c.Losas)
                                            .Concat(c.Columnas)
                                      .Select(e => e.get_BoundingBox(null))
                                      .Where(b => b != null)
                                      .ToList();
        // With no bounding box at all there is nothing to fit, so the crop and the grids are left
        // untouched.
        if (bboxes.Count == 0) return;

        double minX = bboxes.Min(b => b.Min.X), minY = bboxes.Min(b => b.Min.Y);
        double maxX = bboxes.Max(b => b.Max.X), maxY = bboxes.Max(b => b.Max.Y);

        // Centro geométrico del conjunto y cuadrado límite de 15 m de margen.
        double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2, M = 49.212598425196845;
        // The clamping square is the larger extent plus M, centred on the set, so grid ends can
        // push the bounds at most M/2 past the structure; e.g. a 20 by 10 set gives lado = 20 + M
        // and X limits cx ± (10 + M/2).
        double lado = System.Math.Max(maxY - minY, maxX - minX) + M;

        // Esquinas del conjunto en planta: cada grilla se extiende hasta cubrir su proyección.
        double xMin = minX, yMin = minY, xMax = maxX, yMax = maxY;
        // EXT is added past the outermost projected corner at both ends of every grid.
        double EXT = 8.202099737532807;
        // All four corners are used because for a skewed grid the extreme projections can fall on
        // either diagonal.
        XYZ[] wp = new[]
        {
            new XYZ(xMin, yMin, 0),
            new XYZ(xMax, yMax, 0),
            new XYZ(xMin, yMax, 0),
            new XYZ(xMax, yMin, 0)
        };

        // Only grids collected in this view are processed, so other grids neither move nor widen
        // the crop.
        foreach (Grid g in new FilteredElementCollector(doc, vp.Id).OfClass(typeof(Grid)).Cast<Grid>())
        {
            // Non-straight grids are skipped entirely: they are neither extended nor used to widen
            // the bounds.
            if (!(g.Curve is Line gridLine)) continue;

            Line gridOrig = null;
            try
            {
                // Both ends are switched to view-specific first, so the curve read and set below
                // is this plan's own extent.
                g.SetDatumExtentType(DatumEnds.End0, vp, DatumExtentType.ViewSpecific);
                g.SetDatumExtentType(DatumEnds.End1, vp, DatumExtentType.ViewSpecific);

                // Proyecta las esquinas del conjunto sobre la dirección de la grilla y fija
                // la extensión entre los extremos (más el margen) para que la grilla
                // visible cubra toda la geometría de la planta.
                if (g.GetCurvesInView(DatumExtentType.ViewSpecific, vp)
                     .FirstOrDefault() is Line gridCurve0)
                {
                    XYZ e0 = gridCurve0.GetEndPoint(0);
                    // The direction is flattened to XY; a grid whose direction has almost no plan
                    // component is left at its current extent.
                    XYZ dRaw = (gridCurve0.GetEndPoint(1) - e0).Normalize();
                    var d2 = new XYZ(dRaw.X, dRaw.Y, 0);
                    if (d2.GetLength() > 1e-9)
                    {
                        d2 = d2.Normalize();

                        // sMin and sMax are signed distances from e0 along the grid; e.g. corners
                        // projecting to -3 and 25 give ends at -3 - EXT and 25 + EXT, keeping e0's
                        // elevation.
                        double sMin = wp.Min(p => (p - e0).DotProduct(d2)) - EXT;
                        double sMax = wp.Max(p => (p - e0).DotProduct(d2)) + EXT;

                        XYZ newEnd0 = new(e0.X + d2.X * sMin, e0.Y + d2.Y * sMin, e0.Z);
                        XYZ newEnd1 = new(e0.X + d2.X * sMax, e0.Y + d2.Y * sMax, e0.Z);
                        gridOrig = Line.CreateBound(newEnd0, newEnd1);
                        // gridOrig holds the new line only after the set succeeds; any exception
                        // resets it, so the grid's own curve is used for the bounds instead.
                        g.SetCurveInView(DatumExtentType.ViewSpecific, vp, gridOrig);
                    }
                }
            }
            catch (Exception) { gridOrig = null; }

            // Amplía los límites con los extremos de la grilla (la ajustada o, si no se
            // pudo ajustar, la original), acotados al cuadrado límite.
            var checkEnds = gridOrig != null
                ? new[] { gridOrig.GetEndPoint(0), gridOrig.GetEndPoint(1) }
                : new[] { gridLine.GetEndPoint(0), gridLine.GetEndPoint(1) };
            // Each end is clamped into the square before widening the bounds, so a very long grid
            // cannot stretch the crop beyond that margin.
            foreach (XYZ pt in checkEnds)
            {
                double sCross = ValueHelpers.Clamp(pt.X, cx - lado / 2, cx + lado / 2);
                double tCross = ValueHelpers.Clamp(pt.Y, cy - lado / 2, cy + lado / 2);
                minX = System.Math.Min(minX, sCross);
                maxX = System.Math.Max(maxX, sCross);
                minY = System.Math.Min(minY, tCross);
                maxY = System.Math.Max(maxY, tCross);
            }
        }

        // OVERLAY pads all four sides of the final model-space bounds.
        double OVERLAY = 4.921259842519684;
        var crop = vp.CropBox;
        // CropBox Min and Max are in the crop's own frame, so the model corners are mapped through
        // the inverse transform and the extremes taken again, which also covers a rotated view.
        var inv = crop.Transform.Inverse;   // modelo → alineado a vista

        var pts = new[]
        {
            new XYZ(minX - OVERLAY, minY - OVERLAY, 0),
            new XYZ(maxX + OVERLAY, maxY + OVERLAY, 0),
            new XYZ(minX - OVERLAY, maxY + OVERLAY, 0),
            new XYZ(maxX + OVERLAY, minY - OVERLAY, 0),
        }.Select(p => inv.OfPoint(p)).ToList();

        // The existing crop Z values are kept, so only the plan extent changes.
        crop.Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), crop.Min.Z);
        crop.Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), crop.Max.Z);
        vp.CropBoxActive = true;
        vp.CropBox = crop;
        // The crop stays active while its boundary is hidden on the drawing.
        vp.CropBoxVisible = false;
    }

    /// <summary>
    /// Gathers edge points of the element's fine-detail geometry; PlaceBeamLabels projects them to
    /// measure section size and label extents, and skips a beam whose list comes back empty.
    /// </summary>
    private static List<XYZ> CollectOutlinePoints(Element e)
    {
        // The collector struct is passed by ref so the recursive walk fills this local's list.
        EdgePointCollector tmp;
        tmp.Points = new List<XYZ>();

        CollectEdgePoints(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), ref tmp);

        return tmp.Points;
    }

    private static string GetElementMark(Element e) => ElementNaming.GetElementLabel(e);

    /// <summary>
    /// Multiplies by 100 and formats with the format from ic() under the invariant culture, so the
    /// decimal separator does not depend on the user's locale.
    /// </summary>
    private static string FormatCentimeters(double pies) => (pies * 100).ToString(ic(), CultureInfo.InvariantCulture);

    /// <summary>Dibuja las caras de vigas y losas de la planta en la vista indicada.
    /// Devuelve la cantidad de elementos dibujados.</summary>
    private static int DrawVisibleEdges(Document doc, ViewPlan vp, ColumnContext c,
                               HashSet<ElementId> visibles, GraphicsStyle? estilo)
    {
        // vistos counts elements that yielded at least one face, not lines drawn.
        int vistos = 0;
        // Every edge point is flattened to the level's project elevation so the detail lines lie
        // in the plan.
        var z = c.Nivel.ProjectElevation;

        foreach (var e in c.Vigas.Cast<Element>().Concat(c.Losas))
        {
            // Only elements in the caller's visible set are drawn.
            if (!visibles.Contains(e.Id)) continue;

            FaceCollector colector;
            colector.caras = new List<Face>();

            try
            {
                if (e is Floor fl)
                {
                    // En las losas solo se dibujan las caras superiores.
                    colector.caras.AddRange(GetTopFaces(fl));
                }
                else
                {
                    var g = e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
                    CollectUpwardFaces(g, ref colector);
                }

                foreach (var f in colector.caras)
                    foreach (var cl in f.GetEdgesAsCurveLoops())
                        foreach (Autodesk.Revit.DB.Curve cv in cl)
                        {
                            // Curves are tessellated so arcs become chains of straight detail
                            // lines; n tessellation points give n-1 segments.
                            var ts = cv.Tessellate();
                            for (int i = 0; i + 1 < ts.Count; i++)
                                CreateDetailLine(doc, vp, new XYZ(ts[i].X, ts[i].Y, z),
                                                  new XYZ(ts[i + 1].X, ts[i + 1].Y, z), estilo);
                        }

                if (colector.caras.Count > 0) vistos++;
            }
            catch (Exception ex)
            {
                // A failure on one element is logged and the loop moves on to the rest.
                ModoPrueba.Registrar(bmy() + ex.Message);
            }
        }

        return vistos;
    }

    /// <summary>
    /// Returns how many size labels were placed; slope notes are not counted.
    /// </summary>
    private static int PlaceBeamLabels(Document doc, ViewPlan vp, ColumnContext c, int escala, ElementId tipoTexto,
        Dictionary<ElementId, string> rotulosConNivel, List<BoundingBox> ocupadas)
    {
        // estado holds the caller's ocupadas list itself, so every placed note is seen by later
        // placements and by the caller.
        var estado = new LabelLayoutState
        {
            ocupadas = ocupadas,
            tipoTexto = tipoTexto,
            doc = doc,
            View = vp,
            escala = escala,
        };

        // Geometría de cada viga: ancho y alto de sección [cm] a partir de sus puntos.
        var vigasInfo = new List<(FamilyInstance fi, Line ln, double dup, double dpar, List<XYZ> pts)>();
        foreach (FamilyInstance fi in c.Vigas)
        {
            if (!(fi.Location is LocationCurve lc) || !(lc.Curve is Line ln)) continue;
            var l = new XYZ(ln.Direction.X, ln.Direction.Y, 0).Normalize();
            var n = new XYZ(-l.Y, l.X, 0);   // perpendicular en planta (plano XY)
            // w is perpendicular to both the beam axis and the plan normal n, so for a level beam
            // it points vertically and its spread gives the section depth.
            var w = ln.Direction.CrossProduct(n).Normalize();
            var pts = CollectOutlinePoints(fi);
            if (pts.Count == 0) continue;
            // Width is the outline spread along n, depth the spread along w, both converted and
            // rounded; e.g. a spread of 0.9843 along n gives 30.
            double dup = System.Math.Round((pts.Max(p => p.DotProduct(n)) - pts.Min(p => p.DotProduct(n))) / MetersToFeet * 100);
            double dpar = System.Math.Round((pts.Max(p => p.DotProduct(w)) - pts.Min(p => p.DotProduct(w))) / MetersToFeet * 100);
            vigasInfo.Add((fi, ln, dup, dpar, pts));
        }

        // Numeración de vigas sin marca propia: se agrupan por sección (ancho × alto) y
        // cada grupo recibe el siguiente número libre del piso.
        var normV = new Dictionary<ElementId, string>();
        // Marks used by any structural framing instance in the document are gathered
        // case-insensitively, so generated names skip them.
        var usados = new FilteredElementCollector(estado.doc).OfCategory(BuiltInCategory.OST_StructuralFraming)
                                                        .WhereElementIsNotElementType()
                                                        .Select(GetElementMark)
                                                        .Where(s => !string.IsNullOrEmpty(s))
                                                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
        int numero = 1;
        // Only unmarked beams are numbered; larger groups come first and ties go to the larger
        // dpar, so the most common section gets the lowest free number.
        foreach (var grp in vigasInfo
            .Where(vt => string.IsNullOrEmpty(GetElementMark(vt.fi)))
            .GroupBy(vt => (vt.dup, vt.dpar))
            .OrderByDescending(g => g.Count())
            .ThenByDescending(g => g.Key.Item2))
        {
            while (ElementNaming.ContainsName(usados, string.Format(bmZ(), c.Piso, numero))) numero++;
            foreach (var vt in grp)
                normV[vt.fi.Id] = string.Format(bmZ(), c.Piso, numero);
            // The number advances after each group, and the while loop above skips any number
            // whose formatted name is already used.
            numero++;
        }

        int creados = 0;
        double lbase = c.Nivel.ProjectElevation;

        // Columnas: obstáculos fijos + rótulos de columna ya colocados.
        estado.fijas = new List<BoundingBox>();
        estado.rotulosColumna = new List<BoundingBox>();
        // Column boxes become fixed obstacles; a column that also has an entry in rotulosConNivel
        // adds that label's computed box as well.
        foreach (FamilyInstance fi in c.Columnas)
        {
            BoundingBoxXYZ bb = fi.get_BoundingBox(null);
            if (bb == null) continue;
            estado.fijas.Add(new BoundingBox(bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y));
            if (!rotulosConNivel.TryGetValue(fi.Id, out string r)) continue;
            estado.rotulosColumna.Add(ComputeLabelPlacement(bb, r, estado.escala, 0).Item4);
        }
        estado.altoT = CreateSheets(bmz(), 2.2, false, estado.escala).Item2;

        foreach (var (fi, ln, dup, dpar, todosLosPuntos) in vigasInfo)
        {
            var geo = new LabelGeometry();

            // Beams shorter than this length get no labels.
            if (ln.Length < 2.6246719160104988) continue;

            // Eje de la viga en planta, orientado siempre hacia +X (o +Y si es vertical).
            var e0 = ln.GetEndPoint(0);
            var e1 = ln.GetEndPoint(1);
            geo.Direction = new XYZ(e1.X - e0.X, e1.Y - e0.Y, 0).Normalize();
            // The axis is turned to point toward +X, or +Y when vertical, so labels read the same
            // way whichever end the beam starts from; e.g. (-1, 0) becomes (1, 0).
            if (geo.Direction.X < -1e-6 || (System.Math.Abs(geo.Direction.X) <= 1e-6 && geo.Direction.Y < 0)) geo.Direction = geo.Direction.Negate();
            geo.Normal = new XYZ(-geo.Direction.Y, geo.Direction.X, 0);
            geo.medio = (e0 + e1) / 2;
            geo.Origin = new XYZ(geo.medio.X, geo.medio.Y, lbase);
            // Spacing is half the beam width plus a gap that grows with the view scale, so the
            // text clears the beam face.
            geo.Spacing = dup / 100 * MetersToFeet / 2 + 0.0026246719160104987 * estado.escala;   // cara + separación mínima
            var marca = GetElementMark(fi);
            // A beam's own mark wins; otherwise the name generated in normV is used, with bmz()
            // when no entry exists.
            var prefijo = marca != null && marca.Length > 0 ? marca : CollectionExtensions.GetValueOrDefault(normV, fi.Id, bmz());
            string etiqueta = string.Format(ble(), prefijo, dup, dpar);
            geo.MinPosition = todosLosPuntos.Min(p => geo.ProjectAlongDirection(p));
            geo.MaxPosition = todosLosPuntos.Max(p => geo.ProjectFromCenter(p));

            // Side 1 is tried before -1; when no slot is free the label still goes at offset 0 on
            // side 1.
            var hueco = geo.FindFreeSlot(CreateSheets(etiqueta, 2.2, false, estado.escala).Item1, new[] { 1, -1 }, ref estado);
            var (desp, lado) = hueco ?? (0d, 1);

            // Only a successful placement is counted; a failed one is skipped without logging.
            try { geo.PlaceNote(etiqueta, desp, lado, ref estado); creados++; }
            catch (Exception) { }

            double inclinacion = GetInclination(fi);
            // A slope note appears only from 0.01 upward, on the side opposite the size label,
            // defaulting to that label's offset when no slot is free.
            if (inclinacion >= 0.01)
            {
                string texP = bNA() + FormatCentimeters(inclinacion) + aGM();
                hueco = geo.FindFreeSlot(CreateSheets(texP, 2.2, false, estado.escala).Item1, new[] { -lado }, ref estado);
                var (despP, ladoP) = hueco ?? (desp, -lado);
                try { geo.PlaceNote(texP, despP, ladoP, ref estado); }
                catch (Exception) { }
            }
        }
        return creados;
    }
}
