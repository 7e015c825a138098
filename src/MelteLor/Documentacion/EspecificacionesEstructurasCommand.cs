/*
 * Reads structural elements, materials, rebar and cover types from the project and turns them into
 * table sections with Resumir. It draws those tables with text and lines in a legend or drafting
 * view, and places the view on structural sheets or on a sheet of its own. Ejecutar collects the
 * data and the user's choices first, then makes every change in one transaction: it removes the
 * previous run's viewports and per-sheet copies, reuses or creates the view, draws it with
 * Dibujar, and positions it through the free-area search of Ocupacion, BuscarHueco and
 * ColocarEnHueco. Layout values are paper millimetres, converted to internal feet through Mm.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using MelteLor.Metrados;
using MelteLor.Ubicacion;

namespace MelteLor.Documentacion
{
    /// <summary>
    /// Especificaciones generales de estructuras (concreto, acero y recubrimientos) dibujadas como
    /// tablas en una leyenda o vista de dibujo y colocadas en las láminas de estructuras o en una
    /// lámina propia (clave «EspecificacionesEstructuras», número E-00). Los valores salen del
    /// modelo: f'c de los concretos (nombre o propiedad del material, en kg/cm²), Fy del refuerzo
    /// y recubrimientos declarados.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class EspecificacionesEstructurasCommand : ComandoSeguro
    {
        /// <summary>
        /// Used both as the transaction name and as the title of the dialog and the result report.
        /// </summary>
        private const string Titulo = "Especificaciones generales de estructuras";
        /// <summary>
        /// Exact name of the generated view. It is matched exactly to reuse the previous view, and
        /// as a prefix to recognize the view's viewports and per-sheet copies on later runs.
        /// </summary>
        internal const string NombreVista = "PB Especificaciones generales de estructuras";
        /// <summary>
        /// Separator between NombreVista and a sheet number in the names of per-sheet copies.
        /// Cleanup deletes any view whose name starts with NombreVista followed by this separator.
        /// </summary>
        private const string SufijoCopia = " · ";
        /// <summary>
        /// Tag stored on the command's own sheet through LaminaVolumetria.StoreSheetTag and looked
        /// up with IsMatchingSheet to find that sheet again.
        /// </summary>
        internal const string ClaveLamina = "EspecificacionesEstructuras";
        private const string NombreLamina = "ESPECIFICACIONES GENERALES";
        /// <summary>
        /// Preferred number for the own sheet. When it is taken, LaminaAuto tries this number with
        /// a letter suffix from A to Z.
        /// </summary>
        private const string NumeroLamina = "E-00";

        /// <summary>
        /// Formwork sheets are recognized either by this tag or, without it, by the sheet name
        /// NombreEncofrado together with a placed view whose name starts with VistaEncofrado.
        /// </summary>
        private const string ClaveEncofrado = "PlantasEncofrado";
        private const string NombreEncofrado = "PLANTAS DE ENCOFRADO";
        private const string VistaEncofrado = "PB Encofrado ";

        /// <summary>
        /// Placeholder written in every cell or note whose value could not be read from the model,
        /// for the user to fill in.
        /// </summary>
        private const string Completar = "[completar]";

        /// <summary>
        /// Feet per metre, used to turn internal lengths (feet) into metres in Espesor.
        /// </summary>
        private const double PiesPorMetro = 3.280839895013123;
        /// <summary>
        /// One millimetre in internal feet (1/304.8). Multiplying converts paper millimetres to
        /// feet, and dividing converts feet back to millimetres.
        /// </summary>
        private const double Mm = 1.0 / 304.8;

        // Conversiones a kg/cm²
        private const double KgCm2PorMPa = 10.197162;
        /// <summary>
        /// Kilogram-force per square centimetre per ksi; psi values use this factor divided by
        /// 1000.
        /// </summary>
        private const double KgCm2PorKsi = 70.306958;

        // Tablas: tamaños de texto y alturas en mm de papel
        private const double TxtFila = 2.2;
        /// <summary>
        /// Text heights in paper millimetres for table rows, section titles, the main title and the
        /// notes.
        /// </summary>
        private const double TxtSeccion = 2.8;
        private const double TxtTitulo = 4.0;
        private const double TxtNota = 2.0;
        /// <summary>
        /// Row pitch, column width and gap between columns, in paper millimetres. TableSection.Alto
        /// and Tamano depend on these, so changing them changes the box reserved on sheets.
        /// </summary>
        private const double AltoFila = 4.4;
        private const double AnchoColumna = 126.0;
        private const double Separacion = 8.0;
        private const double AltoNota = 3.6;

        // Lámina: 841 x 594 mm (A1)
        private const double W = 841.0;
        /// <summary>
        /// Paper size and the margin of the own sheet's outer frame. SheetLayout's default usable
        /// area (10 to 831 by 10 to 584) follows the same margin.
        /// </summary>
        private const double H = 594.0;
        private const double Mg = 10.0;
        /// <summary>
        /// Xc is the vertical line that separates the notes and title block strip on the right of
        /// the own sheet. TopeCajetin is the top edge of the title block, and Ocupacion also
        /// reserves it as occupied on every target sheet.
        /// </summary>
        private const double Xc = 620.0;
        private const double TopeCajetin = 120.0;

        /// <summary>
        /// Invariant culture, so numbers are parsed and printed with a dot whatever the user's
        /// locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Finds a number of two to four digits, with optional decimals. The number must follow
        /// 'f', an optional apostrophe-like mark and 'c', with an optional '=' or ':' in between.
        /// Group 1 is the number.
        /// </summary>
        private static readonly Regex FcNombre = new Regex(@"f['’′]?c\s*[=:]?\s*(\d{2,4}(?:[.,]\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Finds a four-digit number after 'fy', after the word 'de' or 'del', or after 'c-d'. For
        /// example, a name holding 'fy 4200' yields 4200.
        /// </summary>
        private static readonly Regex FyNombre = new Regex(@"(?:f\s*y\s*|\bdel?\s*|\bc-d\s*)(\d{4})",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Fallback pattern: a number followed by 'kg', an optional slash and 'cm'. For example,
        /// '280 kg/cm2' yields 280.
        /// </summary>
        private static readonly Regex KgCm2 = new Regex(@"(\d{2,5}(?:[.,]\d+)?)\s*kg\s*/?\s*cm",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Caras del elemento que guardan un RebarCoverType
        private static readonly (BuiltInParameter Bip, string Etiqueta)[] Caras = {
            (BuiltInParameter.CLEAR_COVER_TOP, "Superior"),
            (BuiltInParameter.CLEAR_COVER_BOTTOM, "Inferior"),
            (BuiltInParameter.CLEAR_COVER_EXTERIOR, "Exterior"),
            (BuiltInParameter.CLEAR_COVER_INTERIOR, "Interior"),
            (BuiltInParameter.CLEAR_COVER_OTHER, "Transversal"),
            (BuiltInParameter.CLEAR_COVER, "Tramo"),
        };

        /// <summary>
        /// Entry point from Revit. It delegates to the public overload, so other code can run the
        /// command with only a UIApplication.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements) =>
            Ejecutar(commandData.Application, ref message);

        /// <summary>
        /// Runs the whole command. It reads the model and the existing sheets, asks for view type,
        /// placement and layout, makes every model change in one transaction, and then shows a
        /// report. Nothing changes if the license check fails, the document is missing or is a
        /// family, or the dialog is cancelled.
        /// </summary>
        public Result Ejecutar(UIApplication app, ref string message)
        {
            // The command stops as cancelled when LicenseGate.IsCommandAllowed returns false.
            if (!global::App.Icons.LicenseGate.IsCommandAllowed(app, GetType(), true)) return Result.Cancelled;
            Document doc = ModoPrueba.Documento(app);
            // The tables summarize project elements, so a missing document or a family document is
            // refused with an explanatory message.
            if (doc == null || doc.IsFamilyDocument)
            {
                message = "Especificaciones de estructuras trabaja sobre el modelo; ábrelo y vuelve a intentarlo.";
                return Result.Failed;
            }

            // Collected before any change, so the dialog can show the element counts per group.
            StructuralElements col = Recolectar(doc);

            // Placeholder sheets are left out because they cannot hold views.
            List<ViewSheet> sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>().Where(s => !s.IsPlaceholder).ToList();
            List<string> notas = new List<string>();
            // Structural and formwork sheets are split in two. Those holding only this plugin's
            // content are candidates for placement; the rest are reported and never touched.
            var (candidatas, ocupadas) = ClasificarLaminas(sheets);
            if (ocupadas.Count > 0)
                notas.Add("Láminas con contenido ajeno omitidas: "
                    + string.Join(", ", ocupadas.Select(s => s.SheetNumber)) + ".");
            // Own sheets from earlier runs that hold only plugin content. Their old specification
            // viewports are removed inside the transaction.
            List<ViewSheet> propias = sheets
                .Where(s => LaminaVolumetria.IsMatchingSheet(s, ClaveLamina, null, false) && SoloContenidoPropio(s))
                .ToList();
            // Templates are excluded, so a template with the same name is never reused or deleted.
            List<View> previas = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate).ToList();
            // Previous output view. It needs an exact name match and must be a legend or drafting
            // view, so an unrelated schedule or plan with that name is ignored.
            View previa = previas.FirstOrDefault(v => v.Name == NombreVista
                && !(v is ViewSchedule) && (v.ViewType == ViewType.Legend || v.ViewType == ViewType.DraftingView));
            // Any other legend, needed as a copy source because a legend here is only obtained by
            // duplicating one. It must differ from previa, so the old output is never the source.
            View leyenda = previas.FirstOrDefault(v => v.ViewType == ViewType.Legend
                && !(v is ViewSchedule) && v.Id != previa?.Id);

            // Option indexes read back below. View type: 0 legend, 1 drafting view. Placement: 0
            // structural sheets, 1 own sheet, 2 both, 3 none. Layout: 0 automatic, 1 side by side,
            // 2 stacked.
            var dlg = new Formulario(Titulo, "Vista de texto y lámina");
            dlg.BotonAceptar = "Crear vista y lámina";
            dlg.Nota(col.Total == 0
                ? "No se encontraron cimentación, columnas, placas, vigas ni losas; "
                  + "la vista se entrega con los campos [completar]."
                : string.Format("Se resumirán {0} columnas, {1} placas, {2} vigas, {3} losas y {4} elementos de cimentación.",
                    col.Columnas.Count, col.Placas.Count, col.Vigas.Count, col.Losas.Count, col.Cimentacion.Count));
            dlg.Nota(candidatas.Count > 0
                ? "Láminas de estructuras disponibles: "
                  + string.Join(", ", candidatas.Select(s => s.SheetNumber)) + "."
                : "No hay láminas de estructuras disponibles.");
            // Warning shown only when there is neither a legend to duplicate nor a previous
            // legend. This is the same condition that later forces a drafting view.
            if (leyenda == null && (previa == null || previa.ViewType != ViewType.Legend))
                dlg.Nota("No hay leyendas en el modelo; la tabla sólo puede crearse como vista de dibujo.");
            dlg.Opcion("Tipo de vista", "Una leyenda puede colocarse en varias láminas.",
                new[] { "Leyenda", "Vista de dibujo" }, 0, true);
            dlg.Opcion("Colocación", "Láminas en las que se coloca la vista.",
                new[] { "En las láminas de estructuras", "Sólo en una lámina propia",
                        "En ambas", "No colocar" }, 0, true);
            dlg.Opcion("Ubicación", "Distribución de las tablas.",
                new[] { "Automática", "A la derecha", "Debajo" }, 0, true);
            if (!dlg.Mostrar(app)) return Result.Cancelled;
            bool comoLeyenda = dlg.LeerOpcion("Tipo de vista") == 0;
            // Indexes are clamped, so an unexpected value still maps to a valid branch.
            int colocacion = global::Annotations.ValueHelpers.Clamp(dlg.LeerOpcion("Colocación"), 0, 3);
            int modoUbic = global::Annotations.ValueHelpers.Clamp(dlg.LeerOpcion("Ubicación"), 0, 2);

            // The summary only reads the model, so it runs before the transaction starts.
            SpecificationsReport r = Resumir(doc, col);

            // The open view's id is remembered so that views matching it are kept instead of
            // deleted or replaced. The comparison also accepts a document with the same title and
            // path. Any exception just leaves the id invalid.
            ElementId activaId = ElementId.InvalidElementId;
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                if (uidoc != null && (uidoc.Document.Equals(doc)
                    || (uidoc.Document.Title == doc.Title && uidoc.Document.PathName == doc.PathName)))
                    activaId = uidoc.ActiveView?.Id ?? activaId;
            }
            catch (Exception) { }

            // Results filled inside the transaction and reported after commit: the sheets that
            // received the view with a position label, the sheets that could not take it, and the
            // own sheet.
            List<(ViewSheet lamina, string donde)> creadas = new List<(ViewSheet, string)>();
            List<string> faltantes = new List<string>();
            ViewSheet hoja00 = null;
            bool reutilizada = false;
            View vista;
            bool dosColumnas;
            (double ancho, double alto) tamano;

            using (Transaction t = new Transaction(doc, Titulo))
            {
                // The failures preprocessor is set before Start, so it covers every failure raised
                // in this transaction.
                FailureHandlingOptions opciones = t.GetFailureHandlingOptions();
                opciones.SetFailuresPreprocessor(new SinAvisos());
                t.SetFailureHandlingOptions(opciones);
                t.Start();

                // Re-ejecución: se retiran los viewports y copias que el comando dejó antes.
                foreach (ViewSheet vieja in candidatas.Concat(propias))
                    foreach (ElementId idVp in ViewportsBorrables(doc, vieja))
                        BorrarSeguro(doc, idVp);
                // Per-sheet copies from a previous run are found by the name prefix plus the
                // separator. The one that is open stays unchanged and is reported.
                foreach (View viejaVista in previas.Where(v => v.Name.StartsWith(NombreVista + SufijoCopia, StringComparison.Ordinal)))
                {
                    if (viejaVista.Id == activaId)
                        notas.Add($"La vista «{viejaVista.Name}» sigue abierta; se conserva sin cambios.");
                    else BorrarSeguro(doc, viejaVista.Id);
                }

                bool usarLeyenda = comoLeyenda;
                // A legend can only come from duplicating an existing legend. Without one, the
                // request falls back to a drafting view.
                if (usarLeyenda && (previa == null || previa.ViewType != ViewType.Legend) && leyenda == null)
                {
                    usarLeyenda = false;
                    notas.Add("No hay leyendas en el modelo para copiar; se usa una vista de dibujo.");
                }
                // When the previous view's type differs from the chosen one, it is either kept or
                // deleted. It is kept if it is the open view, which also switches the choice to
                // its type; otherwise it is deleted so a view of the chosen type is made.
                if (previa != null && (previa.ViewType == ViewType.Legend) != usarLeyenda)
                {
                    if (previa.Id == activaId)
                    {
                        usarLeyenda = previa.ViewType == ViewType.Legend;
                        notas.Add("La vista anterior está abierta; se mantiene como "
                            + (usarLeyenda ? "leyenda" : "vista de dibujo") + ".");
                    }
                    else
                    {
                        notas.Add("La vista anterior era "
                            + (previa.ViewType == ViewType.Legend ? "leyenda" : "vista de dibujo") + "; se reemplaza.");
                        BorrarSeguro(doc, previa.Id);
                        previa = null;
                    }
                }
                if (usarLeyenda)
                {
                    // Reuses the previous legend after clearing its text and lines, or duplicates
                    // another legend, which DuplicarVista already empties fully.
                    vista = previa ?? DuplicarVista(doc, leyenda);
                    if (previa != null) LimpiarVista(doc, vista, false);
                    try
                    {
                        // Scale 1 is requested so the drawn paper millimetres keep their size on
                        // the sheet. A failure here is ignored.
                        if (vista.Scale != 1) vista.Scale = 1;
                    }
                    catch (Exception) { }
                }
                else vista = TablaDibujo.Vista(doc, NombreVista);
                // Regenerates so the view exists with its final settings before sheet occupancy is
                // measured and the tables are drawn.
                doc.Regenerate();

                // Structural sheets are targets only for placement options 0 and 2. Otherwise the
                // list is empty and the placement loop does nothing.
                List<ViewSheet> destino = colocacion == 0 || colocacion == 2 ? candidatas : new List<ViewSheet>();
                // Occupancy is measured once per sheet before placement. The earlier specification
                // viewports are already deleted, and Ocupacion also skips any that remain.
                Dictionary<ElementId, SheetLayout> ocupado = destino.ToDictionary(s => s.Id, s => Ocupacion(doc, s));
                var dos = Tamano(r, true);
                var una = Tamano(r, false);
                // Counts the target sheets that have a free area for a given table size, adding 2
                // mm to each dimension and keeping a 4 mm margin.
                int CabenEn((double ancho, double alto) medida) =>
                    destino.Count(s => BuscarHueco(ocupado[s.Id], medida.ancho + 2.0, medida.alto + 2.0, 4.0).HasValue);
                // Automatic layout keeps two columns unless fewer sheets fit the two-column box
                // than the one-column box. With no target sheets it keeps two columns. For
                // example, if 3 sheets fit the 126 mm wide column but only 1 fits the 260 mm wide
                // pair, one column is used.
                if (modoUbic == 1) dosColumnas = true;
                else if (modoUbic == 2) dosColumnas = false;
                else dosColumnas = destino.Count == 0 || !(CabenEn(dos) < CabenEn(una));
                tamano = dosColumnas ? dos : una;
                // Drawing happens after the layout choice because text positions depend on it. The
                // following regenerate updates the view's extents before viewports are sized.
                Dibujar(doc, vista, r, dosColumnas);
                doc.Regenerate();

                // The own sheet is handled first for options 1 and 2. InsertarLamina reports a
                // failure through notas and by returning false.
                if (colocacion == 1 || colocacion == 2)
                {
                    hoja00 = LaminaAuto(doc, sheets, notas, out reutilizada);
                    if (InsertarLamina(doc, hoja00, vista, notas))
                        creadas.Add((hoja00, "lámina propia"));
                }

                foreach (ViewSheet donde in destino)
                {
                    // When the view cannot be added directly, a legend yields null and the sheet
                    // is recorded as missing. A drafting view is copied for this sheet instead.
                    View colocable = VistaColocable(doc, vista, donde, out bool clon);
                    if (colocable == null) { faltantes.Add(donde.SheetNumber + " (vista ajena)"); continue; }
                    // ColocarEnHueco returns the position label, or null together with the
                    // viewport's size in millimetres. A zero width means the viewport could not be
                    // created at all.
                    string donDeja = ColocarEnHueco(doc, donde, colocable, ocupado[donde.Id],
                        out double anchoMm, out double altoMm);
                    if (donDeja == null)
                    {
                        faltantes.Add(anchoMm <= 0.0
                            ? donde.SheetNumber + " (no admite la vista en su cuadrícula)"
                            : string.Format("{0} «{1}» (no hay un hueco de {2:0} x {3:0} mm libre en la hoja)",
                                donde.SheetNumber, donde.Name, anchoMm, altoMm));
                        // A copy made only for this sheet is deleted when it could not be placed,
                        // so no unplaced copies remain.
                        if (clon) BorrarSeguro(doc, colocable.Id);
                        continue;
                    }
                    creadas.Add((donde, donDeja));
                }

                // Si no había dónde poner la vista, se usa la lámina propia.
                if (colocacion == 0 && creadas.Count == 0)
                {
                    // With option 0, when the view was placed nowhere it falls back to the own
                    // sheet. The note tells whether there were no candidate sheets or only no room
                    // on them.
                    notas.Add(candidatas.Count == 0
                        ? "No había láminas de estructuras aprovechables; se usa la lámina propia."
                        : "No quedó libre ninguna lámina de estructuras con espacio suficiente.");
                    hoja00 = LaminaAuto(doc, sheets, notas, out reutilizada);
                    if (InsertarLamina(doc, hoja00, vista, notas))
                        creadas.Add((hoja00, "lámina propia"));
                }

                // Own sheets found earlier are listed when no own sheet was used in this run.
                if (hoja00 == null && propias.Count > 0)
                    notas.Add("Láminas con contenido ajeno: "
                        + string.Join(", ", propias.Select(s => s.SheetNumber)) + ".");
                // If the commit does not succeed, the notes gathered so far are still shown and
                // the command fails.
                if (t.Commit() != TransactionStatus.Committed)
                {
                    Informe.Mostrar(Titulo, "Proyecto", notas);
                    return Result.Failed;
                }
            }

            // Reads the view type after commit, since it may differ from the dialog choice because
            // of the fallbacks above.
            string tipoVista = vista.ViewType == ViewType.Legend ? "leyenda" : "vista de dibujo";
            string columnas = dosColumnas ? "en dos columnas" : "en una columna";
            List<string> informe = new List<string>();
            informe.Add(string.Format("Vista «{0}» ({1}, {2}). Caja del modelo: {3:0} mm de ancho x {4:0} mm de alto.",
                vista.Name, tipoVista, columnas, tamano.ancho, tamano.alto));
            informe.AddRange(r.Informe);
            foreach (var (lamina, donde) in creadas)
                informe.Add("Lámina " + lamina.SheetNumber + " «" + lamina.Name + "»: " + donde + ".");
            informe.AddRange(faltantes);
            if (hoja00 != null)
                informe.Add("Lámina " + hoja00.SheetNumber + " — " + (reutilizada ? "reutilizada" : "creada") + ".");
            // Flags placement on existing structural sheets; the own sheet is excluded by its id.
            if (creadas.Any(c => c.lamina.Id != hoja00?.Id))
                informe.Add("La vista también quedó en láminas de estructuras existentes; revisa su posición.");
            if (colocacion == 3) informe.Add("Vista no colocada en planos.");
            // In test mode, a one-line summary built from the SpecificationsReport counters is
            // registered, and the active view is not switched.
            if (ModoPrueba.Activo)
                ModoPrueba.Registrar(string.Format("Vista: {0}, {1} ({2:0} x {3:0} mm). f'c leído en {4} grupo(s). Fy: {5}. ",
                        tipoVista, columnas, tamano.ancho, tamano.alto, r.UsosConFc, r.FyLeido ? "sí" : Completar)
                    + string.Format("Recubrimientos con dato: {0} de {1}. Láminas: ", r.RecubConDato, r.RecubUsos)
                    + (creadas.Count > 0
                        ? string.Join(", ", creadas.Select(c => c.lamina.SheetNumber + " (" + c.donde + ")"))
                        : "ninguna")
                    + (faltantes.Count > 0 ? ". Sin espacio: " + faltantes.Count.ToString() : ""));
            Informe.Mostrar(Titulo, "Resultado", informe.Concat(notas));
            // Opens the first sheet that received the view, or the view itself. A failure to
            // switch is ignored.
            if (!ModoPrueba.Activo)
                try { app.ActiveUIDocument.ActiveView = creadas.Count > 0 ? creadas[0].lamina : vista; }
                catch (Exception) { }
            return Result.Succeeded;
        }

        // ----- resumen del modelo --------------------------------------------------

        private static StructuralElements Recolectar(Document doc)
        {
            // Sorts elements into five groups: foundations, beams, columns, shear walls and slabs.
            // Structural framing is split between foundation and beams by its height near a
            // reference level. That level is the one whose elevation is closest to zero in
            // absolute value; its project elevation is the reference, or NaN when there are no
            // levels.
            StructuralElements c = new StructuralElements();
            double minAbs = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(n => Math.Abs(n.Elevation)).FirstOrDefault()?.ProjectElevation ?? double.NaN;

            // Foundation-category elements are kept only when they are family instances, wall
            // foundations or floors.
            c.Cimentacion.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFoundation)
                .WhereElementIsNotElementType().Where(e => e is FamilyInstance || e is WallFoundation || e is Floor));
            foreach (FamilyInstance z in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming)
                .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                // Vigas de cimentación: cerca del nivel más bajo (hasta 300 mm encima y 4 m debajo)
                bool zapata = false;
                // With no levels, every framing member counts as a beam.
                if (!double.IsNaN(minAbs))
                {
                    BoundingBoxXYZ bb = z.get_BoundingBox(null);
                    // A member is foundation when its whole box lies within 300 mm above and 4 m
                    // below the reference. Example with reference 0: a beam from -0.6 m to 0 m is
                    // foundation, and one whose top reaches +0.5 m is a beam.
                    zapata = bb != null && bb.Max.Z < minAbs + 300.0 * Mm && bb.Min.Z > minAbs - 4000.0 * Mm;
                }
                (zapata ? c.Cimentacion : c.Vigas).Add(z);
            }
            c.Columnas.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns)
                .OfClass(typeof(FamilyInstance)).ToElements());
            // Walls count as shear walls only when all of these hold: they are marked structurally
            // significant, their type name is not excluded by HasExclusionPrefix or a formwork
            // keyword, and they are concrete by material or by name.
            c.Placas.AddRange(new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()
                .Where(ec => ec.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() == 1
                             && !PlantasArquitecturaCommand.HasExclusionPrefix(ec.WallType?.Name)
                             && !global::Geometry.FormworkTools.ContainsKeyword(ec.WallType?.Name)
                             && EsPlacaDeConcreto(doc, ec)));
            // Floors count as slabs when they are flagged structural or are at least 0.12 m thick,
            // unless their type name is excluded by HasExclusionPrefix.
            c.Losas.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Floors)
                .OfClass(typeof(Floor)).Cast<Floor>()
                .Where(fo => fo.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1
                             || Espesor(doc, fo) >= 0.12)
                .Where(fo => !PlantasArquitecturaCommand.HasExclusionPrefix(doc.GetElement(fo.GetTypeId())?.Name)));
            return c;
        }

        /// <summary>
        /// A wall with a resolved material is judged only by that material. The name test applies
        /// only when no material is found: the name starts with 'PL' or contains 'placa',
        /// 'concreto' or 'muro de corte', ignoring case.
        /// </summary>
        private static bool EsPlacaDeConcreto(Document doc, Wall muro)
        {
            Material mat = MaterialDe(doc, muro);
            if (mat != null) return EsConcreto(doc, mat);
            string nombre = muro.WallType?.Name ?? "";
            return nombre.StartsWith("PL", StringComparison.OrdinalIgnoreCase)
                || nombre.IndexOf("placa", StringComparison.OrdinalIgnoreCase) >= 0
                || nombre.IndexOf("concreto", StringComparison.OrdinalIgnoreCase) >= 0
                || nombre.IndexOf("muro de corte", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Espesor en metros: el del tipo o, si falta, el alto de la caja.
        private static double Espesor(Document doc, Floor losa)
        {
            // Type thickness in feet; when it is missing or zero, the element's box height is
            // used. Example: 0.5 ft gives 0.5 / 3.2808 = 0.1524 m, above the 0.12 m slab
            // threshold.
            double espesor = doc.GetElement(losa.GetTypeId())
                ?.get_Parameter(BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM)?.AsDouble() ?? 0.0;
            if (espesor <= 0.0)
            {
                BoundingBoxXYZ bb = losa.get_BoundingBox(null);
                if (bb != null) espesor = bb.Max.Z - bb.Min.Z;
            }
            return espesor / PiesPorMetro;
        }

        // Material estructural: parámetro del elemento o del tipo, capa estructural, o el de concreto.
        private static Material MaterialDe(Document doc, Element e)
        {
            // Tries these sources in order: the structural material parameter of the element, then
            // of its type; the layer at the compound structure's structural index; the widest
            // structure-function layer; and last, the element's own materials. Returns null when
            // none yields a material. An exception in the layer step or the material step gives up
            // only that step.
            Element tipo = doc.GetElement(e.GetTypeId());
            foreach (Element fuente in new[] { e, tipo })
            {
                Parameter p = fuente?.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                if (p != null && p.StorageType == StorageType.ElementId
                    && doc.GetElement(p.AsElementId()) is Material m) return m;
            }
            if (tipo is HostObjAttributes host)
            {
                try
                {
                    CompoundStructure cs = host.GetCompoundStructure();
                    if (cs != null)
                    {
                        IList<CompoundStructureLayer> capas = cs.GetLayers();
                        int indice = cs.StructuralMaterialIndex;
                        if (indice >= 0 && indice < capas.Count
                            && doc.GetElement(capas[indice].MaterialId) is Material estructural)
                            return estructural;
                        // Used when the structural index is unset or out of range.
                        Material mayor = capas.Where(l => l.Function == MaterialFunctionAssignment.Structure)
                            .OrderByDescending(l => l.Width)
                            .Select(l => doc.GetElement(l.MaterialId)).OfType<Material>().FirstOrDefault();
                        if (mayor != null) return mayor;
                    }
                }
                catch (Exception) { }
            }
            try
            {
                List<Material> materiales = e.GetMaterialIds(false).Select(doc.GetElement).OfType<Material>().ToList();
                // Prefers a concrete material, else the only material. With several non-concrete
                // materials the result is null, so the element falls into the 'Material sin
                // asignar' group.
                return materiales.FirstOrDefault(m => EsConcreto(doc, m)) ?? (materiales.Count == 1 ? materiales[0] : null);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the structural asset behind the material's asset id. Null when that id does not
        /// lead to a property set element, or when an exception occurs.
        /// </summary>
        private static StructuralAsset ActivoEstructural(Document doc, Material m)
        {
            try
            {
                return doc.GetElement(m.StructuralAssetId) is PropertySetElement pse ? pse.GetStructuralAsset() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Concrete if MetradoServicio recognizes the material, or if its structural asset is of
        /// the concrete class.
        /// </summary>
        private static bool EsConcreto(Document doc, Material m)
        {
            if (MetradoServicio.IsConcreteMaterial(m)) return true;
            StructuralAsset a = ActivoEstructural(doc, m);
            return a != null && a.StructuralAssetClass == StructuralAssetClass.Concrete;
        }

        // Resistencia leída del nombre: unidad explícita o, sin ella, rango razonable en kg/cm² o MPa.
        private static double? FcKg(string nombre, Regex patron, (double, double) kg, (double, double) mpa)
        {
            // Matches the pattern and parses group 1 with TryParsePositive. Group 2's text selects
            // a unit conversion when it names one; otherwise the number is judged by range. Inside
            // the kg range it is kept; inside the MPa range it is multiplied by 10.197162. The
            // result is rounded. Example with the f'c ranges: 210 stays 210, and 28 becomes 285.5,
            // which rounds to 286.
            Match m = patron.Match(nombre ?? "");
            if (m.Success && TryParsePositive(m.Groups[1].Value, out double n))
            {
                string u = m.Groups[2].Value.ToLowerInvariant();
                double? v = null;
                if (u == "mpa") v = n * KgCm2PorMPa;
                else if (u == "ksi") v = n * KgCm2PorKsi;
                else if (u == "psi") v = n * KgCm2PorKsi / 1000.0;
                else if (u == "kg" || u == "kg/cm²") v = n;
                else if (n >= kg.Item1 && n <= kg.Item2) v = n;
                else if (n >= mpa.Item1 && n <= mpa.Item2) v = n * KgCm2PorMPa;
                if (v != null) return Math.Round(v.Value);
            }
            // Reached when the first pattern gives nothing usable. A number written with kg/cm is
            // accepted only inside the kg range; any other case yields null.
            m = KgCm2.Match(nombre ?? "");
            if (m.Success && TryParsePositive(m.Groups[1].Value, out double s) && s >= kg.Item1 && s <= kg.Item2)
                return Math.Round(s);
            return null;
        }

        /// <summary>
        /// Returns f'c in kg/cm² and whether it came from the material's structural properties
        /// ('medido') rather than from its name. The name wins, with a kg range of 100 to 1000 and
        /// an MPa range of 10 to 100. An asset value is converted from internal units to MPa and
        /// then to kg/cm²: 21 MPa gives 214.1, rounded to 214.
        /// </summary>
        private static (double? valor, bool medido) FcDeMaterial(Document doc, Material m)
        {
            if (m == null) return (null, false);
            double? nombre = FcKg(m.Name, FcNombre, (100, 1000), (Mg, 100));
            if (nombre != null) return (nombre, false);
            try
            {
                StructuralAsset a = ActivoEstructural(doc, m);
                if (a != null && a.StructuralAssetClass == StructuralAssetClass.Concrete && a.ConcreteCompression > 0)
                    return (Math.Round(UnitUtils.ConvertFromInternalUnits(a.ConcreteCompression, UnitTypeId.Megapascals) * KgCm2PorMPa), true);
            }
            catch (Exception) { }
            return (null, false);
        }

        /// <summary>
        /// Reads yield strength in the same order. The name comes first, with a kg range of 2000 to
        /// 8000 and an MPa range of 200 to 800. Then comes the minimum yield stress of any
        /// non-concrete, non-wood asset. Example: 420 MPa gives 4282.8, rounded to 4283.
        /// </summary>
        private static (double? valor, bool medido) FyDeMaterial(Document doc, Material m)
        {
            if (m == null) return (null, false);
            double? nombre = FcKg(m.Name, FyNombre, (2000, 8000), (200, 800));
            if (nombre != null) return (nombre, false);
            try
            {
                StructuralAsset a = ActivoEstructural(doc, m);
                if (a != null && a.StructuralAssetClass != StructuralAssetClass.Concrete
                    && a.StructuralAssetClass != StructuralAssetClass.Wood && a.MinimumYieldStress > 0)
                    return (Math.Round(UnitUtils.ConvertFromInternalUnits(a.MinimumYieldStress, UnitTypeId.Megapascals) * KgCm2PorMPa), true);
            }
            catch (Exception) { }
            return (null, false);
        }

        // Material de la barra: el parámetro de material del RebarBarType.
        private static Material MaterialDelRefuerzo(Document doc, RebarBarType t)
        {
            // Checks the built-in material parameter first, then a parameter named 'Material'. The
            // first one that points to a Material wins; otherwise the result is null.
            foreach (Parameter p in new[] { t.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM),
                                            t.LookupParameter("Material") })
                if (p != null && p.StorageType == StorageType.ElementId
                    && doc.GetElement(p.AsElementId()) is Material m) return m;
            return null;
        }

        // Recubrimientos declarados por cara (en cm) y cuántos elementos declaran alguno.
        private static (string desc, int con, List<string> tipos) Recubrimientos(Document doc, List<Element> lista)
        {
            // Collects, per face label, the distinct cover values in centimetres and the distinct
            // cover type names. Each face parameter must point to a RebarCoverType. Its distance
            // in feet times 30.48, rounded to one decimal, gives centimetres: 0.131 ft becomes 4.0
            // cm. An element counts once in 'con' if any face has a cover.
            var porCara = new Dictionary<string, SortedSet<double>>();
            var tipos = new SortedSet<string>(StringComparer.CurrentCulture);
            int con = 0;
            foreach (Element e in lista)
            {
                bool declara = false;
                foreach (var (bip, cara) in Caras)
                {
                    Parameter p = e.get_Parameter(bip);
                    if (p == null || p.StorageType != StorageType.ElementId
                        || !(doc.GetElement(p.AsElementId()) is RebarCoverType tipo)) continue;
                    double cm = Math.Round(tipo.CoverDistance * 30.48, 1);
                    if (!porCara.TryGetValue(cara, out SortedSet<double> valores))
                        porCara[cara] = valores = new SortedSet<double>();
                    valores.Add(cm);
                    tipos.Add("«" + tipo.Name + "» " + cm.ToString("0.#", Inv) + " cm");
                    declara = true;
                }
                if (declara) con++;
            }
            // Faces follow the order of Caras and values ascend, as in 'Superior 4/5  ·  Inferior
            // 7.5'. The result is an empty string when no face has data.
            string desc = string.Join("  ·  ", Caras.Select(c => c.Etiqueta).Where(porCara.ContainsKey)
                .Select(c => c + " " + string.Join("/", porCara[c].Select(v => v.ToString("0.#", Inv)))));
            return (desc, con, tipos.ToList());
        }

        // Menor recubrimiento inferior o general declarado (cm).
        private static double? MenorRecubrimientoInferior(Document doc, List<Element> lista)
        {
            // Smallest cover among the bottom and general cover parameters of all elements, in
            // centimetres rounded as in Recubrimientos. Null when none is declared.
            double? menor = null;
            foreach (Element e in lista)
                foreach (BuiltInParameter bip in new[] { BuiltInParameter.CLEAR_COVER_BOTTOM, BuiltInParameter.CLEAR_COVER })
                {
                    Parameter p = e.get_Parameter(bip);
                    if (p == null || p.StorageType != StorageType.ElementId
                        || !(doc.GetElement(p.AsElementId()) is RebarCoverType tipo)) continue;
                    double cm = Math.Round(tipo.CoverDistance * 30.48, 1);
                    if (menor == null || cm < menor.Value) menor = cm;
                }
            return menor;
        }

        /// <summary>
        /// Up to three bar types are listed by name in diameter order. More types are summarized by
        /// count and range, with diameters converted from feet to millimetres. Example: five types
        /// from 8 to 25 mm read '5 diámetros de 8 a 25 mm'.
        /// </summary>
        private static string Dia(List<RebarBarType> tipos)
        {
            List<RebarBarType> orden = tipos.OrderBy(t => t.BarNominalDiameter).ToList();
            if (orden.Count <= 3) return string.Join(", ", orden.Select(t => t.Name));
            return string.Format("{0} diámetros de {1:0.#} a {2:0.#} mm", orden.Count,
                orden[0].BarNominalDiameter * 304.8, orden[orden.Count - 1].BarNominalDiameter * 304.8);
        }

        /// <summary>
        /// Builds the report. Left sections hold values read from the model: general items,
        /// concrete per group, reinforcement and covers. Right sections are fixed templates with
        /// placeholders. Notes and report lines are added too, along with the counters used in the
        /// test summary.
        /// </summary>
        private static SpecificationsReport Resumir(Document doc, StructuralElements col)
        {
            var r = new SpecificationsReport();
            bool medidos = false;

            r.Izquierda.Add(new TableSection("GENERALIDADES", new[] { 22.0, 104.0 }, 2, new List<TableRow>
            {
                Encabezado("Ítem", "Descripción"),
                Fila("Normas", "Normas de diseño: " + Completar),
                Fila("Cargas", "Sobrecargas de diseño: " + Completar),
                Fila("Suelo", "Capacidad portante: " + Completar),
                Fila("Sismo", "Parámetros sísmicos: " + Completar),
                Fila("Unidades", "Medidas en metros, salvo indicación"),
            }));

            // Each group's elements are grouped by resolved material id. Elements without a
            // material share the invalid id and are labelled 'Material sin asignar'.
            var concreto = new List<TableRow> { Encabezado("Elemento", "Material", "f'c kg/cm²", "Uds.") };
            foreach (var (grupo, lista) in new[] { ("Cimentación", col.Cimentacion), ("Columnas y placas", col.Columnas.Concat(col.Placas).ToList()), ("Vigas", col.Vigas), ("Losas", col.Losas) })
            {
                // Empty groups still get a row with zero units, so the table always shows all four
                // groups.
                if (lista.Count == 0)
                {
                    concreto.Add(Fila(grupo, "Sin elementos en el modelo", Completar, "0"));
                    r.Informe.Add("Sin elementos: " + grupo + ".");
                    continue;
                }
                // Materials are ordered by element count, largest first, so the three rows shown
                // are the most used.
                var grupos = lista.GroupBy(e => MaterialDe(doc, e)?.Id ?? ElementId.InvalidElementId)
                    .Select(g => (mat: doc.GetElement(g.Key) as Material, n: g.Count()))
                    .OrderByDescending(g => g.n).ToList();
                // UsosConFc counts the groups where every material, including those beyond the
                // third, gave an f'c value.
                bool todosConFc = true;
                int filas = 0;
                foreach (var (mat, n) in grupos)
                {
                    var (fc, medido) = FcDeMaterial(doc, mat);
                    todosConFc &= fc != null;
                    string nmat = mat?.Name ?? "Material sin asignar";
                    r.Informe.Add(string.Format("{0}: {1} — {2} elemento(s) — f'c ", grupo, nmat, n)
                        + (fc != null
                            ? fc.Value.ToString("0", Inv) + " kg/cm² (" + (medido ? "propiedad del material" : "nombre del material") + ")"
                            : Completar));
                    // Only the first three materials get rows, and only their 'medido' flag
                    // affects the note. The group name appears on the first row only.
                    if (filas < 3)
                    {
                        medidos |= medido;
                        concreto.Add(Fila(filas == 0 ? grupo : "", nmat,
                            fc != null ? fc.Value.ToString("0", Inv) + (medido ? "  [medido]" : "") : Completar,
                            n.ToString(Inv)));
                        filas++;
                    }
                }
                // Remaining materials collapse into one row with their element total. Example:
                // five materials with 10, 6, 4, 2 and 1 elements show three rows, then '… 2
                // materiales más' with 3.
                if (grupos.Count > 3) concreto.Add(Fila("", string.Format("… {0} materiales más", grupos.Count - 3), "",
                    grupos.Skip(3).Sum(g => g.n).ToString(Inv)));
                if (todosConFc) r.UsosConFc++;
            }
            r.Izquierda.Add(new TableSection("CONCRETO", new[] { 34.0, 56.0, 22.0, 14.0 }, 2, concreto));

            // Juegos de barras por tipo; sin barras en el modelo se listan todos los tipos.
            var juegos = new Dictionary<ElementId, int>();
            // Counts bar sets per bar type, from free rebar and from rebar in systems.
            foreach (Element barra in new FilteredElementCollector(doc).OfClass(typeof(Rebar)).ToElements()
                .Concat(new FilteredElementCollector(doc).OfClass(typeof(RebarInSystem)).ToElements()))
            {
                ElementId tipoId = barra.GetTypeId();
                juegos[tipoId] = (juegos.TryGetValue(tipoId, out int previo) ? previo : 0) + 1;
            }
            // Without any bar in the model, every bar type in the project is listed, and the sets
            // column shows a dash.
            List<RebarBarType> fyTipos = juegos.Count > 0
                ? juegos.Keys.Select(doc.GetElement).OfType<RebarBarType>().ToList()
                : new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>().ToList();

            List<TableRow> rows = new List<TableRow> { Encabezado("Diámetros", "Material", "Fy kg/cm²", "Juegos") };
            if (fyTipos.Count == 0)
            {
                rows.Add(Fila("Sin refuerzo", "—", Completar, "0"));
                r.Informe.Add("Sin refuerzo en el modelo.");
            }
            // FyLeido starts true only when there is at least one bar type. Any material group
            // without Fy clears it.
            r.FyLeido = fyTipos.Count > 0;
            // Bar types are grouped by material, the group with the most types first, so each row
            // shows one material with its diameters.
            foreach (var g in fyTipos.GroupBy(t => MaterialDelRefuerzo(doc, t)?.Id ?? ElementId.InvalidElementId).OrderByDescending(g => g.Count()))
            {
                Material mat = doc.GetElement(g.Key) as Material;
                var (fy, medido) = FyDeMaterial(doc, mat);
                medidos |= medido;
                r.FyLeido &= fy != null;
                // Sum of the bar sets of the types in this group; types without bars add zero.
                int uds = g.Sum(t => juegos.TryGetValue(t.Id, out int n) ? n : 0);
                string nmat = mat?.Name ?? "Material sin asignar";
                rows.Add(Fila(Dia(g.ToList()), nmat,
                    fy != null ? fy.Value.ToString("0", Inv) + (medido ? "  [medido]" : "") : Completar,
                    juegos.Count > 0 ? uds.ToString(Inv) : "—"));
                r.Informe.Add("Refuerzo: "
                    + string.Join(", ", g.OrderBy(t => t.BarNominalDiameter).Select(t => t.Name))
                    + " — " + nmat + " — Fy "
                    + (fy != null
                        ? fy.Value.ToString("0", Inv) + " kg/cm² (" + (medido ? "propiedad del material" : "nombre del material") + ")"
                        : Completar)
                    + (juegos.Count > 0 ? string.Format(" — {0} juego(s).", uds) : " — sin barras en el modelo."));
            }
            r.Izquierda.Add(new TableSection("REFUERZO", new[] { 34.0, 56.0, 22.0, 14.0 }, 2, rows));

            List<TableRow> recubrimientos = new List<TableRow> { Encabezado("Elemento", "Recubrimiento (cm)", "Uds.") };
            bool cimentacionDelgada = false;
            // Columns and walls get separate rows here, and the column row is named 'Columnas y
            // placas' when there are no walls. Empty groups are skipped; RecubUsos counts the
            // others.
            foreach (var (grupo, lista) in new[] { ("Cimentación", col.Cimentacion), (col.Placas.Count == 0 ? "Columnas y placas" : "Columnas", col.Columnas), ("Placas", col.Placas), ("Vigas", col.Vigas), ("Losas", col.Losas) })
            {
                if (lista.Count == 0) continue;
                r.RecubUsos++;
                var (desc, con, tipos) = Recubrimientos(doc, lista);
                // The foundation check runs only when some foundation element declares a cover.
                if (grupo == "Cimentación" && con > 0)
                {
                    double? menor = MenorRecubrimientoInferior(doc, lista);
                    // The threshold is just under 7, so a value rounded to exactly 7.0 cm passes.
                    if (menor != null && menor.Value < 6.999999)
                    {
                        cimentacionDelgada = true;
                        desc += " · revisar";
                        r.Informe.Add("Cimentación: menor recubrimiento " + menor.Value.ToString("0.#", Inv)
                            + " cm (< 7 cm) — revisar el valor.");
                    }
                }
                if (con == 0)
                {
                    recubrimientos.Add(Fila(grupo, Completar, lista.Count.ToString(Inv)));
                    r.Informe.Add("Recubrimiento de " + grupo + ": sin recubrimiento declarado.");
                }
                else
                {
                    r.RecubConDato++;
                    // Partial data is shown as 'n de m con dato'. RecubConDato counts the groups
                    // where at least one element declares a cover.
                    recubrimientos.Add(Fila(grupo, desc + (con < lista.Count ? string.Format(" ·  ({0} de {1} con dato)", con, lista.Count) : ""),
                        lista.Count.ToString(Inv)));
                    r.Informe.Add("Recubrimiento de " + grupo + " — " + desc + ". Tipos: " + string.Join(", ", tipos));
                }
            }
            r.Izquierda.Add(new TableSection("RECUBRIMIENTOS", new[] { 34.0, 78.0, 14.0 }, 2, recubrimientos));

            // The right-hand sections share two columns, with only the first left-aligned. Their
            // values are constant text for the user to complete.
            double[] cols = new[] { 78.0, 48.0 };
            r.Derecha.Add(new TableSection("CONCRETO", cols, 1, new List<TableRow>
            {
                Encabezado("Elemento", "Valor"),
                Fila("Cimentación", "f'c = [completar] kg/cm²"),
                Fila("Falso piso", "f'c = [completar] kg/cm²"),
                Fila("Cuartos húmedos", "f'c = [completar] kg/cm²"),
                Fila("Solados de jardines", "f'c = [completar] kg/cm²"),
                Fila("Solados", "f'c = [completar] kg/cm²"),
            }));
            r.Derecha.Add(new TableSection("REFUERZO", cols, 1, new List<TableRow>
            {
                Encabezado("Elemento", "Valor"),
                Fila("Columnas", Completar), Fila("Anillos de columnas", Completar),
                Fila("Vigas y viguetas", "2800 kg/cm²"), Fila("Estribos", "2800/4200 kg/cm²"),
                Fila("Losas", Completar), Fila("Pasadores", Completar), Fila("Escaleras", Completar),
            }));
            r.Derecha.Add(new TableSection("RECUBRIMIENTOS", cols, 1, new List<TableRow>
            {
                Encabezado("Elemento", "Valor"),
                Fila("Zapatas", Completar), Fila("Columnas", Completar), Fila("Muros de contención", Completar),
                Fila("Vigas y viguetas", "4.0 cm"), Fila("Losas", Completar), Fila("Escaleras", Completar),
                Fila("Estribos y pasadores", Completar),
            }));
            // Notes are drawn under the tables in this order. The 'medido' note and the
            // thin-foundation note appear only when their flags are set.
            r.Notas.Add("Especificaciones generadas del modelo el " + DateTime.Today.ToString("dd/MM/yyyy", Inv) + ".");
            r.Notas.Add("Todos los concretos: resistencia f'c según los cuadros.");
            if (medidos) r.Notas.Add("Valores marcados [medido]: leídos de las propiedades estructurales del material.");
            if (cimentacionDelgada) r.Notas.Add("Hay recubrimientos de cimentación menores de 7 cm; revisar.");
            r.Notas.Add("Recubrimientos libres mínimos según la norma, salvo indicación en planos.");
            r.Notas.Add("Concreto de todos los vaciados tendrá un slump o asentamiento de [completar] cm.");
            return r;
        }

        // ----- dibujo de las tablas -------------------------------------------------

        private static double AltoColumna(IEnumerable<TableSection> secciones)
        {
            // Height of stacked sections: their heights plus 4 mm between consecutive sections,
            // and zero when there are none.
            List<TableSection> lista = secciones.ToList();
            return lista.Sum(s => s.Alto) + Math.Max(0, lista.Count - 1) * 4;
        }

        /// <summary>
        /// Box of the drawn tables in paper millimetres, matching Dibujar: 9 mm of title above the
        /// first section, 3 mm before the notes and 3.6 mm per note. Width is 126 mm, or 2 x 126 +
        /// 8 = 260 mm for two columns, whose height is the taller column. Example: a right column
        /// with sections of 6, 8 and 8 rows is 32.4 + 41.2 + 41.2 + 8 = 122.8 mm. If it is the
        /// taller column, five notes give 9 + 122.8 + 3 + 18 = 152.8 mm.
        /// </summary>
        private static (double ancho, double alto) Tamano(SpecificationsReport r, bool dosColumnas)
        {
            double alto = dosColumnas
                ? Math.Max(AltoColumna(r.Izquierda), AltoColumna(r.Derecha))
                : AltoColumna(r.Izquierda.Concat(r.Derecha));
            return (dosColumnas ? 2 * AnchoColumna + Separacion : AnchoColumna, 9.0 + alto + 3.0 + r.Notas.Count * AltoNota);
        }

        /// <summary>
        /// Draws the title at the origin, then the sections downward from y = -9 mm, either in one
        /// column or in two columns whose left edges are 134 mm apart. The notes go below the lower
        /// column. Y grows upward, so moving down subtracts.
        /// </summary>
        private static void Dibujar(Document doc, View vista, SpecificationsReport r, bool dosColumnas)
        {
            TablaDibujo.Texto(doc, vista, "ESPECIFICACIONES GENERALES DE ESTRUCTURAS", 0.0, -2.5, TxtTitulo, true, false);
            // The lower end of the two columns, the smaller y, sets where the notes start: 3 mm
            // plus 1.8 mm below it.
            double y = (dosColumnas
                ? Math.Min(Columna(r.Izquierda, 0.0), Columna(r.Derecha, AnchoColumna + Separacion))
                : Columna(r.Izquierda.Concat(r.Derecha), 0.0)) - 3.0 - 1.8;
            foreach (string nota in r.Notas)
            {
                TablaDibujo.Texto(doc, vista, nota, 0.0, y, TxtNota, false, false);
                y -= AltoNota;
            }

            // Draws the sections downward with 4 mm between them. Returns the bottom of the last
            // one by undoing the trailing gap.
            double Columna(IEnumerable<TableSection> secciones, double x)
            {
                double yy = -9.0;
                foreach (TableSection s in secciones)
                    yy = DibujarSeccion(doc, vista, s, x, yy) - 4.0;
                return yy + 4.0;
            }
        }

        /// <summary>
        /// Draws a section starting at its top y. It places the title, then a ruled grid whose top
        /// line is 6 mm lower, one 4.4 mm row per TableRow, and vertical lines at every column
        /// boundary. Returns the bottom y, so the drawn height matches TableSection.Alto.
        /// </summary>
        private static double DibujarSeccion(Document doc, View vista, TableSection s, double x, double y)
        {
            TablaDibujo.Texto(doc, vista, s.Titulo, x, y - TxtFila, TxtSeccion, true, false);
            double ancho = s.Anchos.Sum();
            double arriba = y - 6.0;
            double fila = arriba;
            TablaDibujo.Linea(doc, vista, x, fila, x + ancho, fila);
            foreach (TableRow f in s.Filas)
            {
                double cx = x;
                for (int i = 0; i < s.Anchos.Length; i++)
                {
                    // Missing or empty cells are skipped, but their width still advances the x
                    // position.
                    if (i < f.Celdas.Length && !string.IsNullOrEmpty(f.Celdas[i]))
                    {
                        // The first s.Izquierda columns are left-aligned with a 1.5 mm indent; the
                        // others are centred in their column.
                        bool izquierda = i < s.Izquierda;
                        TablaDibujo.Texto(doc, vista, Recortar(f.Celdas[i], s.Anchos[i], f.Negrita),
                            izquierda ? cx + 1.5 : cx + s.Anchos[i] / 2.0, fila - TxtFila, TxtFila, f.Negrita, !izquierda);
                    }
                    cx += s.Anchos[i];
                }
                fila -= AltoFila;
                TablaDibujo.Linea(doc, vista, x, fila, x + ancho, fila);
            }
            double vx = x;
            TablaDibujo.Linea(doc, vista, vx, arriba, vx, fila);
            foreach (double a in s.Anchos)
            {
                vx += a;
                TablaDibujo.Linea(doc, vista, vx, arriba, vx, fila);
            }
            return fila;
        }

        private static string Recortar(string texto, double ancho, bool negrita)
        {
            // Estimates how many characters fit from the column width less 2.5 mm and an average
            // glyph width of 0.6 (0.66 for bold) times the row text height, never fewer than 4.
            // Example: a 22 mm column fits (22 - 2.5) / 1.32 = 14 characters, so longer text keeps
            // 13 and gets an ellipsis.
            int max = Math.Max(4, (int)((ancho - 2.5) / ((negrita ? 0.66 : 0.6) * TxtFila)));
            return texto.Length > max ? texto.Substring(0, max - 1) + "…" : texto;
        }

        // ----- vistas y láminas -----------------------------------------------------

        private static View DuplicarVista(Document doc, View origen)
        {
            // Uses plain duplication when allowed, otherwise duplication with detailing. The copy
            // then loses its template and takes the output name, or a unique variant when the name
            // is taken. It is set to scale 1 and emptied of all annotation, so only the new tables
            // remain.
            ViewDuplicateOption opcion = origen.CanViewBeDuplicated(ViewDuplicateOption.Duplicate)
                ? ViewDuplicateOption.Duplicate : ViewDuplicateOption.WithDetailing;
            View copia = (View)doc.GetElement(origen.Duplicate(opcion));
            if (copia.ViewTemplateId != ElementId.InvalidElementId)
            {
                try { copia.ViewTemplateId = ElementId.InvalidElementId; }
                catch (Exception) { }
            }
            try { copia.Name = NombreVista; }
            catch (Exception) { copia.Name = ElevacionesCommand.UniqueViewName(doc, NombreVista); }
            try { copia.Scale = 1; }
            catch (Exception) { }
            LimpiarVista(doc, copia, true);
            return copia;
        }

        // Borra textos y líneas de la vista; con «todo», también regiones, cotas, familias y componentes de leyenda.
        private static void LimpiarVista(Document doc, View vista, bool todo)
        {
            List<ElementId> ids = new FilteredElementCollector(doc, vista.Id).WhereElementIsNotElementType()
                .Where(e => e.OwnerViewId == vista.Id
                    && (e is TextElement || e is CurveElement
                        || (todo && (e is FilledRegion || e is Dimension || e is FamilyInstance
                            || (e.Category != null && e.Category.Id.Value == (long)BuiltInCategory.OST_LegendComponents)))))
                .Select(e => e.Id).ToList();
            foreach (ElementId id in ids)
                BorrarSeguro(doc, id);
        }

        /// <summary>
        /// Deletes only an element that still exists and ignores failures. Cleanup of elements that
        /// are already removed or cannot be deleted therefore never aborts the transaction.
        /// </summary>
        private static void BorrarSeguro(Document doc, ElementId id)
        {
            try
            {
                if (doc.GetElement(id) != null) doc.Delete(id);
            }
            catch (Exception) { }
        }

        // La vista si se puede colocar en la lámina; si no, una copia (las leyendas no se copian).
        private static View VistaColocable(Document doc, View vista, ViewSheet hoja, out bool clon)
        {
            // Returns the view itself when it can go on the sheet. A legend that cannot be added
            // is refused, since only drafting views are copied. A drafting view instead gets a
            // detailed copy named NombreVista, the separator and the sheet number, so the next
            // run's cleanup finds it. 'clon' tells the caller a copy was made, even when that copy
            // turns out unusable.
            clon = false;
            if (Viewport.CanAddViewToSheet(doc, hoja.Id, vista.Id)) return vista;
            if (vista.ViewType == ViewType.Legend) return null;
            try
            {
                View copia = (View)doc.GetElement(vista.Duplicate(ViewDuplicateOption.WithDetailing));
                copia.Name = ElevacionesCommand.UniqueViewName(doc, NombreVista + SufijoCopia + hoja.SheetNumber);
                clon = true;
                // Regenerates before checking whether the new copy can be added to the sheet.
                doc.Regenerate();
                return Viewport.CanAddViewToSheet(doc, hoja.Id, copia.Id) ? copia : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Matches viewports of the output view and of its per-sheet copies through their common
        /// name prefix.
        /// </summary>
        internal static bool IsSpecificationViewport(Viewport vp)
        {
            return vp.Document.GetElement(vp.ViewId) is View v && v.Name.StartsWith(NombreVista, StringComparison.Ordinal);
        }

        /// <summary>
        /// Specification viewports owned by this sheet; they are removed at the start of each run.
        /// </summary>
        private static List<ElementId> ViewportsBorrables(Document doc, ViewSheet hoja)
        {
            return new FilteredElementCollector(doc, hoja.Id).OfClass(typeof(Viewport)).Cast<Viewport>()
                .Where(vp => vp.OwnerViewId == hoja.Id && IsSpecificationViewport(vp))
                .Select(vp => vp.Id).ToList();
        }

        // Láminas de estructuras y de encofrado, separadas según tengan sólo contenido propio o no.
        private static (List<ViewSheet> libres, List<ViewSheet> ocupadas) ClasificarLaminas(List<ViewSheet> sheets)
        {
            // Takes structural plan sheets by tag, then formwork sheets by tag or by name plus a
            // formwork view, each list in ordinal number order.
            var estructurales = sheets.Where(s => LaminaVolumetria.IsMatchingSheet(s, "PlantasEstructurales", null, false))
                .OrderBy(s => s.SheetNumber, StringComparer.Ordinal);
            var encofrado = sheets.Where(s => LaminaVolumetria.IsMatchingSheet(s, ClaveEncofrado, null, false)
                    || (s.Name == NombreEncofrado
                        && VistasDeLamina(s).Any(v => v.Name.StartsWith(VistaEncofrado, StringComparison.Ordinal))))
                .OrderBy(s => s.SheetNumber, StringComparer.Ordinal);
            // A sheet that matches both lists is kept once, at its first position.
            List<ViewSheet> todas = estructurales.Concat(encofrado).GroupBy(s => s.Id).Select(g => g.First()).ToList();
            return (todas.Where(SoloContenidoPropio).ToList(), todas.Where(s => !SoloContenidoPropio(s)).ToList());
        }

        /// <summary>
        /// Views shown on the sheet through the viewports it owns.
        /// </summary>
        private static IEnumerable<View> VistasDeLamina(ViewSheet hoja)
        {
            return new FilteredElementCollector(hoja.Document, hoja.Id).OfClass(typeof(Viewport)).Cast<Viewport>()
                .Where(vp => vp.OwnerViewId == hoja.Id)
                .Select(vp => hoja.Document.GetElement(vp.ViewId)).OfType<View>();
        }

        // Sólo líneas, textos, regiones y viewports de vistas del plugin.
        private static bool SoloContenidoPropio(ViewSheet hoja)
        {
            // True when every element owned by the sheet is a line, a text, a filled region, or a
            // viewport of a view whose name starts with 'PB '. An empty sheet qualifies, and any
            // exception counts as foreign content.
            Document doc = hoja.Document;
            try
            {
                return new FilteredElementCollector(doc, hoja.Id).WhereElementIsNotElementType()
                    .Where(e => e.OwnerViewId == hoja.Id)
                    .All(e => e is CurveElement || e is TextElement || e is FilledRegion
                        || (e is Viewport vp && doc.GetElement(vp.ViewId) is View v
                            && v.Name.StartsWith("PB ", StringComparison.Ordinal)));
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Lámina propia: se reutiliza la marcada (E-00 primero) o se crea con el primer número libre.
        private static ViewSheet LaminaAuto(Document doc, List<ViewSheet> sheets, List<string> notas, out bool reutilizada)
        {
            // Own sheets are those carrying the tag. Among those with only plugin content, number
            // E-00 comes first and the rest follow in ordinal order; extras are reported as
            // repeated. When none qualifies, a new sheet is created.
            List<ViewSheet> marcadas = sheets
                .Where(s => s.IsValidObject && LaminaVolumetria.IsMatchingSheet(s, ClaveLamina, null, false)).ToList();
            List<ViewSheet> libres = marcadas.Where(SoloContenidoPropio)
                .OrderBy(s => s.SheetNumber == NumeroLamina ? 0 : 1)
                .ThenBy(s => s.SheetNumber, StringComparer.Ordinal).ToList();
            if (libres.Count > 1)
                notas.Add(string.Format("Hay {0} lámina(s) de especificaciones repetidas: {1}.", libres.Count - 1,
                    string.Join(", ", libres.Skip(1).Select(s => s.SheetNumber))));
            ViewSheet hoja = libres.FirstOrDefault();
            reutilizada = hoja != null;
            if (hoja == null)
            {
                List<string> ajenas = marcadas.Where(s => !SoloContenidoPropio(s)).Select(s => s.SheetNumber).ToList();
                if (ajenas.Count > 0)
                    notas.Add("Láminas con contenido ajeno: " + string.Join(", ", ajenas) + " (no se reutilizan).");
                // Numbers are compared ignoring case, and the first free one of E-00, E-00A …
                // E-00Z is used. If all are taken, the number is null and the note reports
                // whatever number the new sheet received.
                HashSet<string> usados = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                    .Select(s => s.SheetNumber).ToHashSet(StringComparer.OrdinalIgnoreCase);
                string numero = new[] { NumeroLamina }
                    .Concat(Enumerable.Range(0, 26).Select(i => NumeroLamina + ((char)('A' + i)).ToString()))
                    .FirstOrDefault(n => !usados.Contains(n));
                hoja = LaminaVolumetria.CreateSheet(doc, numero);
                hoja.Name = NombreLamina;
                if (numero == null || hoja.SheetNumber != numero)
                    notas.Add("La lámina nueva quedó con el número " + hoja.SheetNumber + ".");
                else if (numero != NumeroLamina)
                    notas.Add("El número " + NumeroLamina + " estaba ocupado; se usó " + numero + ".");
            }
            // The tag and the name are set again on reused sheets too, so a renamed sheet gets its
            // name back.
            LaminaVolumetria.StoreSheetTag(hoja, ClaveLamina);
            if (hoja.Name != NombreLamina) hoja.Name = NombreLamina;
            return hoja;
        }

        // Marco, notas, cajetín y la vista arriba a la izquierda de la lámina propia.
        private static bool InsertarLamina(Document doc, ViewSheet hoja, View vista, List<string> notas)
        {
            // Rebuilds the own sheet from scratch on an A1 frame: an outer rectangle at the 10 mm
            // margin and an inner one at 12 mm. A vertical line at x = 620 mm separates the right
            // strip, and a line at 120 mm divides that strip: general notes go above it and the
            // title block below.
            LaminaVolumetria.ClearSheetContents(doc, hoja);
            var dibujo = new LaminaVolumetria.SheetDrawer(doc, hoja);
            dibujo.DrawRectangle(Mg, Mg, W - Mg, H - Mg);
            dibujo.DrawRectangle(12.0, 12.0, 829.0, 582.0);
            dibujo.DrawLine(Xc, 12.0, Xc, 582.0);
            dibujo.DrawLine(Xc, TopeCajetin, 829.0, TopeCajetin);
            // Notes start at x 628 mm and y 570 mm, 9 mm below the heading and 5 mm apart.
            double x = 628.0;
            double y = 570.0;
            dibujo.DrawText(x, y, "NOTAS GENERALES", 3.5, true);
            y -= 9.0;
            foreach (string linea in new[]
            {
                "1. Las especificaciones se resumen del modelo.",
                "2. Verificar los valores marcados [completar].",
                "3. Dimensiones en metros, salvo indicación.",
                "4. Recubrimientos libres en centímetros.",
                "5. Resistencias en kg/cm².",
                "6. Prevalecen las notas de cada plano.",
                "7. Consultar al proyectista ante discrepancias.",
            })
            {
                dibujo.DrawText(x, y, linea, 2.5, false);
                y -= 5.0;
            }
            // The project name and address are passed through CleanProjectInfo before they go
            // into the title block; the scale shown is 'S/E'.
            LaminaVolumetria.DrawTitleBlock(dibujo, Xc, 829.0, 12.0, TopeCajetin,
                ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Name), NombreLamina,
                ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Address), "S/E", hoja.SheetNumber);

            // The view is first placed at a provisional point. It is then moved so its box's left
            // edge sits at 20 mm and its top edge at 574 mm, which is 20 mm from the sheet's
            // top-left corner.
            View colocable = VistaColocable(doc, vista, hoja, out _);
            Viewport vp = colocable == null ? null
                : LaminaVolumetria.PlaceViewport(doc, hoja, colocable, new XYZ(310.0 * Mm, 297.0 * Mm, 0.0));
            // Null means the view could not be added or placed, and the caller then does not
            // record this sheet.
            if (vp == null)
            {
                notas.Add("No se pudo colocar la vista en la lámina " + hoja.SheetNumber + ".");
                return false;
            }
            Outline caja = vp.GetBoxOutline();
            vp.SetBoxCenter(vp.GetBoxCenter() + new XYZ(20.0 * Mm - caja.MinimumPoint.X, 574.0 * Mm - caja.MaximumPoint.Y, 0.0));
            return true;
        }

        // Zonas ocupadas de una lámina (mm de papel): viewports, cajas y trazos de líneas.
        private static SheetLayout Ocupacion(Document doc, ViewSheet hoja)
        {
            // Builds the occupied map of a sheet in paper millimetres: the boxes of other
            // viewports, the boxes of the remaining elements, and every curve as tessellated
            // segments. The curve extents are tracked separately to detect a drawn frame.
            SheetLayout o = new SheetLayout();
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            foreach (Element e in new FilteredElementCollector(doc, hoja.Id).WhereElementIsNotElementType())
            {
                if (e.OwnerViewId != hoja.Id) continue;
                try
                {
                    if (e is Viewport vp)
                    {
                        // The output's own viewports are ignored, so they never block their own
                        // placement.
                        if (IsSpecificationViewport(vp)) continue;
                        Outline caja = vp.GetBoxOutline();
                        o.Cajas.Add(new Rect2(caja.MinimumPoint.X / Mm, caja.MinimumPoint.Y / Mm,
                            caja.MaximumPoint.X / Mm, caja.MaximumPoint.Y / Mm));
                    }
                    else if (e is CurveElement curva)
                    {
                        IList<XYZ> puntos = curva.GeometryCurve.Tessellate();
                        for (int i = 0; i < puntos.Count; i++)
                        {
                            double px = puntos[i].X / Mm;
                            double py = puntos[i].Y / Mm;
                            minX = Math.Min(minX, px);
                            minY = Math.Min(minY, py);
                            maxX = Math.Max(maxX, px);
                            maxY = Math.Max(maxY, py);
                            // Consecutive points form segments, so curved lines are tested as
                            // chords.
                            if (i > 0)
                                o.Rayas.Add((puntos[i - 1].X / Mm, puntos[i - 1].Y / Mm, px, py));
                        }
                    }
                    else
                    {
                        BoundingBoxXYZ bb = e.get_BoundingBox(hoja);
                        if (bb != null)
                            o.Cajas.Add(new Rect2(bb.Min.X / Mm, bb.Min.Y / Mm, bb.Max.X / Mm, bb.Max.Y / Mm));
                    }
                }
                catch (Exception) { }
            }
            // Un marco dibujado con líneas define el área útil.
            if (maxX - minX > 200.0 && maxY - minY > 150.0)
            {
                // Only lines spanning more than 200 by 150 mm replace the default area, so small
                // sketches drawn with lines do not shrink it.
                o.MinX = minX;
                o.MinY = minY;
                o.MaxX = maxX;
                o.MaxY = maxY;
            }
            // The title block strip, from x 620 mm to the right edge and from the bottom up to 122
            // mm, is always reserved, whatever the sheet shows there.
            o.Cajas.Add(new Rect2(Xc, o.MinY, o.MaxX, TopeCajetin + 2.0));
            return o;
        }

        // Hueco libre de ancho x alto: candidatos junto a bordes de cajas y trazos, el más pegado a una esquina.
        private static Rect2? BuscarHueco(SheetLayout hoja, double ancho, double alto, double margen = 4.0)
        {
            // Fails at once when the box plus its margins is larger than the usable area.
            if (ancho + 2.0 * margen > hoja.MaxX - hoja.MinX || alto + 2.0 * margen > hoja.MaxY - hoja.MinY)
                return null;
            // Candidate positions come from the area edges and from every box edge and segment
            // end, offset by the margin so the box would sit just beside them. Example: a usable
            // width of 10 to 831, a width of 260 and a margin of 4 start with x = 14 and x = 567.
            var xs = new HashSet<double> { hoja.MinX + margen, hoja.MaxX - margen - ancho };
            var ys = new HashSet<double> { hoja.MinY + margen, hoja.MaxY - margen - alto };
            // Rounding to 0.01 mm merges nearly equal candidates.
            void AgregarX(double x) => xs.Add(Math.Round(x, 2));
            void AgregarY(double y) => ys.Add(Math.Round(y, 2));
            foreach (Rect2 c in hoja.Cajas)
            {
                AgregarX(c.MaxX + margen);
                AgregarX(c.MinX - margen - ancho);
                AgregarY(c.MaxY + margen);
                AgregarY(c.MinY - margen - alto);
            }
            foreach (var (x0, y0, x1, y1) in hoja.Rayas)
            {
                AgregarX(x0 + margen);
                AgregarX(x0 - margen - ancho);
                AgregarX(x1 + margen);
                AgregarX(x1 - margen - ancho);
                AgregarY(y0 + margen);
                AgregarY(y0 - margen - alto);
                AgregarY(y1 + margen);
                AgregarY(y1 - margen - alto);
            }
            var candidatos = new List<(double puntaje, double x, double y)>();
            foreach (double x in xs)
            {
                // Candidates outside the usable area are dropped, with a small tolerance.
                if (x < hoja.MinX + margen - 1e-6 || x + ancho > hoja.MaxX - margen + 1e-6) continue;
                foreach (double y in ys)
                {
                    if (y < hoja.MinY + margen - 1e-6 || y + alto > hoja.MaxY - margen + 1e-6) continue;
                    // The score is the smallest sum of distances to two sides that meet at a
                    // corner, so positions hugging any corner are tried first. Example: x 4 mm
                    // from the left edge and the top 4 mm below the top edge give 8.
                    double izquierda = x - hoja.MinX;
                    double derecha = hoja.MaxX - (x + ancho);
                    double abajo = y - hoja.MinY;
                    double arriba = hoja.MaxY - (y + alto);
                    candidatos.Add((Math.Min(Math.Min(izquierda + arriba, derecha + arriba),
                        Math.Min(izquierda + abajo, derecha + abajo)), x, y));
                }
            }
            foreach (var (_, x, y) in candidatos.OrderBy(c => c.puntaje))
            {
                // The box, grown by almost the margin, must not overlap any box or cross any
                // segment. The 0.05 mm slack lets the box sit exactly one margin away from an
                // edge.
                Rect2 hueco = new Rect2(x, y, x + ancho, y + alto);
                Rect2 aire = hueco.Inflate(margen - 0.05);
                if (!hoja.Cajas.Any(c => c.Intersects(aire))
                    && !hoja.Rayas.Any(s => SegmentoCorta(aire, s.Item1, s.Item2, s.Item3, s.Item4)))
                    return hueco;
            }
            // Null when every candidate collides.
            return null;
        }

        // Recorte de Liang–Barsky: ¿el segmento entra en el rectángulo?
        private static bool SegmentoCorta(Rect2 r, double x0, double y0, double x1, double y1)
        {
            // Clips the segment's parameter range to the rectangle one side at a time. Returns
            // true only when a part of positive length remains inside.
            double tMin = 0.0;
            double tMax = 1.0;
            double dx = x1 - x0;
            double dy = y1 - y0;
            return Acotar(-dx, x0 - r.MinX) && Acotar(dx, r.MaxX - x0)
                && Acotar(-dy, y0 - r.MinY) && Acotar(dy, r.MaxY - y0) && tMax - tMin > 1e-9;

            bool Acotar(double p, double q)
            {
                // A segment parallel to this side is inside only when it is strictly within that
                // side's limit, so a segment lying on the edge does not count.
                if (Math.Abs(p) < 1e-12) return q > 0.0;
                double t = q / p;
                // An entering side raises tMin and a leaving side lowers tMax; bounds that cross
                // mean the segment misses the rectangle.
                if (p < 0.0)
                {
                    if (t > tMax) return false;
                    if (t > tMin) tMin = t;
                }
                else
                {
                    if (t < tMin) return false;
                    if (t < tMax) tMax = t;
                }
                return true;
            }
        }

        // Coloca la vista en un hueco libre de la lámina; devuelve dónde quedó o null.
        private static string ColocarEnHueco(Document doc, ViewSheet hoja, View vista, SheetLayout ocupacion,
            out double anchoMm, out double altoMm)
        {
            // Places the view at the centre of an A1 sheet to learn its real box size, then
            // searches a hole of that size and deletes the viewport when there is none. Width and
            // height stay 0 when the viewport could not be created, which the caller reports
            // differently.
            anchoMm = altoMm = 0.0;
            Viewport vp = LaminaVolumetria.PlaceViewport(doc, hoja, vista, new XYZ(420.5 * Mm, 297.0 * Mm, 0.0));
            if (vp == null) return null;
            Outline caja = vp.GetBoxOutline();
            anchoMm = (caja.MaximumPoint.X - caja.MinimumPoint.X) / Mm;
            altoMm = (caja.MaximumPoint.Y - caja.MinimumPoint.Y) / Mm;
            Rect2? hueco = BuscarHueco(ocupacion, anchoMm, altoMm, 4.0);
            if (!hueco.HasValue)
            {
                BorrarSeguro(doc, vp.Id);
                return null;
            }
            Rect2 h = hueco.Value;
            // Moves the box so its lower-left corner lands on the hole's lower-left corner.
            vp.SetBoxCenter(vp.GetBoxCenter() + new XYZ(h.MinX * Mm - caja.MinimumPoint.X, h.MinY * Mm - caja.MinimumPoint.Y, 0.0));
            // The label says left or right by which side is nearer (a tie reads left), and lower
            // or upper by the vertical distances (an exact tie reads 'arriba').
            bool izquierda = h.MinX - ocupacion.MinX <= ocupacion.MaxX - h.MaxX;
            return (h.MinY - ocupacion.MinY < ocupacion.MaxY - h.MaxY ? "abajo" : "arriba")
                + (izquierda ? " a la izquierda" : " a la derecha");
        }

        /// <summary>
        /// Accepts a decimal comma, parses with the invariant culture and requires a strictly
        /// positive value, so '0' and negatives fail.
        /// </summary>
        internal static bool TryParsePositive(string texto, out double valor)
        {
            return double.TryParse(texto.Replace(',', '.'), NumberStyles.Float, Inv, out valor) && valor > 0.0;
        }

        /// <summary>
        /// Header rows are bold, which also changes the truncation width in Recortar.
        /// </summary>
        private static TableRow Encabezado(params string[] celdas) => new TableRow(celdas, true);

        private static TableRow Fila(params string[] celdas) => new TableRow(celdas, false);

        // ----- tipos ----------------------------------------------------------------

        private sealed record TableRow(string[] Celdas, bool Negrita = false);

        /// <summary>
        /// Anchos are the column widths in mm; Izquierda is how many leading columns are
        /// left-aligned.
        /// </summary>
        private sealed record TableSection(string Titulo, double[] Anchos, int Izquierda, List<TableRow> Filas)
        {
            /// <summary>
            /// 6 mm for the title and the gap above the grid, plus 4.4 mm per row; this must match
            /// DibujarSeccion.
            /// </summary>
            public double Alto => 6.0 + Filas.Count * AltoFila;
        }

        /// <summary>
        /// Holds counters for the test summary: groups with f'c for all materials, whether Fy was
        /// read for every material, cover groups with data, and non-empty cover groups. Left and
        /// right sections feed Dibujar's two columns, Notas go under the tables, and Informe goes
        /// into the result report.
        /// </summary>
        private sealed class SpecificationsReport
        {
            public int UsosConFc;
            public bool FyLeido;
            public int RecubConDato;
            public int RecubUsos;
            public readonly List<TableSection> Izquierda = new List<TableSection>();
            public readonly List<TableSection> Derecha = new List<TableSection>();
            public readonly List<string> Notas = new List<string>();
            public readonly List<string> Informe = new List<string>();
        }

        /// <summary>
        /// Element lists per group, filled by Recolectar. Total drives the dialog's empty-model
        /// message.
        /// </summary>
        private sealed class StructuralElements
        {
            public int Total => Cimentacion.Count + Columnas.Count + Placas.Count + Vigas.Count + Losas.Count;
            public readonly List<Element> Cimentacion = new List<Element>();
            public readonly List<Element> Columnas = new List<Element>();
            public readonly List<Element> Placas = new List<Element>();
            public readonly List<Element> Vigas = new List<Element>();
            public readonly List<Element> Losas = new List<Element>();
        }

        private readonly record struct Rect2(double MinX, double MinY, double MaxX, double MaxY)
        {
            /// <summary>
            /// Uses strict comparisons, so rectangles that only touch at an edge do not intersect.
            /// </summary>
            public bool Intersects(Rect2 o) => MinX < o.MaxX && o.MinX < MaxX && MinY < o.MaxY && o.MinY < MaxY;

            public Rect2 Inflate(double d) => new Rect2(MinX - d, MinY - d, MaxX + d, MaxY + d);
        }

        /// <summary>
        /// The default usable area is the A1 sheet less the 10 mm margin, and Ocupacion replaces it
        /// when it finds a drawn frame. Cajas are occupied rectangles and Rayas are line segments
        /// as (x0, y0, x1, y1).
        /// </summary>
        private sealed class SheetLayout
        {
            public double MinX = 10.0;
            public double MinY = 10.0;
            public double MaxX = 831.0;
            public double MaxY = 584.0;
            public readonly List<Rect2> Cajas = new List<Rect2>();
            public readonly List<(double, double, double, double)> Rayas = new List<(double, double, double, double)>();
        }
    }
}
