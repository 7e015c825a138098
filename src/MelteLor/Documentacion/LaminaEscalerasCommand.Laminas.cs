/*
 * Builds and fills stair documentation sheets and marks each stair in plan views with the sheet it
 * was drawn on. CreateStairSheets places the detail views in rows, opens sheets through
 * GetOrCreateSheet, and then writes the legend and title block on every sheet it used. While
 * placing views it stores each result's sheet number in its Hoja field. PlaceStairLabels needs
 * that field, so it must run after CreateStairSheets. The remaining members are text-formatting,
 * geometry and element-creation helpers that keep failures local by catching exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using MelteLor.Comun;
using MelteLor.Ubicacion;
using Msg = Resources.Messages;

namespace MelteLor.Documentacion
{
    public partial class LaminaEscalerasCommand : ComandoSeguro
    {
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Coloca las vistas en filas de izquierda a derecha; se abre una fila nueva debajo cuando no cabe el ancho
        /// o cambia la escalera, y una hoja nueva cuando no cabe el alto.
        /// </summary>
        private static List<ViewSheet> CreateStairSheets(Document doc, List<DetailViewResult> trozos, string numBase, bool continuacion, List<string> msgs)
        {
            var hojas = new List<ViewSheet>();
            // Scales used on each sheet, keyed by sheet id. The title block uses them to print
            // either one shared scale or a pointer to the per-view scales.
            var escalasPorHoja = new Dictionary<ElementId, HashSet<int>>();
            ViewSheet sheet = null;
            LaminaVolumetria.SheetDrawer hoja = null;
            // Cursor in sheet millimetres: x grows to the right and y falls from the top row at
            // 566. altoFila holds the tallest view in the current row, so the next row starts
            // below it.
            double x = 18, y = 566, altoFila = 0;
            // pos numbers the views on the current sheet and restarts at 1. numero is the sheet
            // numeral offered to GetOrCreateSheet for the next sheet.
            int pos = 1, numero = 1;
            string prefijo = "03-";
            DetailViewResult prev = null;
            foreach (DetailViewResult t in trozos)
            {
                // Width reserves room for the view and for the title and notes. Text width is
                // estimated as characters × 1.9 × text height / 2.5. A 20-character title at 3.5
                // mm gives 20 × 1.9 × 3.5 / 2.5 + 12 = 65.2 mm.
                double ancho = Math.Max(t.AnchoMm, Math.Max(t.Titulo.Length * 1.9 * 3.5 / 2.5 + 12,
                    (t.Notas.Select(n => n.Length * 1.9 * 2.2 / 2.5).DefaultIfEmpty(0).Max())));
                // Height adds the view, the title band, one line per note and a 2 mm gap.
                double alto = t.AltoMm + TituloMm + t.Notas.Count * LineaNotaMm + 2;
                // Only a row that already holds a view can be closed. x > 18 also guarantees that
                // prev was set.
                if (sheet != null && x > 18)
                {
                    // A new row starts when the view would pass the right limit of 612 mm or when
                    // it belongs to a different stair from the previous view. This keeps each
                    // stair's views together in one row.
                    if (x + ancho > 612 || t.Info != prev.Info) { x = 18; y -= altoFila + 8; altoFila = 0; }
                }
                // Parsed as sheet == null || (doesn't fit && sheet not empty). A view taller than
                // the free area still goes on an empty sheet instead of opening sheet after sheet.
                if (sheet == null || y - alto < 34 && (x != 18 || y != 566))
                {
                    // The sheet index is one more than the sheets made so far. The numeral and
                    // prefix continue from the previous sheet's number.
                    sheet = GetOrCreateSheet(doc, hojas.Count + 1, numero, msgs, prefijo);
                    // Existing contents are cleared so a reused sheet is redrawn from scratch.
                    LaminaVolumetria.ClearSheetContents(doc, sheet);
                    hoja = (new LaminaVolumetria.SheetDrawer(doc, sheet));
                    hoja.DrawRectangle(Margin, Margin, 831, 584);
                    hoja.DrawRectangle(12, 12, 829, 582);
                    hoja.DrawLine(DividerX, 12, DividerX, 582);
                    hoja.DrawLine(DividerX, 120, 829, 120);
                    hojas.Add(sheet);
                    escalasPorHoja[sheet.Id] = new HashSet<int>();
                    // Continues numbering after this sheet. For example, "03-07" makes the next
                    // requested numeral 8.
                    numero = NextSheetIndex(sheet.SheetNumber);
                    // The prefix is the sheet number without its trailing digits. "03-07" gives
                    // "03-". An all-digit number leaves an empty prefix, which falls back to
                    // "03-".
                    string pre = sheet.SheetNumber.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
                    prefijo = pre != null && pre.Length > 0 ? pre : "03-";
                    x = 18; y = 566; altoFila = 0; pos = 1;
                }
                // The viewport centre is the cursor moved by half the view size. The cursor marks
                // the view's top-left corner in millimetres, and the result is converted to feet.
                var vp = LaminaVolumetria.PlaceViewport(doc, sheet, t.View, new XYZ((x + t.AnchoMm / 2) * MillimetersToFeet, (y - t.AltoMm / 2) * MillimetersToFeet, 0));
                double bx = x, by = y - t.AltoMm - 8;
                // When the viewport exists, the title is anchored to its real outline. Otherwise
                // it uses the estimated bottom of the view. In both cases the title sits 8 mm
                // below.
                var caja = vp?.GetBoxOutline();
                if (caja != null) { bx = caja.MinimumPoint.X / MillimetersToFeet; by = caja.MinimumPoint.Y / MillimetersToFeet - 8; }
                hoja.DrawCircle(bx + 4, by, 4);
                // Position number inside a 4 mm circle, followed by the bold title.
                hoja.DrawText(bx + 2.6, by + 2.0, pos.ToString(Inv), 3.2, true);
                hoja.DrawText(bx + 11, by + 4.5, t.Titulo, 3.5, true);
                // The underline is at least 60 mm long, or the estimated title width plus 2 mm if
                // that is longer.
                hoja.DrawLine(bx + 11, by - 0.5, bx + Math.Max(60, t.Titulo.Length * 1.9 * 3.5 / 2.5 + 2), by - 0.5);
                hoja.DrawText(bx + 11, by - 1.8, "Escala 1:" + t.Escala.ToString(Inv), 2.4, false);
                double sy = by - 7.5;
                foreach (var n in t.Notas) { hoja.DrawText(bx + 11, sy, n, 2.3, false); sy -= LineaNotaMm; }
                // Recorded so the legend and PlaceStairLabels can find which sheet holds this
                // stair.
                t.Hoja = sheet.SheetNumber;
                escalasPorHoja[sheet.Id].Add(t.Escala);
                // Moves right by the reserved width plus the margin.
                x += ancho + Margin;
                altoFila = Math.Max(altoFila, alto);
                prev = t;
                pos++;
            }

            // Project name and address go through CleanProjectInfo. The results fill the title
            // block fields for every sheet.
            string empresa = ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Name),
                   dir = ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Address);
            foreach (var sh in hojas)
            {
                var dibujo = new LaminaVolumetria.SheetDrawer(doc, sh);
                // The legend starts in the right-hand column beside the divider and moves down 5
                // mm per line.
                double sx = DividerX + 8, sy = 570;
                dibujo.DrawText(sx, sy, "01 Escaleras", 3.5, true); sy -= 8;
                var ln = new List<string> { "Datos", "Huella", "Trazado huella", "Contrahuella", "Trazado contrahuella",
                    "Inclinación", "Trazado inclinación", "Pendiente", "Trazado pendiente", "Longitud desarrollo", "Protección de huecos" };
                // Visibility lines are added only when a view placed on this sheet has Visibilidad
                // set.
                if (trozos.Any(t => t.Hoja == sh.SheetNumber && t.Visibilidad)) ln.AddRange(new[] { "Visibilidad de 360°", "Planta transitable", "Trazado visibilidad" });
                ln.AddRange(new[] { "Escalera de " + numBase + (continuacion ? ": firmas" : ""), "Esquemáticas", "Mismos datos que las plantas" });
                foreach (string s in ln) { dibujo.DrawText(sx, sy, s, 2.5, false); sy -= 5; }
                var escS = escalasPorHoja[sh.Id];
                // With one scale, such as {50}, the title block shows "Escala 1:50". With two or
                // more, such as {50, 20}, it shows "Ver escalas en las vistas".
                LaminaVolumetria.DrawTitleBlock(dibujo, DividerX, 829, 12, 120, empresa, "LÁMINA DE ESCALERAS", dir,
                    escS.Count == 1 ? "Escala 1:" + escS.First().ToString(Inv) : "Ver escalas en las vistas",
                    sh.SheetNumber);
            }
            return hojas;
        }

        /// <summary>
        /// Coloca en cada planta donde aparece una escalera una nota con la hoja en la que se ha dibujado,
        /// centrada en su caja y girada según el primer tramo; si el texto no cabe se usa la forma abreviada.
        /// </summary>
        private static int PlaceStairLabels(Document doc, List<StairEntry> esc, List<DetailViewResult> trozos, List<string> msgs)
        {
            // Every non-template plan view is a candidate. A label is placed only where the stair
            // is actually collected in that view.
            var vistas = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate).ToList();
            if (vistas.Count == 0) { msgs.Add("No se pudo identificar ninguna vista de planta para el nombre de cada escalera."); return 0; }
            ElementId tpId = GetOrCreateTextType(doc);
            int hechos = 0;
            foreach (var v in vistas)
            {
                HashSet<ElementId> aparece;
                try
                {
                    // Collecting by view can throw for some views, and those views are skipped.
                    aparece = new FilteredElementCollector(doc, v.Id).OfCategory(BuiltInCategory.OST_Stairs)
                        .WhereElementIsNotElementType().ToElementIds().ToHashSet();
                }
                catch (Exception) { continue; }
                foreach (var e in esc)
                {
                    // A stair never assigned to a sheet has an empty Hoja and gets no label.
                    var h = trozos.FirstOrDefault(t => t.Info == e)?.Hoja ?? "";
                    if (h.Length == 0 || !aparece.Contains(e.Stairs.Id)) continue;
                    // Passing a null view returns the model bounding box, so the label position
                    // doesn't depend on the view.
                    BoundingBoxXYZ box = e.Stairs.get_BoundingBox(null);
                    if (box == null) continue;
                    // El giro se toma del primer tramo de la escalera.
                    XYZ d = e.Tramos.FirstOrDefault()?.Direction ?? XYZ.BasisX;
                    // Projects the four plan corners of the box onto the run direction. Max minus
                    // min is the stair's length along that direction.
                    double longitud = new[] { box.Min, box.Max, new XYZ(box.Min.X, box.Max.Y, 0), new XYZ(box.Max.X, box.Min.Y, 0) }.Max(p => p.X * d.X + p.Y * d.Y)
                                    - new[] { box.Min, box.Max, new XYZ(box.Min.X, box.Max.Y, 0), new XYZ(box.Max.X, box.Min.Y, 0) }.Min(p => p.X * d.X + p.Y * d.Y);
                    string txt = "Escalera de " + h;
                    // Estimated text length is turned into model feet at the view scale and
                    // compared with the stair length minus a 4 mm margin. "Escalera de 03-01" is
                    // 17 × 1.672 ≈ 28.4 mm, or 2.84 m at 1:100. A 3 m stair leaves 2.6 m, so the
                    // shorter "Esc. de 03-01" is used instead.
                    if (txt.Length * 1.9 * 2.2 / 2.5 * MillimetersToFeet * v.Scale > longitud - 4 * MillimetersToFeet * v.Scale)
                        txt = "Esc. de " + h;
                    // Uses the view's level elevation, or the box bottom when the view has no
                    // level.
                    double z = v.GenLevel?.ProjectElevation ?? box.Min.Z;
                    try
                    {
                        TextNote.Create(doc, v.Id, new XYZ((box.Min.X + box.Max.X) / 2, (box.Min.Y + box.Max.Y) / 2, z),
                            txt, new TextNoteOptions(tpId) { HorizontalAlignment = HorizontalTextAlignment.Center, VerticalAlignment = VerticalTextAlignment.Middle,
                                Rotation = GetNormalizedAngle(d) });
                        hechos++;
                    }
                    catch (Exception ex) { msgs.Add(e.Nombre + ": no se ha colocado en «" + v.Name + "» (" + ex.Message + ")."); }
                }
            }
            if (hechos == 0) msgs.Add("Ninguna escalera tiene en su planta las vistas del propio proyecto para colocar su nombre.");
            return hechos;
        }

        #region Apoyo

        // Reutiliza la hoja marcada con la clave del índice; si no existe, crea una con el primer número libre
        // a partir del prefijo y avisa si el número no es el esperado.
        private static ViewSheet GetOrCreateSheet(Document doc, int indice, int numeral, List<string> msgs,
            string prefijo = null)
        {
            string prefix = prefijo ?? "03-";
            // The key built from the index is what marks a sheet as this set's sheet number indice
            // on later runs.
            string clave = BuildViewNameSuffix(indice);
            var hojas = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(v => !v.IsPlaceholder).ToList();
            if (indice == 1)
            {
                // Checked only once, for the first sheet. The warning covers sheets with the set's
                // name but no tag.
                int cont = hojas.Count(v => v.Name == "LÁMINA DE ESCALERAS" && LaminaVolumetria.IsUntagged(v));
                if (cont > 0)
                    msgs.Add(string.Format("Hay {0} hoja(s) marcada(s) como «{1}» que no se han encontrado en este documento; se genera un juego nuevo.", cont, "LÁMINA DE ESCALERAS"));
            }
            // When several tagged sheets match, the one with the lowest sheet number (ordinal
            // order) is reused.
            ViewSheet sheet = hojas.Where(v => LaminaVolumetria.IsManagedSheet(v, clave))
                .OrderBy(v => v.SheetNumber, StringComparer.Ordinal).FirstOrDefault();
            if (sheet == null)
            {
                var otras = hojas.Where(v => v.Name.Contains(clave)).Select(v => v.SheetNumber).ToList();
                if (otras.Count > 0)
                    msgs.Add(Msg.ExistingSheetsIntro() + string.Join(Msg.ListSeparator(), otras) + Msg.ExistingSheetsOutro());
                // The requested number is the prefix plus the formatted numeral. NumeroLibre
                // supplies the number actually free.
                string deseado = prefix + numeral.ToString(Msg.SheetNumberFormat(), Inv);
                string libre = Tablas.NumeroLibre(doc, prefix, numeral);
                sheet = LaminaVolumetria.CreateSheet(doc, libre);
                // One warning is given when no free number exists or the created sheet ended up
                // with another number. A second kind of warning is given only for the first sheet,
                // when the free number differs from the requested one.
                if (libre == null || sheet.SheetNumber != libre)
                    msgs.Add(Msg.SheetNumberTakenIntro() + deseado + Msg.SheetNumberTakenMiddle() + sheet.SheetNumber + Msg.SheetNumberTakenOutro());
                else if (indice == 1 && libre != deseado)
                    msgs.Add(Msg.SheetNumberChangedIntro() + deseado + Msg.SheetNumberChangedMiddle() + libre + Msg.SheetNumberChangedOutro());
            }
            if (sheet.Name != "LÁMINA DE ESCALERAS")
                sheet.Name = "LÁMINA DE ESCALERAS";
            // The tag lets the next run find this sheet again by its key.
            LaminaVolumetria.StoreSheetTag(sheet, clave);
            return sheet;
        }

        // Siguiente índice tras el número final del código de hoja (2 si no termina en número).
        private static int NextSheetIndex(string numero)
        {
            // Walks back over trailing digits. "A-12" parses 12 and returns 13. "A-" has no digits
            // and returns 2, as does a digit run too large for int.
            int i = numero.Length;
            while (i > 0 && char.IsDigit(numero[i - 1])) i--;
            if (i >= numero.Length || !int.TryParse(numero.Substring(i), NumberStyles.Integer, Inv, out int n))
                return 2;
            return n + 1;
        }

        // Borra las hojas marcadas con índices posteriores al último usado (hasta 50).
        private static void DeleteSheetsFrom(Document doc, int ultimo)
        {
            var hojas = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
            var ids = new List<ElementId>();
            // Indices from ultimo + 1 up to 50 are treated as left over from an earlier, longer
            // run.
            for (int n = ultimo + 1; n <= 50; n++)
                ids.AddRange(hojas.Where(s => LaminaVolumetria.IsManagedSheet(s, BuildViewNameSuffix(n))).Select(s => s.Id));
            // Distinct prevents deleting the same id twice. Sheets that can't be deleted are left
            // in place.
            foreach (ElementId id in ids.Distinct().ToList())
            {
                try { doc.Delete(id); }
                catch (Exception) { }
            }
        }

        private static ElementId GetOrCreateTextType(Document doc)
        {
            var tipos = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            // An existing type with the label name is reused, so its settings are not reapplied.
            TextNoteType existente = tipos.FirstOrDefault(t => t.Name == Msg.LabelTextTypeName());
            if (existente != null) return existente.Id;
            // Duplicates the document's default text type, or the first text type if there is no
            // default.
            var nuevo = (TextNoteType)((doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType) ?? tipos.First())
                .Duplicate(Msg.LabelTextTypeName());
            // Each parameter is set in its own try, so one failure doesn't stop the rest. Size is
            // 2.2 mm in feet.
            try { nuevo.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(2.2 * MillimetersToFeet); } catch (Exception) { }
            try { nuevo.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set(Msg.LabelFont()); } catch (Exception) { }
            try { nuevo.get_Parameter(BuiltInParameter.TEXT_BACKGROUND)?.Set(0); } catch (Exception) { }
            try { nuevo.get_Parameter(BuiltInParameter.TEXT_BOX_VISIBILITY)?.Set(0); } catch (Exception) { }
            return nuevo.Id;
        }

        private static string ReadProjectParameter(Document doc, out bool encontrado)
        {
            encontrado = false;
            try
            {
                ProjectInfo info = doc.ProjectInformation;
                if (info != null)
                {
                    foreach (Parameter p in info.Parameters)
                    {
                        // Parameter names are lowercased before matching. A match needs keyword 1
                        // or keyword 2 together with the qualifier.
                        string nombre = (p.Definition?.Name ?? "").ToLowerInvariant();
                        if ((nombre.Contains(Msg.ProjectParameterKeyword1()) || nombre.Contains(Msg.ProjectParameterKeyword2()))
                            && nombre.Contains(Msg.ProjectParameterQualifier()))
                        {
                            string valor = (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? "";
                            valor = valor.Trim();
                            if (valor.Length != 0)
                            {
                                encontrado = true;
                                // The first non-empty match wins. A value matching the bare
                                // pattern gets the suffix added.
                                return Regex.IsMatch(valor, Msg.BareValuePattern()) ? valor + Msg.BareValueSuffix() : valor;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            // Returned when nothing matches or the lookup throws. In that case encontrado stays
            // false.
            return Msg.ProjectParameterDefault();
        }

        private static string FormatRounded(double v) => v.ToString(Msg.RoundedFormat(), Inv);

        private static string FormatDecimal(double v) => v.ToString(Msg.DecimalFormat(), Inv);

        /// <summary>
        /// Values within 0.0005 of zero print the zero-length text instead of a number.
        /// </summary>
        private static string FormatLengthOrDash(double v)
            => Math.Abs(v) < 0.0005 ? Msg.ZeroLengthText() : v.ToString(Msg.PlainFormat(), Inv);

        private static string FormatPlain(double v) => v.ToString(Msg.PlainFormat(), Inv);

        private static string FormatOrdinal(int n)
            => n == 1 || n == 3 ? n.ToString(Inv) + Msg.OrdinalSuffixShort() : n.ToString(Inv) + Msg.OrdinalSuffix();

        /// <summary>
        /// ["a","b","c"] gives "a" + separator + "b" + last separator + "c". One item returns
        /// itself, and an empty list returns "".
        /// </summary>
        private static string JoinWithAnd(List<string> items)
        {
            if (items.Count > 1)
                return string.Join(Msg.ListSeparator(), items.Take(items.Count - 1)) + Msg.LastListSeparator() + items[items.Count - 1];
            return string.Join("", items);
        }

        private static string NormalizeText(string s) => Regex.Replace(s, Msg.NormalizePattern(), Msg.NormalizeReplacement());

        /// <summary>
        /// Orders each pair so Min ≤ Max whatever order the corners are given in.
        /// </summary>
        private static (double MinX, double MinY, double MaxX, double MaxY) MakeBounds(double x1, double y1, double x2, double y2)
            => (Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));

        // Solape estricto de dos rectángulos.
        private static bool BoundsOverlap((double MinX, double MinY, double MaxX, double MaxY) a, (double MinX, double MinY, double MaxX, double MaxY) b)
            => a.MinX < b.MaxX && b.MinX < a.MaxX && a.MinY < b.MaxY && b.MinY < a.MaxY;

        /// <summary>
        /// Folds the angle into roughly (−π/2, π/2] so labels never read upside down. Direction
        /// (−1, 0) gives π, which becomes 0. Exactly −π/2 becomes π/2.
        /// </summary>
        private static double GetNormalizedAngle(XYZ d)
        {
            double a = Math.Atan2(d.Y, d.X);
            if (a > Math.PI / 2 + 1e-6) a -= Math.PI;
            else if (a <= -Math.PI / 2 + 1e-6) a += Math.PI;
            return a;
        }

        private static void CreateTextNote(Document doc, View vista, XYZ pt, string txt, ElementId tp,
            HorizontalTextAlignment h, VerticalTextAlignment v)
        {
            // A text note that fails to create is skipped silently.
            try { TextNote.Create(doc, vista.Id, pt, txt, new TextNoteOptions(tp) { HorizontalAlignment = h, VerticalAlignment = v }); }
            catch (Exception) { }
        }

        private static DetailCurve CreateDetailLine(Document doc, View vista, XYZ a, XYZ b, GraphicsStyle est = null)
        {
            // Segments shorter than 1e-3 ft are not drawn and give null.
            if (a.DistanceTo(b) < 1e-3) return null;
            try
            {
                var ln = doc.Create.NewDetailCurve(vista, Line.CreateBound(a, b));
                // If the style can't be applied, the line keeps its default style.
                if (est != null) try { ln.LineStyle = est; } catch (Exception) { }
                return ln;
            }
            catch (Exception) { return null; }
        }

        private static void DrawCircleOutline(Document doc, CircleContext pl, double cx, double cy, double r, GraphicsStyle est = null)
        {
            // Draws the circle as an octagon of eight chords at 45° steps, each made by
            // CreateDetailLine.
            for (int i = 0; i < 8; i++)
            {
                double a1 = i * Math.PI / 4, a2 = (i + 1) * Math.PI / 4;
                CreateDetailLine(doc, pl.View, pl.PointAt(cx + r * Math.Cos(a1), cy + r * Math.Sin(a1)), pl.PointAt(cx + r * Math.Cos(a2), cy + r * Math.Sin(a2)), est);
            }
        }

        /// <summary>
        /// A run or landing resolves to its parent stairs. Any other element gives null.
        /// </summary>
        internal static Stairs ResolveStairs(Element el)
            => el is Stairs es ? es : el is StairsRun run ? run.GetStairs() : el is StairsLanding lan ? lan.GetStairs() : (Stairs)null;

        /// <summary>Recoge los sólidos con volumen, también los de las instancias anidadas.</summary>
        private static void CollectSolids(GeometryElement g, ref SolidCollector s)
        {
            if (g == null) return;
            foreach (var o in g)
            {
                if (o is Solid sd && sd.Volume > 1e-6) s.res.Add(sd);
                else if (o is GeometryInstance gi) CollectSolids(gi.GetInstanceGeometry(), ref s);
            }
        }

        private static Reference FindFaceReference(StairCenter tr, ref EdgeHolder env, ref FaceHolder rot)
        {
            var section = tr;
            // The target point lies on the edge line through the section centre, moved MidWidth
            // across the width, at the section elevation.
            var pn = env.Edge.Direction * section.Centro.DotProduct(env.Edge.Direction) + env.Edge.WidthDirection * env.Edge.MidWidth + XYZ.BasisZ * section.Elevation;
            // Picks the first face whose stored elevation is within 1e-4 of the section and that
            // contains the point, then returns its reference.
            return rot.caras.FirstOrDefault(c => Math.Abs(c.Item1 - section.Elevation) < 1e-4 && IsPointOnFace(c.Item2, pn)).Item3;
        }

        #endregion
    }
}
