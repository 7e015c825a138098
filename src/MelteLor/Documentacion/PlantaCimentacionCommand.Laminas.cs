/*
 * Builds a foundation-plan sheet and, when needed, continuation sheets of section views, all laid
 * out in sheet millimetres and converted to feet for the Revit API. CreatePlantaCimentacionSheet
 * draws the frame and places the plan. It then tries to fit every section view beside or below the
 * plan with FitViews and places them with PlaceViewports. Otherwise it spreads them over sheets
 * built by CreateOverflowSheets, and DeleteSheetsAfter removes continuation sheets beyond the new
 * count. The tables, notes and title block go in the right-hand column; the notes come last
 * because they cite the continuation sheet numbers. The remaining helpers cover geometry queries
 * and category overrides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using MelteLor.Comun;
using MelteLor.Ubicacion;

namespace MelteLor.Documentacion
{
    public partial class PlantaCimentacionCommand : ComandoSeguro
    {
        /// <summary>
        /// Used for counts and the scale shown to the user, while dimensions and depths are
        /// formatted with Inv.
        /// </summary>
        private static readonly CultureInfo LocalCulture = CultureInfo.GetCultureInfo(Resources.Messages.Cultura());
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// A level counts as foundation when its lowercased name contains any one of the four
        /// resource strings.
        /// </summary>
        internal static bool IsFoundationLevel(Level nivel) { var s = nivel.Name.ToLowerInvariant(); return s.Contains(Resources.Messages.NivelCimentacion()) || s.Contains(Resources.Messages.NivelSotano()) || s.Contains(Resources.Messages.NivelBasement()) || s.Contains(Resources.Messages.NivelParking()); }

        /// <summary>
        /// Output values: errorInit comes from sheet creation, otras holds the continuation sheets
        /// (empty when everything fits), and cabeFicha is true only when every view in vistas was
        /// placed on this sheet.
        /// </summary>
        private static ViewSheet CreatePlantaCimentacionSheet(Document doc, ViewPlan plan, int escala, List<ColumnRecord> lZap, List<BeamItem> lCol, List<FloorPlacement> lMur, Dictionary<ElementId, string> codZ, Dictionary<ElementId, string> codC, Dictionary<ElementId, string> codP, int paginaIni, Level nivelRef, List<string> faltas, List<FootingRecord> vistas, bool colLocalizados, out bool errorInit, out List<ViewSheet> otras, out bool cabeFicha)
        {
            // The three code dictionaries let the writer turn each record into the grouping key
            // used by the tables below.
            var ctx = new LabelWriter { CodesZ = codZ, CodesP = codP, CodesC = codC };
            var sheet = ElevacionesCommand.GetOrCreateSheet(doc, Resources.Messages.CortesNumero(), Resources.Messages.CortesHoja(), Resources.Messages.CortesDesc(), 1, faltas, out errorInit);
            // Clearing first lets the command be rerun on an existing sheet without duplicating
            // drawn content.
            LaminaVolumetria.ClearSheetContents(doc, sheet);
            ctx.Writer = new LaminaVolumetria.SheetDrawer(doc, sheet);
            ctx.Writer.DrawRectangle(Gap, Gap, 831, 584);
            ctx.Writer.DrawRectangle(12, 12, 829, 582);
            ctx.Writer.DrawLine(InfoColumnX, 12, InfoColumnX, 582);
            ctx.Writer.DrawLine(InfoColumnX, 120, 829, 120);

            // The plan is first centred at (315, 305) mm in the drawing area; it stays there
            // unless all section views fit.
            var vp = LaminaVolumetria.PlaceViewport(doc, sheet, plan, new XYZ(315 * FeetPerMillimetre, 305 * FeetPerMillimetre, 0));

            otras      = new List<ViewSheet>();
            cabeFicha  = false;
            if (vistas.Count > 0)
            {
                var botVp = vp?.GetBoxOutline();
                if (botVp != null)
                {
                    // Plan size in millimetres, measured while the plan is still centred; the
                    // candidate zones assume this size after it is moved to the top-left corner.
                    double wMm = (botVp.MaximumPoint.X - botVp.MinimumPoint.X) / FeetPerMillimetre,
                           hMm = (botVp.MaximumPoint.Y - botVp.MinimumPoint.Y) / FeetPerMillimetre;
                    // (mz, tz) = (18, 566) mm is the top-left corner the plan is moved to when the
                    // views fit.
                    double mz = 18, tz = 566;

                    // Zone one is the strip to the right of the plan, 12 mm clear, up to x = 612;
                    // zone two is the band below it, 26 mm clear, down to y = 34. For example, a
                    // 300 × 200 mm plan gives zones (330, 366, 612, 566) and (18, 34, 612, 340).
                    var candidatos = new List<(double x0, double y0, double x1, double y1)>
                    {
                        (mz + wMm + 12, tz - hMm, 612, tz),
                        (mz, 34, 612, tz - hMm - 26),
                    };
                    var pos = new List<(double x, double y)>();
                    // Placement is all-or-nothing: with even one view left over, none are placed
                    // here and the plan keeps its centred position.
                    if (FitViews(vistas, 0, candidatos, pos) == vistas.Count)
                    {
                        cabeFicha = true;
                        var cActual = (botVp.MinimumPoint + botVp.MaximumPoint) / 2.0;
                        // The offset moves the outline's minimum X to mz and its maximum Y to tz,
                        // leaving the plan's top-left corner at (18, 566) mm.
                        vp.SetBoxCenter(cActual + new XYZ((mz * FeetPerMillimetre) - botVp.MinimumPoint.X, (tz * FeetPerMillimetre) - botVp.MaximumPoint.Y, 0));
                        // Regenerating makes the outline read further down for the plan label
                        // reflect the move.
                        doc.Regenerate();
                        // Section numbering starts at 2 on this sheet.
                        PlaceViewports(doc, sheet, ctx.Writer, vistas, 0, pos, 2);
                    }
                }
            }

            double fx = 22, fy = 34;
            var outB = vp?.GetBoxOutline();
            // The label sits 4 mm inside the plan's left edge and 12 mm below its bottom, but
            // never left of x = 22 or below y = 34; those are also the fallback values when there
            // is no viewport.
            if (outB != null) { fx = Math.Max(18, outB.MinimumPoint.X / FeetPerMillimetre) + 4; fy = Math.Max(34, (outB.MinimumPoint.Y / FeetPerMillimetre) - 12); }
            ctx.Writer.DrawCircle(fx + 5, fy, 5);
            ctx.Writer.DrawText(fx + 3.2, fy + 2.4, Resources.Messages.CortesTitulo(), 4, true);
            ctx.Writer.DrawText(fx + 13, fy + 5.5, Resources.Messages.CortesHoja(), 4.5, true);
            ctx.Writer.DrawLine(fx + 13, fy - 1, fx + 140, fy - 1);
            ctx.Writer.DrawText(fx + 13, fy - 2.5, Resources.Messages.CortesEscalaLbl() + escala.ToString(Resources.Messages.NumFormato(), LocalCulture) + Resources.Messages.CortesDe() + nivelRef.Name, 2.6, false);

            // The tables start at the top of the info column and each WriteLines call moves
            // OriginY down, so the three tables and the notes stack in order.
            ctx.OriginX = 628; ctx.OriginY = 570;
            ctx.col = new[] { 0.0, 22, 44, 66, 88, 106 };

            if (lZap.Count > 0)
            {
                ctx.Writer.DrawText(ctx.OriginX, ctx.OriginY, Resources.Messages.CortesZapatas(), 3.5, true); ctx.OriginY -= 8;
                ctx.WriteLines(new[] { Resources.Messages.ColCodigo(), Resources.Messages.ColAncho(), Resources.Messages.ColLargo(), Resources.Messages.ColCanto(), Resources.Messages.ColCantidad(), Resources.Messages.ColFondo() }, true);
                ctx.Writer.DrawLine(ctx.OriginX, ctx.OriginY + 1.5, ctx.OriginX + 200, ctx.OriginY + 1.5);
                // Rows are grouped by code and sorted ordinally. Dimensions come from the first
                // record of the group, so every member is assumed to share them; the last column
                // is the smallest depth in the group.
                foreach (var grupo in lZap.GroupBy(ctx.ItemCode).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    var m = grupo.First();
                    var v = new[] { grupo.Key, FormatNumber(m.Width), FormatNumber(m.Length), FormatNumber(m.Height), grupo.Count().ToString(LocalCulture), grupo.Min(DelegateCache.Instance.GetCuboidFondoB).ToString(Resources.Messages.FormatoCota(), Inv) };
                    ctx.WriteLines(v, false);
                }
                ctx.OriginY -= 6;
            }

            if (lMur.Count > 0)
            {
                ctx.Writer.DrawText(ctx.OriginX, ctx.OriginY, Resources.Messages.CortesLosas(), 3.5, true); ctx.OriginY -= 8;
                ctx.WriteLines(new[] { Resources.Messages.ColCodigo(), Resources.Messages.ColEspesor(), Resources.Messages.ColArea(), Resources.Messages.ColCantidad(), Resources.Messages.ColFondo() }, true);
                ctx.Writer.DrawLine(ctx.OriginX, ctx.OriginY + 1.5, ctx.OriginX + 200, ctx.OriginY + 1.5);
                foreach (var grupo in lMur.GroupBy(ctx.PieceCode).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    // Slab area is the group's total, while thickness is taken from its first
                    // member.
                    var v = new[] { grupo.Key, FormatNumber(grupo.First().Espesor), grupo.Sum(DelegateCache.Instance.PieceArea).ToString(Resources.Messages.Decimal1(), Inv), grupo.Count().ToString(LocalCulture), grupo.Min(DelegateCache.Instance.PieceDepth).ToString(Resources.Messages.FormatoCota(), Inv) };
                    ctx.WriteLines(v, false);
                }
                ctx.OriginY -= 6;
            }
            if (lCol.Count > 0)
            {
                ctx.Writer.DrawText(ctx.OriginX, ctx.OriginY, Resources.Messages.CortesVigas(), 3.5, true); ctx.OriginY -= 8;
                ctx.WriteLines(new[] { Resources.Messages.ColCodigo(), Resources.Messages.ColVigaAncho(), Resources.Messages.ColVigaCanto(), Resources.Messages.ColVigaLargo(), Resources.Messages.ColCantidad(), Resources.Messages.ColFondo() }, true);
                ctx.Writer.DrawLine(ctx.OriginX, ctx.OriginY + 1.5, ctx.OriginX + 200, ctx.OriginY + 1.5);
                foreach (var grupo in lCol.GroupBy(ctx.BeamCode).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    var m = grupo.First();
                    // Beam length is the group's summed length; width and height come from its
                    // first member.
                    var v = new[] { grupo.Key, FormatNumber(m.Ancho), FormatNumber(m.Alto), FormatNumber(grupo.Sum(DelegateCache.Instance.BeamLength)), grupo.Count().ToString(LocalCulture), grupo.Min(DelegateCache.Instance.BeamDepth).ToString(Resources.Messages.FormatoCota(), Inv) };
                    ctx.WriteLines(v, false);
                }
            }
            // Continuation sheets are built only when the views did not all fit here.
            if (vistas.Count > 0 && !cabeFicha)
                otras = CreateOverflowSheets(doc, vistas, sheet, faltas);

            // Removes leftover continuation sheets numbered above the count just built. When
            // everything fitted, otras is empty and deletion starts from the first one.
            DeleteSheetsAfter(doc, otras.Count);
            ctx.OriginY -= 8; ctx.Writer.DrawText(ctx.OriginX, ctx.OriginY, Resources.Messages.CortesNotas(), 3.5, true); ctx.OriginY -= 8;
            var np = new List<string> { Resources.Messages.CortesNota1(), Resources.Messages.CortesNota2(), Resources.Messages.CortesNota3(), Resources.Messages.CortesNota4(), Resources.Messages.CortesNota5(), Resources.Messages.CortesNota6(), Resources.Messages.CortesNota7() };
            if (colLocalizados && lZap.Count > 0) { np.Add(Resources.Messages.CortesNotaCol()); np.Add(Resources.Messages.CortesNotaColPt()); }
            if (lMur.Count > 0) { np.Add(Resources.Messages.CortesNotaMurs()); np.Add(Resources.Messages.CortesNotaMursPt()); }
            // The section note either says all views are on this sheet or lists the continuation
            // sheet numbers, which is why the notes are written after those sheets exist.
            if (vistas.Count > 0) { np.Add(cabeFicha ? Resources.Messages.CortesNotaPlusHorTodos() : Resources.Messages.CortesNotaCinForas() + string.Join(Resources.Messages.SheetSep(), otras.Select(o => o.SheetNumber)) + Resources.Messages.CortesDot()); np.Add(Resources.Messages.CortesNotaTag()); np.Add(Resources.Messages.CortesNotaLinia()); }
            foreach (var pt in np) { ctx.Writer.DrawText(ctx.OriginX, ctx.OriginY, pt, 2.5, false); ctx.OriginY -= 5; }

            LaminaVolumetria.DrawTitleBlock(ctx.Writer, InfoColumnX, 829, 12, 120, ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Name), Resources.Messages.CortesHoja(), ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Address), Resources.Messages.CortesEscalaTitulo() + escala.ToString(Inv), sheet.SheetNumber);
            return sheet;
        }

        /// <summary>
        /// Fills the zones in order, placing views left to right in rows from each zone's top-left
        /// corner, and adds each view's top-left corner to pos. It returns how many views from
        /// inicio were placed. Zones narrower or shorter than 20 mm are skipped. When a view does
        /// not fit, the loop moves to the next zone with the same view, so views are never
        /// reordered.
        /// </summary>
        private static int FitViews(List<FootingRecord> vistas, int inicio, IList<(double x0, double y0, double x1, double y1)> zonas, List<(double x, double y)> pos)
        {
            int col = inicio;
            foreach (var (zx0, zy0, zx1, zy1) in zonas)
            {
                if (zx1 - zx0 < 20 || zy1 - zy0 < 20) continue;
                double rx = zx0, ry = zy1, fila = 0;
                while (col < vistas.Count)
                {
                    double w = vistas[col].AnchoMm, h = vistas[col].AltoMm + TituloCorte;
                    // Wraps to a new row only when the row already holds a view. The next row
                    // starts 6 mm below the tallest view of the previous one. For example, a 100 ×
                    // 80 view (h = 94) at (18, 566) leaves rx = 128; a 500-wide view then wraps to
                    // (18, 466) in zone (18, 34, 612, 566).
                    if (rx > zx0 && rx + w > zx1) { rx = zx0; ry -= fila + 6; fila = 0; }
                    // A view wider than the zone, even at the start of a row, or one that would
                    // cross the zone bottom ends the zone.
                    if (rx + w > zx1 || ry - h < zy0) break;
                    pos.Add((rx, ry));
                    rx += w + Gap;
                    fila = Math.Max(fila, h);
                    col++;
                }
            }
            return col - inicio;
        }

        private static void PlaceViewports(Document doc, ViewSheet sheet, LaminaVolumetria.SheetDrawer dibujo, List<FootingRecord> vistas, int inicio, List<(double x, double y)> pos, int pagina0)
        {
            // pos may be shorter than the rest of vistas; only the views that have a position are
            // placed.
            for (var k = 0; k < pos.Count && inicio + k < vistas.Count; k++)
            {
                var c = vistas[inicio + k];
                var (x0, y0) = pos[k];
                // pos holds top-left corners, so the viewport centre is shifted by half the view's
                // width right and half its height down.
                var vp = LaminaVolumetria.PlaceViewport(doc, sheet, c.Section, new XYZ((x0 + c.AnchoMm / 2) * FeetPerMillimetre, (y0 - c.AltoMm / 2) * FeetPerMillimetre, 0));
                double tx = x0, ty = y0 - c.AltoMm - 8;
                {
                var o = vp?.GetBoxOutline();
                // The label is anchored to the real viewport outline when one exists, 8 mm below
                // its bottom edge; otherwise it is estimated from the requested size.
                if (o != null) { tx = o.MinimumPoint.X / FeetPerMillimetre; ty = o.MinimumPoint.Y / FeetPerMillimetre - 8; }
                }
                dibujo.DrawCircle(tx + 4, ty, 4);
                // The section number is pagina0 + k, so numbering restarts on every sheet that
                // calls this.
                dibujo.DrawText(tx + 2.6, ty + 2, (pagina0 + k).ToString(Inv), 3.2, true);
                dibujo.DrawText(tx + 11, ty + 4.5, Resources.Messages.CortesSecctio() + c.Codigo, 3.5, true);
                // The title underline is at least 50 mm long and otherwise runs to 2 mm short of
                // the view's width.
                dibujo.DrawLine(tx + 11, ty - 0.5, tx + Math.Max(50, c.AnchoMm - 2), ty - 0.5);
                dibujo.DrawText(tx + 11, ty - 1.8, Resources.Messages.CortesEscalaLbl() + EscalaCorte.ToString(Inv), 2.4, false);
            }
        }

        private static string SheetSuffix(int n)
        {
            // The first continuation sheet takes the plain suffix and later ones take the prefix
            // plus their index, e.g. 3 gives prefix + "3".
            return n > 1 ? Resources.Messages.CortesSecc1Pref() + n.ToString(Inv) : Resources.Messages.CortesSecc1();
        }

        private static string SheetTitle(int n) { return n > 1 ? string.Format(Resources.Messages.CortesHojaN1(), Resources.Messages.CortesHojaCont(), n) : Resources.Messages.CortesHojaCont(); }

        /// <summary>
        /// Increments the trailing digits of a sheet number, e.g. "A-103" gives 104. A number with
        /// no trailing digits ("A"), or digits too large for an int, gives 2.
        /// </summary>
        private static int NextSheetNumber(string numero) { var i = numero.Length; while (i > 0 && char.IsDigit(numero[i - 1])) i--; return i >= numero.Length || !int.TryParse(numero.Substring(i), System.Globalization.NumberStyles.Integer, Inv, out var n) ? 2 : n + 1; }

        /// <summary>
        /// Each pass builds one sheet, fits as many remaining views as the single drawing zone
        /// holds, and advances inicio by that count until every view is placed.
        /// </summary>
        private static List<ViewSheet> CreateOverflowSheets(Document doc, List<FootingRecord> vistas, ViewSheet planta, List<string> faltas)
        {
            var hojas = new List<ViewSheet>();
            var pag = NextSheetNumber(planta.SheetNumber);
            int inicio = 0;
            while (inicio < vistas.Count)
            {
                var n0 = hojas.Count + 1;
                // The sheet number passed along is one more than the previous sheet's trailing
                // number, starting after the plan sheet's.
                var sheet = ElevacionesCommand.GetOrCreateSheet(doc, SheetSuffix(n0), SheetTitle(n0), Resources.Messages.CortesDesc(), pag, faltas, out _);
                LaminaVolumetria.ClearSheetContents(doc, sheet);
                var dib = new LaminaVolumetria.SheetDrawer(doc, sheet);
                dib.DrawRectangle(Gap, Gap, 831, 584);
                dib.DrawRectangle(12, 12, 829, 582);
                dib.DrawLine(InfoColumnX, 12, InfoColumnX, 582);
                dib.DrawLine(InfoColumnX, 120, 829, 120);

                var pos = new List<(double x, double y)>();
                int n = FitViews(vistas, inicio, new[] { (18.0, 34.0, 612.0, 566.0) }, pos);
                // A view too large for an empty sheet is still placed alone at the top-left
                // corner, so inicio always advances and the loop ends.
                if (n == 0) { pos.Add((18, 566)); n = 1; }
                PlaceViewports(doc, sheet, dib, vistas, inicio, pos, 1);
                double nx = 628, ny = 570;
                dib.DrawText(nx, ny, Resources.Messages.CortesNotas(), 3.5, true); ny -= 8;
                string[] notes = { Resources.Messages.CortesCont(), Resources.Messages.CortesCont2(), Resources.Messages.CortesCont3(), Resources.Messages.CortesCont4(), Resources.Messages.CortesCont5(), Resources.Messages.CortesCont6(), Resources.Messages.CortesCont7(), Resources.Messages.CortesCont8(),
                    Resources.Messages.CortesPgN() + planta.SheetNumber + Resources.Messages.CortesDot(), Resources.Messages.CortesNota6(), Resources.Messages.CortesNota7() };
                foreach (var pt in notes) { dib.DrawText(nx, ny, pt, 2.5, false); ny -= 5; }
                // The scale shown in this title block is the section scale, not the plan's.
                LaminaVolumetria.DrawTitleBlock(dib, InfoColumnX, 829, 12, 120, ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Name), Resources.Messages.CortesHojaCont(), ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Address), Resources.Messages.CortesEscalaTitulo() + EscalaCorte.ToString(Inv), sheet.SheetNumber);

                hojas.Add(sheet);
                inicio += n;
                pag = NextSheetNumber(sheet.SheetNumber);
            }
            return hojas;
        }

        private static void DeleteSheetsAfter(Document doc, int newPages)
        {
            var planta = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
            var quitar = new List<ElementId>();
            var contador = new SheetCounter();
            // Checks indexes from newPages + 1 up to 50 and gathers every sheet that
            // SheetCounter.MatchesSheet accepts for each one.
            for (contador.TargetIndex = newPages + 1; contador.TargetIndex <= 50; contador.TargetIndex++)
                quitar.AddRange(planta.Where(contador.MatchesSheet).Select(x => x.Id));
            // Distinct keeps a sheet that matched more than one index from being deleted twice. A
            // failed delete is ignored and the rest continue.
            foreach (var id in quitar.Distinct().ToList())
                try { doc.Delete(id); } catch (Exception) { }
        }

        private static bool IsPointOnFace(XYZ p, ref EdgeContext contexto)
        {
            try
            {
                // The point is lifted to the context's Z before projecting, and it counts as on
                // the face only when it lies within 0.001 ft. Any exception counts as not on the
                // face.
                var r = contexto.cara.Project(new XYZ(p.X, p.Y, contexto.ZCoord));
                return r != null && r.Distance < 0.001;
            }
            catch (Exception) { return false; }
        }

        private static double DistanceToNearestEdge(XYZ p, ref EdgeContext contexto)
        {
            // The result is capped at 800 mm, so a point far from every edge, axis and column
            // returns that value.
            double m = 800 * FeetPerMillimetre;
            // Curves are measured at their own start-point height, so the distance is effectively
            // horizontal.
            foreach (var cu in contexto.bordes) m = Math.Min(m, cu.Distance(new XYZ(p.X, p.Y, cu.GetEndPoint(0).Z)));
            foreach (var cu in contexto.ejes) m = Math.Min(m, cu.Distance(new XYZ(p.X, p.Y, cu.GetEndPoint(0).Z)));
            foreach (var b in contexto.columnas)
            {
                // Distance to an axis-aligned column box is zero inside it, e.g. p = (5, 0)
                // against a box spanning x 0–2 and y -1–1 gives dx = 3, dy = 0, distance 3.
                double dx = Math.Max(0, Math.Max(b.Min.X - p.X, p.X - b.Max.X));
                double dy = Math.Max(0, Math.Max(b.Min.Y - p.Y, p.Y - b.Max.Y));
                m = Math.Min(m, Math.Sqrt(dx * dx + dy * dy));
            }
            return m;
        }

        private static void CollectSolidPoints(GeometryElement geometria, ref PointCollector colector)
        {
            if (geometria == null) return;
            // Tessellated edge points of solids with more than negligible volume are collected,
            // and the loop recurses into instance geometry; other geometry objects are skipped.
            foreach (var o in geometria)
                if (o is Solid s && s.Volume > 1e-9) foreach (Edge e in s.Edges) colector.Points.AddRange(e.Tessellate());
                else if (o is GeometryInstance gi) CollectSolidPoints(gi.GetInstanceGeometry(), ref colector);
        }

        private static void ApplyCategoryOverride(BuiltInCategory categoria, OverrideGraphicSettings ajustes, ref DocumentContext contexto)
        {
            // A category missing from the document is skipped, and any failure to apply the
            // override is ignored so the remaining categories can still be set.
            try { var cat = contexto.doc.Settings.Categories[categoria]; if (cat != null) contexto.ViewPlan.SetCategoryOverrides(cat.Id, ajustes); }
            catch (Exception) { }
        }
    }
}
