/*
 * Builds interior elevation views for a set of rooms, picks a scale for each room so its views fit
 * a fixed cell, and optionally lays the rooms out on sheets three at a time with a drawn frame,
 * notes and title block. Ejecutar chooses the rooms, asks for the default scale and whether to
 * publish, and then does all model changes in one transaction. Inside it, views from an earlier
 * run are cleared, views are created room by room, their scales are set, and Publicar lays them
 * out. Calce and Publicar share the cell sizes in millimetres, so a change to the layout must keep
 * both in step.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using MelteLor.Comun;

namespace MelteLor.Documentacion
{
    /// <summary>
    /// Desarrollo de ambientes. Genera las elevaciones interiores de cada
    /// espacio, ajusta su escala para que quepan en su celda y las publica en
    /// láminas, tres espacios por lámina, con su cajetín.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public partial class DesarrolloAmbientesCommand : ComandoSeguro
    {
        const string Titulo = "Desarrollo de ambientes";
        /// <summary>
        /// Views whose name starts with this prefix are treated as output of an earlier run and are
        /// deleted at the start of each run.
        /// </summary>
        const string Prefijo = "PB Desarrollo ";
        const string NombreLamina = "DESARROLLO DE AMBIENTES";
        /// <summary>
        /// Tag stored on every sheet this command fills, so later runs can find the same sheets and
        /// reuse them.
        /// </summary>
        const string ClaveLamina = "DesarrolloAmbientes";

        // Lámina A1 horizontal, medidas en mm; tres espacios por lámina.
        const double F = 3.280839895013123;
        /// <summary>
        /// Factor that turns sheet millimetres into the units of XYZ and CropBox; every millimetre
        /// figure here is multiplied by it before reaching the API.
        /// </summary>
        const double Mm = 0.0032808398950131233;
        const double W = 841, H = 594, Mg = 10;
        const double Xc = 620;     // línea del cajetín
        /// <summary>
        /// The cell width of 148 mm times four views is 592 mm, which ends at x = 610, just left of
        /// the title-block line at Xc = 620. Three rows share 530 mm of height.
        /// </summary>
        const int PorLamina = 3;
        static double AnchoCelda { get { return 148; } }
        static double AltoFila { get { return 530.0 / 3; } }

        // Nombres de los espacios húmedos: baños, aseos y vestieres.
        static readonly System.Text.RegularExpressions.Regex Humedos =
            new System.Text.RegularExpressions.Regex(@"ba.o|\baseo|\bvestier", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Labels for the first four views of a room, in placement order; at most four views per
        /// room are placed on a sheet.
        /// </summary>
        static readonly string[] Caras = { "N", "S", "E", "O" };

        protected override Result Ejecutar(ExternalCommandData commandData,
            ref string message, ElementSet elements)
        {
            UIApplication uiapp = commandData.Application;
            // The license check runs before any document access, so a refused command changes
            // nothing.
            if (!global::App.Icons.LicenseGate.IsCommandAllowed(uiapp, GetType(), true))
                return Result.Cancelled;
            // Index 0 means automatic; indexes 1 to 3 line up with the entries of escama below.
            string[] tamanos = { "Automática", "1:20", "1:25", "1:50" };

            Document doc = ModoPrueba.Documento(uiapp);
            if (doc == null || doc.IsFamilyDocument)
            {
                message = "Ejecuta el comando en el entorno del proyecto.";
                return Result.Failed;
            }

            // Rooms with zero area or no location point are left out, so unplaced or unenclosed
            // rooms never get views.
            var allRooms = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().OfType<Room>()
                .Where(x => x.Area > 0 && x.Location != null).ToList();

            // In test mode the selection comes from ModoPrueba rather than the UI, and a null
            // selection becomes an empty list. Only selected ids that are valid rooms survive the
            // filter.
            ICollection<ElementId> sel = !ModoPrueba.Activo
                ? (uiapp.ActiveUIDocument?.Selection.GetElementIds() ?? new List<ElementId>())
                : (ModoPrueba.Seleccion ?? new List<ElementId>());
            var rooms = allRooms.Where(x => sel.Contains(x.Id)).ToList();
            string ambito = "En la selección";
            if (rooms.Count == 0)
            {
                // With no rooms selected, a room qualifies when a DirectShape tagged PBEnchapeSync
                // has an ApplicationDataId equal to the room's UniqueId plus ".W". For example,
                // "abc.W" marks room "abc".
                var conEnchape = new HashSet<string>(new FilteredElementCollector(doc)
                    .OfClass(typeof(DirectShape)).Cast<DirectShape>()
                    .Where(x => x.ApplicationId == "PBEnchapeSync" && (x.ApplicationDataId ?? "")
                        .EndsWith(".W"))
                    .Select(x => x.ApplicationDataId.Substring(0,
                        x.ApplicationDataId.Length - ".W".Length)));
                // The name test has no word boundary before "ba.o", so the pattern can also match
                // inside a longer word. "aseo" and "vestier" must start a word.
                rooms = allRooms.Where(x => conEnchape.Contains(x.UniqueId) || Humedos.IsMatch(Nombre(x))).ToList();
                ambito = "Las que llevan enchape o se llaman Baño, Aseo o Vestier";
            }
            if (rooms.Count == 0)
            {
                Aviso.Mostrar(Titulo, "No hay áreas en la selección ni con nombre de humedal (Baño, Aseo, Vestier).");
                return Result.Cancelled;
            }

            var dlg = new Comun.Formulario(Titulo, "Genera las elevaciones interiores de los muros (desarrollo), " +
                "por cada múltiplo de cada área, y las publica en láminas con las escalas calculadas.\n\n" +
                Formulario.Pluralize(rooms.Count, "área", "s") + ". " + ambito + ".\n\n" +
                "Sólo se toman los muros que pertenecen al espacio por su cara interior. " +
                "Crea en una sola corrida los planos de muro interior de las áreas seleccionadas o, " +
                "sin selección, de todas las áreas con enchape y de las que se llaman Baño, Aseo y Vestier. " +
                "Observa y recapacita: comprueba los nuevos parámetros ‘PB Área de enchape’ y ‘PB Área a repello’; si calza con la explicación estás de acuerdo");
            dlg.BotonAceptar = "Generar planos";
            dlg.Opcion("Escala por defecto de las elevaciones", "Bases    1:100      1:50      1:25      1:20", tamanos, 0, true);
            dlg.SiNo("Publicar los cálculos en fichas de lámina", "Sí: se crea una lámina por cada orden de copia", true);
            if (!dlg.Mostrar(uiapp))
            {
                return Result.Cancelled;
            }

            int[] escama = { 0, 20, 25, 50 };
            // The chosen option is clamped to 0..3. For example, option 2 gives 25 (1:25), and
            // option 0 gives 0, which makes Calce pick the scale itself.
            int scAct = escama[global::Annotations.ValueHelpers.Clamp(dlg.LeerOpcion("Escala por defecto de las elevaciones"), 0, 3)];

            // Elevation types whose name contains "Transparent" sort first; otherwise the first
            // elevation type found is used.
            var tipoEl = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .Where(x => x.ViewFamily == ViewFamily.Elevation)
                .OrderBy(x => x.Name.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0).FirstOrDefault();
            var tipoPlan = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(x => x.ViewFamily == ViewFamily.FloorPlan);
            if (tipoEl == null || tipoPlan == null)
            {
                Aviso.Mostrar(Titulo, "Falta un tipo de vista de planta y uno de elevación en el proyecto.");
                return Result.Cancelled;
            }

            var filas = new List<(Room room, List<ViewSection> vistas)>();
            var errores = new List<string>();
            var laminas = new List<ViewSheet>();

            using (var t = new Transaction(doc, Titulo))
            {
                // The failures preprocessor must be attached to the options before Start so it
                // applies to every failure raised in this transaction.
                var opts = t.GetFailureHandlingOptions();
                opts.SetFailuresPreprocessor(new SinAvisos());
                t.SetFailureHandlingOptions(opts);
                t.Start();
                // Old views are removed inside the same transaction, so a rollback below restores
                // them together with everything else.
                MarcadoresVueltos(doc);

                // Planta de cada nivel en la que se hospedan las elevaciones
                var planos = new Dictionary<ElementId, ViewPlan>();

                // Rooms are processed by level elevation and then by name in the current culture;
                // rooms without a level sort as elevation 0. This order becomes the order of rows
                // on the sheets.
                foreach (var r in rooms.OrderBy(x => x.Level?.ProjectElevation ?? 0)
                    .ThenBy(Nombre, StringComparer.CurrentCulture))
                {
                    try
                    {
                        ViewPlan planta;
                        // The host plan is looked up once per level and cached, so at most one
                        // plan is created per level in a run. An existing non-template floor plan
                        // on that level is preferred.
                        if (!planos.TryGetValue(r.LevelId, out planta))
                        {
                            planta = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                                .FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan
                                    && v.GenLevel?.Id == r.LevelId)
                                ?? ViewPlan.Create(doc, tipoPlan.Id, r.LevelId);
                            planos[r.LevelId] = planta;
                        }
                        // A failure in one room is recorded as its name plus the message, and the
                        // other rooms still get processed.
                        filas.Add((r, Elevaciones(doc, r, tipoEl, planta)));
                    }
                    catch (Exception ex) { errores.Add(Nombre(r) + "." + ex.Message); }
                }

                // Rooms that produced no views are dropped; if none remain, the transaction is
                // rolled back so the deleted old views come back.
                filas = filas.Where(x => x.vistas.Count > 0).ToList();
                if (filas.Count == 0)
                {
                    t.RollBack();
                    Informe.Mostrar(Titulo, "No se generaron planos.", errores);
                    return Result.Failed;
                }

                // Regeneration makes sure the crop boxes that Calce measures are up to date.
                doc.Regenerate();

                var escalas = new Dictionary<ElementId, int>();
                foreach (var fila in filas)
                {
                    // Each room gets a single scale, shared by all its views, and the scale is
                    // kept by room id for the sheet labels.
                    int sc = Calce(fila.vistas, scAct);
                    escalas[fila.room.Id] = sc;
                    foreach (var v in fila.vistas) v.Scale = sc;
                }
                // A second regeneration makes viewport sizes reflect the new scales before
                // Publicar reads their outlines.
                doc.Regenerate();

                if (dlg.LeerSiNo("Publicar los cálculos en fichas de lámina"))
                {
                    laminas = Publicar(doc, filas, escalas, errores);
                }
                // If the commit does not succeed, no view or sheet remains, so the failure is
                // reported to the user.
                if (t.Commit() != TransactionStatus.Committed)
                {
                    Informe.Mostrar(Titulo, "No se creó nada.", errores);
                    return Result.Failed;
                }
            }

            string fin = string.Format("{0} vista(s) de elevación en {1} plano(s).", filas.Count, filas.Sum(x => x.vistas.Count))
                + (laminas.Count > 0 ? "\n\nCálculos en: " + string.Join(", ", laminas.Select(x => x.SheetNumber)) : "");
            var info = filas.Select(x => string.Format("{0} - {1} ({2} múltiplo(s))", Nombre(x.room), x.room.Level?.Name, x.vistas.Count)).Concat(errores).ToList();
            if (ModoPrueba.Activo) ModoPrueba.Registrar("Se creó el comando " + Titulo + ": " + fin);
            Informe.Mostrar(Titulo, fin, info);

            // The first published sheet is opened only outside test mode; if it cannot be
            // activated, the error is ignored and the command still succeeds.
            if (!ModoPrueba.Activo)
            {
                var hoja = laminas.FirstOrDefault();
                if (hoja != null)
                {
                    try { uiapp.ActiveUIDocument.ActiveView = hoja; }
                    catch (Exception) { }
                }
            }
            return Result.Succeeded;
        }

        static string Nombre(Room r)
        {
            // Uses the room name parameter, falls back to Name when it is missing, and trims
            // spaces so the name test and the sorting ignore padding.
            return (r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? r.Name).Trim();
        }

        /// <summary>Borra las elevaciones de una corrida previa y los marcadores de elevación que han quedado sin vista.</summary>
        static void MarcadoresVueltos(Document doc)
        {
            // Only non-template section views with the exact, case-sensitive prefix count as old
            // output.
            var viejas = new HashSet<ElementId>(new FilteredElementCollector(doc).OfClass(typeof(ViewSection)).Cast<ViewSection>()
                .Where(v => !v.IsTemplate && v.Name.StartsWith(Prefijo, StringComparison.Ordinal)).Select(v => v.Id));
            if (viejas.Count == 0) return;
            // A marker is taken only if it hosts at least one view and every view it hosts is old
            // output. Markers that also carry other views are kept.
            var marcadores = new FilteredElementCollector(doc).OfClass(typeof(ElevationMarker)).Cast<ElevationMarker>()
                .Where(m => Enumerable.Range(0, 4).Select(m.GetViewId).Where(id => id != ElementId.InvalidElementId).All(viejas.Contains)
                    && Enumerable.Range(0, 4).Any(i => m.GetViewId(i) != ElementId.InvalidElementId))
                .Select(m => m.Id).ToList();
            global::Geometry.ViewPruner.PruneCopies(doc, viejas, null);
            foreach (var id in marcadores)
            {
                var m = doc.GetElement(id) as ElevationMarker;
                // The marker is deleted only if it ended up empty after the views were removed.
                if (m != null && m.CurrentViewCount == 0) doc.Delete(id);
            }
        }

        /// <summary>Escala elegida si la hay; si no, la primera de 1:20, 1:25,
        /// 1:50, 1:75 y 1:100 en la que todas las vistas caben en su celda; si
        /// ninguna cabe, 1:100.</summary>
        static int Calce(List<ViewSection> vistas, int sc)
        {
            // A fixed scale from the dialog wins without measuring anything.
            if (sc > 0) return sc;
            int[] e = { 20, 25, 50, 75, 100 };
            for (int i = 0; i < e.Length; i++)
            {
                int s = e[i];
                // A view fits when its crop size at scale s leaves room inside a 140 mm by about
                // 154.7 mm cell. For example, a crop 4000 mm wide gives 200 mm at 1:20 and 160 mm
                // at 1:25, both too wide, and 80 mm at 1:50, so 50 is returned.
                bool cabe = vistas.All(v => (v.CropBox.Max.X - v.CropBox.Min.X) / s <= (AnchoCelda - 8) * Mm
                    && (v.CropBox.Max.Y - v.CropBox.Min.Y) / s <= (AltoFila - 22) * Mm);
                if (cabe) return s;
            }
            // If even 1:100 is too large, 1:100 is still used, and the views may overflow their
            // cells.
            return 100;
        }

        /// <summary>Publica las filas en láminas de tres espacios, reutilizando
        /// las láminas del desarrollo que ya existen; las sobrantes se borran.</summary>
        static List<ViewSheet> Publicar(Document doc, List<(Room room, List<ViewSection> vistas)> filas, Dictionary<ElementId, int> escalas, List<string> errores)
        {
            var hojas = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(v => !v.IsPlaceholder).ToList();
            // Matching sheets are reused in ascending sheet-number order, so the lowest-numbered
            // ones keep receiving the first rooms.
            var libres = hojas
                .Where(v => MelteLor.Ubicacion.LaminaVolumetria.IsMatchingSheet(v, ClaveLamina, NombreLamina, true))
                .OrderBy(v => v.SheetNumber, StringComparer.Ordinal).ToList();
            int placeholder = hojas.Count(v => v.Name == NombreLamina) - libres.Count(v => v.Name == NombreLamina);
            if (placeholder > 0) errores.Add(string.Format("{0} lámina(s) placeholder con el mismo nombre ignoradas.", placeholder, NombreLamina));
            // Rounds up: 7 rows need (7 + 2) / 3 = 3 sheets. Matching sheets beyond that number
            // are deleted.
            var necesarias = (filas.Count + PorLamina - 1) / PorLamina;
            if (libres.Count > necesarias) doc.Delete(libres.Skip(necesarias).Select(v => v.Id).ToList());

            var ordinal = CultureInfo.GetCultureInfo("es-CO");
            string proyecto = ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Name);
            string direccion = ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Address);
            var nuevas = new List<ViewSheet>();
            for (int q = 0; q < necesarias; q++)
            {
                ViewSheet hoja;
                // Existing sheets are filled first; only the shortfall is created, with a free
                // number from Tablas.NumeroLibre.
                if (q < libres.Count) hoja = libres[q];
                else
                {
                    hoja = MelteLor.Ubicacion.LaminaVolumetria.CreateSheet(doc, Tablas.NumeroLibre(doc, "PB100-", 20));
                    hoja.Name = NombreLamina;
                }
                // Each sheet is tagged and emptied before drawing, so a reused sheet keeps none of
                // its previous viewports or lines.
                MelteLor.Ubicacion.LaminaVolumetria.StoreSheetTag(hoja, ClaveLamina);
                MelteLor.Ubicacion.LaminaVolumetria.ClearSheetContents(doc, hoja);
                var g = new MelteLor.Ubicacion.LaminaVolumetria.SheetDrawer(doc, hoja);
                // Draws the outer border at the 10 mm margin and the inner frame from 12 to 829 by
                // 12 to 582. The vertical line at Xc and the horizontal one at y = 120 mark off
                // the notes column and the title block.
                g.DrawRectangle(Mg, Mg, W - Mg, H - Mg);
                g.DrawRectangle(12, 12, 12 + 817.0, 12 + 570.0);
                g.DrawLine(Xc, 12, Xc, 582);
                g.DrawLine(Xc, 120, 829, 120);
                // The last sheet may hold fewer rooms: with 7 rows, sheet q = 2 gets min(3, 7 - 6)
                // = 1.
                int hasta = Math.Min(PorLamina, filas.Count - q * PorLamina);
                for (int i = 0; i < hasta; i++)
                {
                    var fila = filas[q * PorLamina + i];
                    int sc = escalas[fila.room.Id];
                    // Row tops fall at 570, about 393.3 and about 216.7 mm. The heading uses es-CO
                    // upper-casing and number grouping.
                    double y = 570 - i * AltoFila;
                    g.DrawText(18, y, Nombre(fila.room).ToUpper(ordinal) + " " + fila.room.Level?.Name + " " +
                        (fila.room.Area / 10.76391041670972).ToString("#,##0 ", ordinal) + " m²", 3.8, true);
                    g.DrawLine(18, y - 6, 610, y - 6);
                    // Views beyond the fourth are not placed, because only four cells and four
                    // labels exist per row.
                    for (int c = 0; c < fila.vistas.Count && c < 4; c++)
                    {
                        // Cell centres fall at x = 92, 240, 388 and 536 mm. The vertical centre
                        // sits 8 mm below the row top plus half the usable height, for example
                        // about 484.7 mm for the first row.
                        double px = 18 + AnchoCelda * (c + 0.5), py = y - 8 - (AltoFila - 22) / 2;
                        var vp = MelteLor.Ubicacion.LaminaVolumetria.PlaceViewport(doc, hoja, (View)fila.vistas[c], new XYZ(px * Mm, py * Mm, 0));
                        // The label sits 3 mm below the placed viewport when its outline is known;
                        // otherwise it goes 3 mm below the cell's nominal bottom.
                        double base0 = py - (AltoFila - 22) / 2 - 3;
                        var cb = vp?.GetBoxOutline();
                        if (cb != null) base0 = cb.MinimumPoint.Y / Mm - 3;
                        g.DrawText(px - 18, base0, Caras[c] + "    " + sc.ToString(CultureInfo.InvariantCulture), 2.6, true);
                    }
                }
                double cx = 628, cy;
                g.DrawText(cx, cy = 570, "CUADRO DE ÁREAS", 3.5, true);
                cy -= 9;
                foreach (var lin in new[] { "El área, las alturas y el astrágalo se toman de la vista."
                    , "", "Los múltiplos se generan desde las áreas seleccionadas."
                    , "La escala se calcula para que quepan en su celda."
                    , "Identificador ‘PB Desarrollo-<sala>-<muro>-N-S-E-O’." })
                {
                    g.DrawText(cx, cy, lin, 2.5, false);
                    cy -= 5;
                }
                // Only the scales of this sheet's rooms count: one distinct value prints as, for
                // example, "Escala: 1:50"; more than one prints "Escalas varias".
                var escalasPag = filas.Skip(q * PorLamina).Take(PorLamina).Select(x => escalas[x.room.Id]).Distinct().ToList();
                MelteLor.Ubicacion.LaminaVolumetria.DrawTitleBlock(g, Xc, 829, 12, 120, proyecto, NombreLamina, direccion,
                    escalasPag.Count == 1 ? "Escala: 1:" + escalasPag[0].ToString(CultureInfo.InvariantCulture) : "Escalas varias", hoja.SheetNumber);
                nuevas.Add(hoja);
            }
            return nuevas;
        }
    }
}
