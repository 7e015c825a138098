/*
 * Builds one finish plan per level of a Revit model, a table of finish codes and, optionally,
 * sheets. Ejecutar first asks for scale and options, then calls CollectRoomModel, which keeps the
 * rooms of the latest phase on each level. CollectRoomModel gives each room the walls, floors,
 * direct shapes and ceilings that face it, groups them into catalogue entries and assigns each
 * entry a code. Inside one transaction the command replaces the views of a previous run, creates
 * and styles the plans, crops and scales them, and places non-overlapping name and code notes. It
 * then draws the code table in a drafting view and, when requested, lays out reused or new sheets.
 * Model lengths are in feet, converted from metres through M; sheet layout values are paper
 * millimetres, converted through Mm. Codes must be assigned before labels and the table are built,
 * because both read FinishCatalogEntry.Codigo.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using MelteLor.Ubicacion;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Messages = Resources.Messages;

namespace MelteLor.Documentacion
{
    // ══════════════════════════════════════════════════════════════════════════
    //  Planta de acabados — un plano por nivel con el nombre de cada habitación
    //  y los códigos de sus acabados (suelo, cenefa, zócalo, trasdosado, techo),
    //  el cuadro de acabados por código en una vista de dibujo y, si se pide,
    //  las láminas con las plantas y el cuadro.
    // ══════════════════════════════════════════════════════════════════════════
    [Transaction(TransactionMode.Manual)]
    public partial class PlantaAcabadosCommand : ComandoSeguro
    {
        private const string Titulo = "Planta de acabados";
        /// <summary>
        /// Every plan this command creates gets this prefix, and DeleteOldViews removes plan views
        /// whose names start with it (case-sensitive), so a rerun replaces the previous plans.
        /// </summary>
        private const string Prefijo = "PB Acabados ";                 // plano: PB Acabados <nivel>
        private const string NombreLamina = "PLANTA DE ACABADOS";
        private const string NombreLaminaCuadro = "CUADRO DE ACABADOS POR CÓDIGO";
        /// <summary>
        /// Exact name of the drafting view that holds the table; DeleteOldViews removes a view with
        /// this name before the table is drawn again.
        /// </summary>
        private const string VistaCuadro = "PB Cuadro de acabados (códigos)";
        /// <summary>
        /// Tag written on every sheet by PlaceSheets; on a later run, sheets carrying it are found
        /// and reused in sheet-number order instead of creating new ones.
        /// </summary>
        private const string ClaveLamina = "PlantaAcabados";
        /// <summary>
        /// Prefix handed to Tablas.NumeroLibre when a run needs more sheets than it can reuse.
        /// </summary>
        private const string PrefijoNumero = "A-AC";

        /// <summary>
        /// A value in metres times M gives Revit's internal feet, e.g. 0.3 * M ≈ 0.984 ft; every
        /// metre tolerance in this class goes through it.
        /// </summary>
        private const double M = 3.280839895013123;            // metros → pies
        /// <summary>
        /// Equals M / 1000, so it turns paper millimetres into sheet feet: 841 mm of sheet width is
        /// about 2.759 ft. Multiplying by a scale such as 50 gives model feet.
        /// </summary>
        private const double Mm = 0.0032808398950131233;       // mm de papel → pies (escala 1:1)

        /// <summary>
        /// Used to upper-case room and level names and to format the scale number shown on sheets.
        /// </summary>
        private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

        // Esquemas que marcan los suelos y muros creados para una habitación (actual y anterior).
        private static readonly Guid IdEsquemaPisos = Guid.Parse("c2e1b3f4-6a7d-4e9a-8b5f-1d0c3a6e9b24");
        /// <summary>
        /// Both schemas are looked up in CollectRoomModel; an element carrying either mark is
        /// treated as belonging to a room.
        /// </summary>
        private static readonly Guid IdEsquemaPisosAnterior = Guid.Parse("9b3d1f6e-4c2a-4e8f-9d1b-5e7a3c8f2d10");

        // ── grupos de acabado
        internal const int Suelo = 0, Cenefa = 1, Zocalo = 2, Trasdosado = 3, Techo = 4;
        /// <summary>
        /// Must match the length of Prefijos, TitulosGrupo, Singular and Plural, and of the Capas
        /// and Codigos arrays in RoomInfo. All of these are indexed by the group constants above,
        /// so their order has to stay aligned.
        /// </summary>
        internal const int NGrupos = 5;
        /// <summary>Prefijo de los códigos de cada grupo.</summary>
        internal static readonly string[] Prefijos = { "PS", "CZ", "ZO", "TR", "CR" };
        /// <summary>
        /// Header text for each group's band in the table, indexed by group.
        /// </summary>
        private static readonly string[] TitulosGrupo =
            { "SUELOS", "CENEFAS", "ZÓCALOS", "TRASDOSADOS", "TECHOS" };
        /// <summary>
        /// Singular and Plural feed the catalogue summary (Plural when a group has more than one
        /// entry) and the report of rooms missing a group.
        /// </summary>
        private static readonly string[] Singular = { "suelo", "cenefa", "zócalo", "trasdosado", "techo" };
        private static readonly string[] Plural = { "suelos", "cenefas", "zócalos", "trasdosados", "techos" };

        /// <summary>
        /// ApplyGraphics hides these categories in each plan when the view allows it, leaving
        /// walls, floors and the labels readable.
        /// </summary>
        private static readonly BuiltInCategory[] Ocultas =
        {
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_Windows, BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_CurtainWallPanels, BuiltInCategory.OST_CurtainWallMullions,
            BuiltInCategory.OST_GenericModel
        };
        /// <summary>
        /// Categories that ApplyGraphics draws as halftone instead of hiding.
        /// </summary>
        private static readonly BuiltInCategory[] Grises =
        {
            BuiltInCategory.OST_RvtLinks, BuiltInCategory.OST_ElectricalCircuit,
            BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_MechanicalEquipmentSet,
            BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_FabricationHangers,
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_LightingFixtures
        };

        /// <summary>Anchos de las columnas del cuadro de acabados (mm).</summary>
        private static readonly double[] Anchos = { 25.0, 44.75, 13.0 };

        /// <summary>
        /// Line widths passed to WrapText; BuildScheduleRows also caps descriptions at 8 lines and
        /// locations at 6.
        /// </summary>
        private const int CarDesc = 46, CarDonde = 60;   // caracteres por línea de descripción y de ubicación

        private const double Paso = 3.6;        // mm entre líneas
        private const double Relleno = 3.0;     // mm de aire arriba y abajo del texto
        private const double AltoEnc = 8.0;     // mm: cabecera de columnas
        private const double AltoGrupo = 6.5;   // mm: franja de grupo
        private const double Hueco = 8.0;       // mm entre columnas del cuadro
        private const double AltoTitulo = 10.0; // mm: título del cuadro
        /// <summary>
        /// Maximum column height (mm) when the table shares the first plan sheet. SplitColumns
        /// starts every column at title plus header, which is 18 mm.
        /// </summary>
        private const double AltoCuadroColumna = 385.0;
        /// <summary>
        /// Taller column limit, used when the table goes on its own sheet or when no sheets are
        /// made.
        /// </summary>
        private const double AltoCuadroHoja = 515.0;
        private const double W = 841.0;         // mm: ancho de la lámina
        private const double H = 594.0;         // mm: alto de la lámina
        private const double Mg = 10.0;         // margen del cuadro en la lámina (mm)
        private const double Xc = 620.0;        // x (mm de papel) de la separación PLANO | TABLA de la lámina

        /// <summary>Recuadro único (mm de papel) para una planta por lámina.</summary>
        private static readonly (double X0, double Y0, double X1, double Y1)[] Sola = { (20d, 40d, 612d, 574d) };

        /// <summary>
        /// Revit entry point; it passes the UIApplication to the public overload, which holds the
        /// whole workflow.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements) =>
            Ejecutar(commandData.Application, ref message);

        public Result Ejecutar(UIApplication app, ref string message)
        {
            // Stops before the model is touched if the license gate refuses this command type.
            if (!global::App.Icons.LicenseGate.IsCommandAllowed(app, GetType(), true))
                return Result.Cancelled;
            // ModoPrueba.Documento supplies the document. Family documents are rejected because
            // they have no rooms or levels to plan.
            Document doc = ModoPrueba.Documento(app);
            if (doc == null || doc.IsFamilyDocument)
            {
                message = "Hay que tener un modelo abierto.";
                return Result.Failed;
            }

            // The first floor-plan view family type found is used for every new plan; without one
            // no ViewPlan can be created.
            ViewFamilyType planta =
                new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan);
            if (planta == null) { Aviso.Mostrar(Titulo, "No hay ninguna planta en el documento."); return Result.Cancelled; }

            // First pass, without finishes written in rooms. It only checks that there is
            // something to code and supplies the summary shown in the dialog.
            PlanModel cat = CollectRoomModel(doc, false);
            if (cat.Ambientes.Count == 0) { Aviso.Mostrar(Titulo, "No hay ninguna habitación con código en este documento."); return Result.Cancelled; }
            // Counts rooms whose own finish parameters hold any non-empty value. Those values only
            // take effect if the user later asks to include them.
            int conAcabado = cat.Ambientes.Count(a => AcabadosDeHabitacion(a.Room).Any(s => s.Length > 0));
            // Nothing modelled and nothing written in rooms means no code could be produced, so
            // the command stops here.
            if (cat.Acabados.Count == 0 && conAcabado == 0)
            { Aviso.Mostrar(Titulo, "No se puede codificar: ningún muro, forjado o cubierta tiene tipo CON FUNCIÓN PROPIA (esta planta recoge los acabados de esas caras)."); return Result.Cancelled; }

            // Distinct levels that have kept rooms, de-duplicated by id and ordered by elevation;
            // the command makes one plan for each.
            List<Level> niveles = cat.Ambientes.Select(a => a.Nivel).GroupBy(lv => lv.Id.Value).Select(g => g.First()).OrderBy(lv => lv.ProjectElevation).ToList();
            Formulario selecc = new Formulario(Titulo,
                string.Format(Messages.bjI(), niveles.Count, string.Join(Messages.gX(), niveles.Select(lv => lv.Name)))
                + Messages.bji() + ResumenCatalogo(cat) + Messages.ge());
            selecc.BotonAceptar = "ABRIR Y CODIFICAR";
            selecc.Opcion(Messages.aTc(), Messages.BJG(),
                new[] { Messages.ByZ(), Messages.Byz(), Messages.BZA(), Messages.BZa() }, 0, true);
            selecc.SiNo(Messages.bjj(), Messages.bjK(), false);
            selecc.SiNo(Messages.BZF(), Messages.bjk(), true);
            selecc.Nota((cat.Acabados.Count == 0 ? Messages.bjl() : Messages.bjL()) + Messages.bjM()
                + (cat.Acabados.Count == 0 ? string.Format(Messages.bjm(), conAcabado) : Messages.bu()));
            if (!selecc.Mostrar(app))
                return Result.Cancelled;

            // The option index is clamped to 0..3 and mapped to a scale: 0 means automatic, and
            // index 2, for example, requests 1:75.
            int escalaPedida = new[] { 0, 50, 75, 100 }[global::Annotations.ValueHelpers.Clamp(selecc.LeerOpcion(Messages.aTc()), 0, 3)];
            bool conHabitaciones = selecc.LeerSiNo(Messages.bjj());
            bool conLaminas = selecc.LeerSiNo(Messages.BZF());
            // A second collection that includes room-written finishes runs only when that option
            // is ticked; otherwise the first model is reused unchanged.
            PlanModel modelo = conHabitaciones ? CollectRoomModel(doc, true) : cat;
            // Room-written finishes may still leave nothing in the catalogue; in that case no plan
            // is worth creating.
            if (modelo.Acabados.Count == 0) { Aviso.Mostrar(Titulo, Messages.bjN()); return Result.Cancelled; }

            List<PlantasArquitecturaCommand.LevelPlan> planos = new List<PlantasArquitecturaCommand.LevelPlan>();
            List<string> avisos = new List<string>();
            List<string> sinSitio = new List<string>();
            List<ViewSheet> laminas = new List<ViewSheet>();
            // Default that is replaced by the chosen scale inside the transaction; it is still
            // used in the summary.
            int escala = 50;
            int etiquetas = 0;

            // All views, notes, the table and the sheets are created in this one transaction, so a
            // rollback or failed commit leaves the model as it was.
            using (Transaction tr = new Transaction(doc, Messages.bjn()))
            {
                // The failure preprocessor is attached before Start so that warnings raised during
                // the many element changes are handled by SinAvisos instead of prompting the user.
                FailureHandlingOptions opciones = tr.GetFailureHandlingOptions();
                opciones.SetFailuresPreprocessor(new SinAvisos());
                tr.SetFailureHandlingOptions(opciones);
                tr.Start();

                // Previous plans and the table view are deleted first, so a rerun replaces them
                // rather than adding more.
                DeleteOldViews(doc);
                ElementId solido = ElevacionesCommand.FindSolidFillPatternId(doc);
                // The ids to hide are computed once and shared by every plan view.
                List<ElementId> ocultos = CollectHiddenIds(doc, modelo);
                // Wall lists from the architectural plan builder, keyed by level id value, so each
                // new plan can reuse the walls assigned to its level.
                Dictionary<long, PlantasArquitecturaCommand.LevelPlan> planosArq = new Dictionary<long, PlantasArquitecturaCommand.LevelPlan>();
                foreach (PlantasArquitecturaCommand.LevelPlan p in PlantasArquitecturaCommand.BuildLevelPlans(doc))
                    planosArq[p.Nivel.Id.Value] = p;

                // Each level is created inside its own try, so a failure on one level is recorded
                // in avisos while the other levels still get plans.
                foreach (Level lv in niveles)
                {
                    try
                    {
                        // A level missing from the architectural plans gets an empty wall list
                        // instead of failing.
                        List<Wall> muros = planosArq.TryGetValue(lv.Id.Value, out PlantasArquitecturaCommand.LevelPlan arq) ? arq.Muros : new List<Wall>();
                        ViewPlan vista = ViewPlan.Create(doc, planta.Id, lv.Id);
                        // Removes any view template so that the view range, detail level and
                        // overrides set next apply to the view itself.
                        if (vista.ViewTemplateId != ElementId.InvalidElementId)
                            vista.ViewTemplateId = ElementId.InvalidElementId;
                        vista.Name = ElevacionesCommand.UniqueViewName(doc, Prefijo + lv.Name);
                        // Clears a scope box crop if the parameter exists; a failure here is
                        // ignored, leaving the view uncropped by it.
                        try { vista.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP)?.Set(ElementId.InvalidElementId); }
                        catch (Exception) { }
                        SetViewRange(vista, lv);
                        vista.DetailLevel = ViewDetailLevel.Medium;
                        vista.DisplayStyle = DisplayStyle.HLR;
                        ApplyGraphics(doc, vista, solido, ocultos);
                        planos.Add(new PlantasArquitecturaCommand.LevelPlan
                        {
                            Nivel = lv,
                            Ambientes = modelo.Ambientes.Where(a => a.Nivel.Id == lv.Id).Select(a => a.Room).ToList(),
                            Muros = muros,
                            Vista = vista
                        });
                    }
                    catch (Exception ex)
                    {
                        avisos.Add(lv.Name + Messages.bjO() + ex.Message + Messages.GS());
                    }
                }

                // If every level failed there is nothing to show, so all changes, including the
                // deleted old views, are rolled back.
                if (planos.Count == 0)
                {
                    tr.RollBack();
                    Informe.Mostrar(Titulo, Messages.bjo(), avisos);
                    return Result.Failed;
                }

                // Regenerating before cropping lets CropToContent read up-to-date geometry. The
                // second regenerate makes the new crop boxes visible to the scale choice.
                doc.Regenerate();
                foreach (PlantasArquitecturaCommand.LevelPlan p in planos)
                    PlantasArquitecturaCommand.CropToContent(doc, p);
                doc.Regenerate();

                List<ViewPlan> vistas = planos.Select(p => p.Vista).ToList();
                // ChooseScale returns a scale and the paper rectangles (mm) for the plans of one
                // sheet; an escalaPedida of 0 lets it pick.
                var (escalaAuto, recuadros) = PlantasArquitecturaCommand.ChooseScale(vistas, escalaPedida);
                // Automatic mode trying one plan per sheet. Sola wins if it reaches 1:50, or if
                // the shared layout needs more than 1:100 and Sola is finer. For example, auto 75
                // with Sola 50 switches; auto 150 with Sola 125 switches; auto 100 with Sola 75
                // keeps the shared layout.
                if (escalaPedida <= 0 && escalaAuto > 50)
                {
                    // Con una planta por lámina cabe a mayor escala: se prefiere si llega a 1:50 o mejora una escala grande.
                    int escalaSola = FitScale(vistas, Sola[0]);
                    if (escalaSola == 50 || escalaAuto > 100 && escalaSola < escalaAuto)
                    {
                        escalaAuto = escalaSola;
                        recuadros = Sola;
                    }
                }
                else if (escalaPedida > 0)
                {
                    // With a fixed scale, the layout switches to one plan per sheet when the
                    // current first rectangle (Sola unless the layout has two) cannot hold the
                    // plans at that scale but Sola can.
                    if (FitScale(vistas, recuadros.Length == 2 ? recuadros[0] : Sola[0]) > escalaPedida
                        && FitScale(vistas, Sola[0]) <= escalaPedida)
                        recuadros = Sola;
                }
                escala = escalaAuto;
                // The same scale is set on every plan, then the document is regenerated so that
                // label sizes are measured at the final scale.
                foreach (PlantasArquitecturaCommand.LevelPlan p in planos)
                    p.Vista.Scale = escala;
                doc.Regenerate();

                // The drawer is built on the first plan only to get or create the two text types:
                // size 2 for room names and 1.8 for codes.
                LaminaVolumetria.SheetDrawer dibujo = new LaminaVolumetria.SheetDrawer(doc, planos[0].Vista);
                ElementId textoNombre = dibujo.GetOrCreateTextType(2d, true);
                ElementId textoCodigos = dibujo.GetOrCreateTextType(1.8, false);
                // Labels are placed plan by plan. Rooms whose label found no free spot are
                // collected in sinSitio for the report.
                foreach (PlantasArquitecturaCommand.LevelPlan p in planos)
                    etiquetas += PlaceLabels(doc, p.Vista, modelo.Ambientes.Where(a => a.Nivel.Id == p.Nivel.Id).ToList(),
                        escala, textoNombre, textoCodigos, sinSitio);

                List<ScheduleRow> filas = BuildScheduleRows(modelo);
                // The rows are first split for a table that shares the first sheet. If sheets are
                // off, or that needs more than one column, they are re-split at the taller
                // own-sheet height and the table goes on a sheet of its own.
                List<List<ScheduleRow>> columnas = SplitColumns(filas, AltoCuadroColumna);
                bool hojaAparte = !conLaminas || columnas.Count > 1;
                if (hojaAparte)
                    columnas = SplitColumns(filas, AltoCuadroHoja);
                // With sheets on, more than three columns gets a warning in the report.
                if (conLaminas && columnas.Count > 3)
                    avisos.Add(string.Format(Messages.bjP(), columnas.Count));
                // DrawSchedule returns the table's width and height in paper mm; PlaceSheets uses
                // them to centre the table viewport.
                ViewDrafting cuadro = TablaDibujo.Vista(doc, VistaCuadro);
                (double Ancho, double Alto) tam = DrawSchedule(doc, cuadro, columnas);
                if (conLaminas)
                    laminas = PlaceSheets(doc, planos, escala, recuadros, cuadro, tam, hojaAparte, avisos);

                // A commit that does not end Committed is reported as a failure, together with the
                // warnings gathered so far.
                if (tr.Commit() != TransactionStatus.Committed)
                {
                    Informe.Mostrar(Titulo, Messages.BzT(), avisos);
                    return Result.Failed;
                }
            }

            // The summary lists the plans, the scale, the label count and the catalogue, plus
            // sheet numbers when sheets were made.
            string resumen = string.Format(Messages.bjQ(), planos.Count, escala, string.Join(Messages.gX(), planos.Select(p => p.Vista.Name)))
                + string.Format(Messages.bjq(), etiquetas, ResumenCatalogo(modelo), VistaCuadro)
                + (laminas.Count > 0 ? Messages.BzU() + string.Join(Messages.gX(), laminas.Select(l => l.SheetNumber)) : Messages.bu());

            List<string> lineas = new List<string>();
            // One report line per catalogue entry, ordered by group and then by code, with markers
            // for facade use, a code taken from the type mark, and a finish that is not modelled.
            foreach (FinishCatalogEntry a in modelo.Acabados.OrderBy(a => a.Grupo).ThenBy(a => a.Codigo, StringComparer.OrdinalIgnoreCase))
                lineas.Add(string.Format(Messages.bjR(), a.Codigo, a.Descripcion, a.Ambientes.Count)
                    + (a.Fachadas.Count > 0 ? Messages.bjr() : Messages.bu())
                    + (a.DeMarca ? Messages.bjS() : Messages.bu())
                    + (a.Modelado ? Messages.bu() : Messages.bjs()));

            // Rooms that have no code in any group are listed once, rather than again under each
            // group below.
            List<RoomInfo> vacios = modelo.Ambientes.Where(a => a.Codigos.All(c => c.Count == 0)).ToList();
            if (vacios.Count > 0)
                lineas.Add(string.Format(Messages.bjT(), vacios.Count, ListarAmbientes(vacios)) + Messages.bjt());
            // Only floors, linings and ceilings are checked for missing codes; rooms without
            // borders or skirtings are not reported.
            foreach (int g in new[] { Suelo, Trasdosado, Techo })
            {
                List<RoomInfo> sinGrupo = modelo.Ambientes.Where(a => a.Codigos[g].Count == 0 && !vacios.Contains(a)).ToList();
                if (sinGrupo.Count > 0)
                    lineas.Add(string.Format(Messages.bjU(), Singular[g], sinGrupo.Count, ListarAmbientes(sinGrupo)));
            }
            // At most 15 unplaced labels are named, followed by a continuation marker when there
            // are more.
            if (sinSitio.Count > 0)
                lineas.Add(string.Format(Messages.bju(), sinSitio.Count) + string.Join(Messages.gX(), sinSitio.Take(15))
                    + (sinSitio.Count > 15 ? Messages.Hl() : Messages.bu()) + Messages.ge());
            lineas.AddRange(modelo.Notas);
            lineas.AddRange(avisos);

            // In test mode the summary goes to the test log and no view is activated.
            if (ModoPrueba.Activo)
            {
                ModoPrueba.Registrar(Messages.bjV() + resumen);
            }
            else
            {
                try
                {
                    // Opens the first sheet if any, otherwise the first plan. A failure to switch
                    // views is ignored because the work is already committed.
                    UIDocument uidoc = app.ActiveUIDocument;
                    View abrir = laminas.FirstOrDefault();
                    if (abrir == null)
                        abrir = planos[0].Vista;
                    uidoc.ActiveView = abrir;
                }
                catch (Exception) { }
            }
            Informe.Mostrar(Titulo, resumen, lineas);
            return Result.Succeeded;
        }

        /// <summary>
        /// Recoge las habitaciones de la última fase de cada nivel y los acabados que les
        /// corresponden (suelos, muros, zócalos modelados y techos), y asigna los códigos.
        /// </summary>
        internal static PlanModel CollectRoomModel(Document doc, bool conHabitaciones)
        {
            // Fills a PlanModel in stages: rooms, then walls, direct shapes, floors, ceilings and
            // room-written values as per-group layers, then catalogue entries, then codes.
            PlanModel model = new PlanModel();
            List<Phase> fasesDoc = doc.Phases.Cast<Phase>().ToList();

            // Position of the room's phase in the document's phase order. It returns -1 when the
            // parameter is missing, and FindIndex also gives -1 when the phase is not found.
            int IndiceFase(Room r)
            {
                ElementId id = r.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId();
                if (id == null)
                    return -1;
                return fasesDoc.FindIndex(f => f.Id == id);
            }

            // Keeps rooms with a positive area, a point location and a real level, which leaves
            // out unplaced and unenclosed rooms.
            List<Room> habitaciones = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().OfType<Room>()
                .Where(r => r.Area > 0d && r.Location is LocationPoint && doc.GetElement(r.LevelId) is Level).ToList();
            // Boundaries are taken at wall finish faces, so outlines and sample points match the
            // room's visible interior.
            SpatialElementBoundaryOptions opciones = new SpatialElementBoundaryOptions
            {
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
            };

            // Per level, only rooms of the latest phase present are kept. For example, rooms in
            // phases 0 and 2 on one level keep just those of phase 2, and a note reports the kept
            // count against the total. If every room gives -1, all of them are kept.
            foreach (IGrouping<long, Room> grupo in habitaciones.GroupBy(r => r.LevelId.Value))
            {
                int ultima = grupo.Max(IndiceFase);
                List<Room> enFase = grupo.Where(r => IndiceFase(r) == ultima).ToList();
                Level nivel = (Level)doc.GetElement(enFase[0].LevelId);
                if (enFase.Count < grupo.Count())
                    model.Notas.Add(nivel.Name + Messages.bjv() + (ultima >= 0 ? fasesDoc[ultima].Name : Messages.bjW())
                        + Messages.bbr() + string.Format(Messages.bjw(), enFase.Count, grupo.Count()));
                foreach (Room r in enFase)
                    model.Ambientes.Add(BuildRoomInfo(r, nivel, opciones));
            }
            // Rooms are ordered by level elevation and then by room number, case-insensitively.
            // Later lists, labels and schedule text follow this order.
            model.Ambientes = model.Ambientes.OrderBy(a => a.Nivel.ProjectElevation)
                .ThenBy(a => a.Room.Number, StringComparer.OrdinalIgnoreCase).ToList();
            if (model.Ambientes.Count == 0)
                return model;

            // Lookup by UniqueId serves schema marks, wall groups and direct shapes; lookup by id
            // serves GetRoomAtPoint.
            Dictionary<string, RoomInfo> porUid = new Dictionary<string, RoomInfo>();
            Dictionary<long, RoomInfo> roomsById = new Dictionary<long, RoomInfo>();
            foreach (RoomInfo a in model.Ambientes)
            {
                porUid[a.Room.UniqueId] = a;
                roomsById[a.Room.Id.Value] = a;
            }
            // Phases used by the kept rooms, in document order, searched when locating a room at a
            // point. If none matched, every phase is tried.
            HashSet<int> usadas = new HashSet<int>(model.Ambientes.Select(a => IndiceFase(a.Room)));
            List<Phase> fases = fasesDoc.Where((f, i) => usadas.Contains(i)).ToList();
            if (fases.Count == 0)
                fases = fasesDoc;

            // Only schemas registered in this document that have the expected field are used; if
            // neither exists, Marcado returns false for every element.
            List<(Schema Esquema, Field Campo)> esquemasPisos = new[] { IdEsquemaPisos, IdEsquemaPisosAnterior }
                .Select(Schema.Lookup)
                .Where(s => s != null && s.GetField(Messages.CcS()) != null)
                .Select(s => (s, s.GetField(Messages.CcS()))).ToList();
            // Layers are cached by type id, so the thickness stored is the one passed for the
            // first element of that type. Catalogue entries are cached by group plus key.
            Dictionary<long, FinishLayer> capas = new Dictionary<long, FinishLayer>();
            Dictionary<string, FinishCatalogEntry> catalogo = new Dictionary<string, FinishCatalogEntry>();

            // Tries each phase in turn and returns the first room found that is also in the model.
            // Exceptions from GetRoomAtPoint are treated as no room.
            RoomInfo AmbienteEnPunto(XYZ punto)
            {
                foreach (Phase fase in fases)
                {
                    Room r;
                    try { r = doc.GetRoomAtPoint(punto, fase); }
                    catch (Exception) { r = null; }
                    if (r != null && roomsById.TryGetValue(r.Id.Value, out RoomInfo info))
                        return info;
                }
                return null;
            }

            // true si el elemento lleva la marca de una habitación; «ambiente» es esa habitación si está en el modelo.
            bool Marcado(Element e, out RoomInfo ambiente)
            {
                // Returns true for the first schema whose entity is valid and holds a non-empty
                // room id. The element counts as marked even when that room is not among the kept
                // rooms, in which case ambiente stays null.
                ambiente = null;
                foreach (var (esquema, campo) in esquemasPisos)
                {
                    try
                    {
                        Entity entidad = e.GetEntity(esquema);
                        if (!entidad.IsValid())
                            continue;
                        string uid = entidad.Get<string>(campo);
                        if (string.IsNullOrEmpty(uid))
                            continue;
                        if (porUid.TryGetValue(uid, out RoomInfo info))
                            ambiente = info;
                        return true;
                    }
                    catch (Exception) { }
                }
                return false;
            }

            FinishLayer Capa(Element e, double espesor)
            {
                // A cache hit returns the stored layer without looking at the type again.
                ElementId tipoId = e.GetTypeId();
                if (capas.TryGetValue(tipoId.Value, out FinishLayer capa))
                    return capa;
                ElementType tipo = doc.GetElement(tipoId) as ElementType;
                string desc = GetFinishDescription(doc, tipo);
                // The description comes from GetFinishDescription; its normalised form becomes the
                // key that merges types which describe the same finish.
                return capas[tipoId.Value] = new FinishLayer(NormalizeKey(desc), desc, GetTypeMark(tipo), espesor, true);
            }

            FinishCatalogEntry Entrada(int grupo, IEnumerable<FinishLayer> capasGrupo)
            {
                // Layers are de-duplicated by key and ordered by thickness, thickest first
                // (rounded to 6 decimals so near-equal widths tie), then by key. For example,
                // layers A of 0.05 and B of 0.10 give B then A in either input order, so the same
                // combination always maps to one entry.
                List<FinishLayer> lista = capasGrupo.GroupBy(c => c.Clave).Select(g => g.First())
                    .OrderByDescending(c => Math.Round(c.Espesor, 6)).ThenBy(c => c.Clave, StringComparer.Ordinal).ToList();
                string clave = string.Join(Messages.SY(), lista.Select(c => c.Clave));
                // The group number is part of the catalogue key, so the same finish used as a
                // floor and as a ceiling yields two separate entries.
                string llave = grupo.ToString() + Messages.nK() + clave;
                if (!catalogo.TryGetValue(llave, out FinishCatalogEntry entrada))
                {
                    entrada = new FinishCatalogEntry { Grupo = grupo, Clave = clave };
                    entrada.Descripcion = string.Join(Messages.SY(), lista.Select(c => c.Descripcion));
                    catalogo[llave] = entrada;
                }
                // Type marks accumulate across every use of the entry; one modelled layer is
                // enough to mark the whole entry as modelled.
                foreach (FinishLayer c in lista)
                {
                    if (c.Marca.Length > 0)
                        entrada.Marcas.Add(c.Marca);
                    if (c.Modelada)
                        entrada.Modelado = true;
                }
                return entrada;
            }

            // ── muros
            Dictionary<long, (string Uid, string Tipo)> muroGrupos = new Dictionary<long, (string Uid, string Tipo)>();
            // Group keys are split at the last '|' into a room UniqueId and a tag; keys without
            // '|' are ignored.
            foreach (KeyValuePair<string, List<Wall>> kv in global::Geometry.GeneratedWallRegistry.GroupGeneratedWalls(doc))
            {
                int sep = kv.Key.LastIndexOf('|');
                if (sep < 0)
                    continue;
                foreach (Wall w in kv.Value)
                    muroGrupos[w.Id.Value] = (kv.Key.Substring(0, sep), kv.Key.Substring(sep + 1));
            }

            Dictionary<long, (Level Nivel, List<FinishLayer> Capas)> fachadas = new Dictionary<long, (Level Nivel, List<FinishLayer> Capas)>();
            int sinNivel = 0;
            // Only basic walls whose type name does not match FormworkTools.ContainsKeyword are
            // considered.
            foreach (Wall muro in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                WallType tipo = muro.WallType;
                if (tipo == null || tipo.Kind != WallKind.Basic || global::Geometry.FormworkTools.ContainsKeyword(tipo.Name))
                    continue;
                bool marcado = Marcado(muro, out RoomInfo propio);
                bool enGrupo = muroGrupos.TryGetValue(muro.Id.Value, out var grupo);
                // A wall that is not marked, not grouped and not excluded is skipped: it stays
                // visible in the plans and contributes no finish.
                if (!marcado && !enGrupo && !PlantasArquitecturaCommand.IsExcludedWall(muro))
                    continue;
                // Every wall that gets this far is hidden in the plans, because its finish appears
                // as a code instead.
                model.Ocultar.Add(muro.Id.Value);
                // A marked wall becomes a border layer (Cenefa) of its room and is not tested for
                // adjacent rooms.
                if (marcado)
                {
                    if (propio != null)
                        propio.Capas[Cenefa].Add(Capa(muro, muro.Width));
                    continue;
                }

                FinishLayer capa = Capa(muro, muro.Width);
                // A grouped wall whose tag has the expected start, and whose room is kept, becomes
                // a lining layer of that room only.
                if (enGrupo && grupo.Tipo.StartsWith(Messages.bjX(), StringComparison.Ordinal) && porUid.TryGetValue(grupo.Uid, out RoomInfo delGrupo))
                {
                    delGrupo.Capas[Trasdosado].Add(capa);
                    continue;
                }
                // Otherwise the rooms on either side of the wall's midpoint are probed; walls
                // without a bounding box or a location curve are skipped.
                BoundingBoxXYZ caja = muro.get_BoundingBox(null);
                if (caja == null || !(muro.Location is LocationCurve lc))
                    continue;
                List<RoomInfo> lados = FindRoomsBesideWall(muro, lc.Curve, caja, AmbienteEnPunto);
                if (lados.Count == 0)
                {
                    // Muro sin habitación a ningún lado: fachada del nivel.
                    Level nivel = doc.GetElement(muro.LevelId) as Level;
                    // A facade wall whose level cannot be resolved is only counted, and the count
                    // is reported as a note.
                    if (nivel == null)
                    {
                        sinNivel++;
                        continue;
                    }
                    // Facade layers are collected per level and later form one lining entry per
                    // level; the wall ids are also kept per level.
                    if (!fachadas.TryGetValue(nivel.Id.Value, out var fachada))
                        fachadas[nivel.Id.Value] = fachada = (nivel, new List<FinishLayer>());
                    fachada.Capas.Add(capa);
                    if (!model.MurosFachada.TryGetValue(nivel.Id.Value, out List<ElementId> ids))
                        model.MurosFachada[nivel.Id.Value] = ids = new List<ElementId>();
                    ids.Add(muro.Id);
                }
                else
                {
                    foreach (RoomInfo lado in lados)
                    {
                        // An ungrouped wall that starts no more than 0.1 m above the room base and
                        // is at most 0.35 m tall counts as a border. For example, a 0.30 m wall at
                        // floor level is a border and a 0.40 m one is a lining.
                        bool bajo = !enGrupo && caja.Min.Z <= lado.BaseElevation + 0.1 * M && caja.Max.Z - caja.Min.Z <= 0.35 * M;
                        lado.Capas[bajo ? Cenefa : Trasdosado].Add(capa);
                    }
                }
            }
            // Adds a note with the number of facade walls skipped for lack of a level.
            if (sinNivel > 0)
                model.Notas.Add(string.Format(Messages.bjx(), sinNivel));

            // ── suelos y zócalos modelados como formas directas
            Dictionary<(RoomInfo Ambiente, bool EsSuelo, string Tipo), (double Min, double Max, string Marca)> formas =
                new Dictionary<(RoomInfo Ambiente, bool EsSuelo, string Tipo), (double Min, double Max, string Marca)>();
            // Direct shapes whose ApplicationId matches are read as floors or skirtings. Their
            // ApplicationDataId holds a room UniqueId and a part name separated by the last ':'; a
            // separator at position 0 means an empty id and is skipped.
            foreach (DirectShape ds in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>())
            {
                if (ds.ApplicationId != Messages.bjY())
                    continue;
                string datos = ds.ApplicationDataId ?? Messages.bu();
                int sep = datos.LastIndexOf(':');
                if (sep <= 0 || !porUid.TryGetValue(datos.Substring(0, sep), out RoomInfo ambiente))
                    continue;
                string parte = datos.Substring(sep + 1);
                // Only two part names are accepted; the first one means floor and the other means
                // skirting.
                if (parte != Messages.acw() && parte != Messages.bjy())
                    continue;
                ElementType tipo = doc.GetElement(ds.GetTypeId()) as ElementType;
                // Shapes whose cleaned type name is empty are ignored, because the name is their
                // only description.
                string nombre = CleanTypeName(tipo?.Name);
                if (nombre.Length == 0)
                    continue;
                BoundingBoxXYZ caja = ds.get_BoundingBox(null);
                if (caja == null)
                    continue;
                // Shapes are merged per room, kind and type name: their vertical extent widens to
                // cover all pieces, and the first non-empty type mark is kept.
                var llave = (ambiente, parte == Messages.acw(), nombre);
                formas[llave] = formas.TryGetValue(llave, out var previo)
                    ? (Math.Min(previo.Min, caja.Min.Z), Math.Max(previo.Max, caja.Max.Z), previo.Marca.Length > 0 ? previo.Marca : GetTypeMark(tipo))
                    : (caja.Min.Z, caja.Max.Z, GetTypeMark(tipo));
            }

            // Rooms that got a direct-shape floor are remembered so the floor-element search below
            // skips them.
            HashSet<RoomInfo> conSueloPropio = new HashSet<RoomInfo>();
            foreach (var kv in formas)
            {
                if (kv.Key.EsSuelo)
                {
                    kv.Key.Ambiente.Capas[Suelo].Add(new FinishLayer(NormalizeKey(kv.Key.Tipo), kv.Key.Tipo, kv.Value.Marca, 0d, true));
                    conSueloPropio.Add(kv.Key.Ambiente);
                }
                else
                {
                    // Skirting height in metres from the merged extent; for example, 0 to 0.328 ft
                    // gives 0.1. Because the height is written into the description, different
                    // heights become different entries.
                    double altura = (kv.Value.Max - kv.Value.Min) / M;
                    string desc = kv.Key.Tipo + Messages.bjZ() + altura.ToString(Messages.JO(), CultureInfo.InvariantCulture) + Messages.Rx();
                    kv.Key.Ambiente.Capas[Zocalo].Add(new FinishLayer(NormalizeKey(desc), desc, kv.Value.Marca, 0d, true));
                }
            }

            // ── forjados
            Dictionary<RoomInfo, List<(Floor Suelo, double Cota)>> suelosPropios = new Dictionary<RoomInfo, List<(Floor Suelo, double Cota)>>();
            List<(Floor Suelo, BoundingBoxXYZ Caja)> suelosAcabado = new List<(Floor Suelo, BoundingBoxXYZ Caja)>();
            // Floors whose type name matches the formwork keyword, or that have no bounding box,
            // are ignored. Marked floors are hidden and kept per room with their top elevation;
            // unmarked finish-type floors become candidates for every room and are hidden too.
            foreach (Floor suelo in new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>())
            {
                FloorType tipo = doc.GetElement(suelo.GetTypeId()) as FloorType;
                if (tipo == null || global::Geometry.FormworkTools.ContainsKeyword(tipo.Name))
                    continue;
                BoundingBoxXYZ caja = suelo.get_BoundingBox(null);
                if (caja == null)
                    continue;
                if (Marcado(suelo, out RoomInfo propio))
                {
                    model.Ocultar.Add(suelo.Id.Value);
                    if (propio != null)
                    {
                        if (!suelosPropios.TryGetValue(propio, out List<(Floor Suelo, double Cota)> lista))
                            suelosPropios[propio] = lista = new List<(Floor Suelo, double Cota)>();
                        lista.Add((suelo, caja.Max.Z));
                    }
                }
                else if (IsFinishFloorType(tipo))
                {
                    suelosAcabado.Add((suelo, caja));
                    model.Ocultar.Add(suelo.Id.Value);
                }
            }

            // Face cache keyed by element id, shared by the floor and ceiling tests so each
            // element's geometry is read once.
            Dictionary<long, List<Face>> caras = new Dictionary<long, List<Face>>();
            foreach (RoomInfo amb in model.Ambientes)
            {
                if (conSueloPropio.Contains(amb))
                    continue;
                // Marked floors whose type name is excluded by IsExcludedTypeName are dropped
                // before choosing the top layer.
                List<(Floor Suelo, double Cota)> propios = suelosPropios.TryGetValue(amb, out List<(Floor Suelo, double Cota)> marcados)
                    ? marcados.Where(x => doc.GetElement(x.Suelo.GetTypeId()) is FloorType ft && !IsExcludedTypeName(ft.Name)).ToList()
                    : new List<(Floor Suelo, double Cota)>();
                // Among the room's own floors, only those whose top is within 2 mm (0.002 * M) of
                // the highest count. For example, tops at 0 and 0.05 m keep only the upper one.
                // The shared candidates are then not tested.
                if (propios.Count > 0)
                {
                    // Solo la capa superior de los suelos propios.
                    double tope = propios.Max(x => x.Cota);
                    foreach (var x in propios)
                        if (x.Cota >= tope - 0.002 * M)
                            amb.Capas[Suelo].Add(Capa(x.Suelo, 0d));
                    continue;
                }
                // A candidate finish floor belongs to the room when its box overlaps the room
                // rectangle, its top lies within ±0.3 m of the room base, and a vertical ray
                // through a sample point, from base −0.5 m to base +0.5 m, meets one of its top
                // faces.
                foreach (var (suelo, caja) in suelosAcabado)
                {
                    if (Overlaps(amb, caja)
                        && caja.Max.Z >= amb.BaseElevation - 0.3 * M && caja.Max.Z <= amb.BaseElevation + 0.3 * M
                        && HitsHorizontalFaces(suelo, true, amb.Muestras, amb.BaseElevation - 0.5 * M, amb.BaseElevation + 0.5 * M, caras))
                        amb.Capas[Suelo].Add(Capa(suelo, 0d));
                }
            }

            // ── falsos techos
            List<(Ceiling Elemento, BoundingBoxXYZ Caja)> techos = new FilteredElementCollector(doc).OfClass(typeof(Ceiling)).Cast<Ceiling>()
                .Select(c => (Elemento: c, Caja: c.get_BoundingBox(null))).Where(x => x.Caja != null).ToList();
            // A ceiling belongs to the room when its box overlaps the room rectangle, its
            // underside is more than 1 m above the base and below the room top +0.5 m, and a ray
            // from base +0.5 m up to 0.1 m above the ceiling meets one of its bottom faces.
            foreach (RoomInfo amb in model.Ambientes)
            {
                foreach (var (techo, caja) in techos)
                {
                    if (Overlaps(amb, caja)
                        && caja.Min.Z > amb.BaseElevation + 1.0 * M && caja.Min.Z < amb.ZTope + 0.5 * M
                        && HitsHorizontalFaces(techo, false, amb.Muestras, amb.BaseElevation + 0.5 * M, caja.Max.Z + 0.1 * M, caras))
                        amb.Capas[Techo].Add(Capa(techo, 0d));
                }
            }

            // ── acabados escritos en la habitación, para los grupos que no tienen elementos
            if (conHabitaciones)
            {
                // Room-written values fill only groups that have no element layer. Slots 0 to 3 of
                // AcabadosDeHabitacion map to floor, border, lining and ceiling; skirtings get no
                // written value.
                foreach (RoomInfo amb in model.Ambientes)
                {
                    string[] valores = AcabadosDeHabitacion(amb.Room);
                    int[] grupos = { Suelo, Cenefa, Trasdosado, Techo };
                    for (int i = 0; i < grupos.Length; i++)
                    {
                        if (amb.Capas[grupos[i]].Count == 0 && valores[i].Length > 0)
                            amb.Capas[grupos[i]].Add(new FinishLayer(NormalizeKey(valores[i]), valores[i], Messages.bu(), 0d, false));
                    }
                }
            }

            // ── catálogo: una entrada por tipo de acabado (los trasdosados, por combinación de capas)
            foreach (RoomInfo amb in model.Ambientes)
            {
                // Each distinct key in a non-lining group becomes its own entry, while all lining
                // layers of a room form one combined entry. For example, two floor types give two
                // floor codes, but three wall layers give one lining code.
                for (int g = 0; g < NGrupos; g++)
                {
                    if (amb.Capas[g].Count == 0)
                        continue;
                    List<FinishCatalogEntry> entradas;
                    if (g != Trasdosado)
                        entradas = amb.Capas[g].GroupBy(c => c.Clave).Select(gr => Entrada(g, new[] { gr.First() })).ToList();
                    else
                        entradas = new List<FinishCatalogEntry> { Entrada(Trasdosado, amb.Capas[Trasdosado]) };
                    foreach (FinishCatalogEntry e in entradas)
                    {
                        if (!amb.Codigos[g].Contains(e))
                            amb.Codigos[g].Add(e);
                        if (!e.Ambientes.Contains(amb))
                            e.Ambientes.Add(amb);
                    }
                }
            }
            // Each level's facade layers are combined like a room's linings, so a facade with the
            // same combination as a room shares that room's entry; the level is added to Fachadas
            // once.
            foreach (var (nivel, capasFachada) in fachadas.Values)
            {
                FinishCatalogEntry e = Entrada(Trasdosado, capasFachada);
                if (!e.Fachadas.Any(l => l.Id == nivel.Id))
                    e.Fachadas.Add(nivel);
            }
            model.Acabados = catalogo.Values.ToList();

            // ── códigos: la marca de tipo si es única y válida; si no, el siguiente libre del grupo
            for (int g = 0; g < NGrupos; g++)
            {
                // Entries are ordered by use count, most used first, then by description, so the
                // most used entries claim marks and receive the lowest generated numbers.
                List<FinishCatalogEntry> delGrupo = model.Acabados.Where(a => a.Grupo == g)
                    .OrderByDescending(a => a.Usos).ThenBy(a => a.Descripcion, StringComparer.CurrentCultureIgnoreCase).ToList();
                HashSet<string> usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Type marks are accepted only if they match this pattern built around the group
                // prefix, compared case-insensitively.
                Regex patron = new Regex(Messages.s() + Prefijos[g] + Messages.bjz(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                foreach (FinishCatalogEntry a in delGrupo)
                {
                    // A mark becomes the code only when exactly one distinct matching mark exists
                    // for the entry; a mark already taken by a more-used entry produces a note,
                    // and the entry gets a generated code instead.
                    List<string> marcas = a.Marcas.Where(m => patron.IsMatch(m)).Select(m => m.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (marcas.Count != 1)
                        continue;
                    if (usados.Add(marcas[0]))
                    {
                        a.Codigo = marcas[0];
                        a.DeMarca = true;
                    }
                    else
                    {
                        model.Notas.Add(Messages.bKA() + marcas[0] + Messages.bKa() + a.Descripcion + Messages.bKB());
                    }
                }
                // The counter restarts at 1 for each group and skips values already held, so
                // generated codes never collide with codes taken from marks.
                int n = 1;
                foreach (FinishCatalogEntry a in delGrupo.Where(x => x.Codigo.Length == 0))
                {
                    string codigo;
                    do
                    {
                        codigo = Prefijos[g] + Messages.WW() + (n++).ToString(Messages.abl(), CultureInfo.InvariantCulture);
                    }
                    while (usados.Contains(codigo));
                    usados.Add(codigo);
                    a.Codigo = codigo;
                }
            }
            // Each room's codes are sorted so label text follows code order.
            foreach (RoomInfo amb in model.Ambientes)
                for (int g = 0; g < NGrupos; g++)
                    amb.Codigos[g].Sort((x, y) => string.Compare(x.Codigo, y.Codigo, StringComparison.OrdinalIgnoreCase));
            return model;
        }

        /// <summary>
        /// Base elevation is the level elevation plus the room's lower offset. The top is the box
        /// top but at least 1 m above the base; with no box it is the base plus the unbounded
        /// height, at least 2.4 m.
        /// </summary>
        private static RoomInfo BuildRoomInfo(Room room, Level nivel, SpatialElementBoundaryOptions opciones)
        {
            RoomInfo info = new RoomInfo { Room = room, Nivel = nivel };
            info.BaseElevation = nivel.ProjectElevation + (room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET)?.AsDouble() ?? 0d);
            BoundingBoxXYZ caja = room.get_BoundingBox(null);
            info.ZTope = caja != null
                ? Math.Max(caja.Max.Z, info.BaseElevation + 1.0 * M)
                : info.BaseElevation + Math.Max(room.UnboundedHeight, 2.4 * M);
            string nombre = (room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? Messages.bu()).Trim();
            // A room with a blank name is labelled with a fixed prefix followed by its number.
            info.Nombre = nombre.Length > 0 ? nombre : Messages.bKb() + room.Number;

            IList<IList<BoundarySegment>> bordes = null;
            try { bordes = room.GetBoundarySegments(opciones); }
            catch (Exception) { }
            List<List<XYZ>> contornos = new List<List<XYZ>>();
            if (bordes != null)
            {
                // Each boundary loop is tessellated. The last point of every segment is dropped
                // because the next segment starts there; loops with fewer than 3 points are
                // discarded.
                foreach (IList<BoundarySegment> bucle in bordes)
                {
                    List<XYZ> puntos = new List<XYZ>();
                    foreach (BoundarySegment segmento in bucle)
                    {
                        IList<XYZ> teselas = segmento.GetCurve().Tessellate();
                        for (int i = 0; i < teselas.Count - 1; i++)
                            puntos.Add(teselas[i]);
                    }
                    if (puntos.Count >= 3)
                        contornos.Add(puntos);
                }
            }
            // Sorting by absolute area puts the outer loop first; Contains treats every later loop
            // as a hole.
            info.Contorno = contornos.OrderByDescending(c => Math.Abs(SignedArea(c))).ToList();

            XYZ punto = ((LocationPoint)room.Location).Point;
            // Extents come from the outer loop, else from the bounding box, else a 1 ft margin
            // around the location point.
            if (info.Contorno.Count > 0)
            {
                List<XYZ> exterior = info.Contorno[0];
                info.MinX = exterior.Min(p => p.X);
                info.MaxX = exterior.Max(p => p.X);
                info.MinY = exterior.Min(p => p.Y);
                info.MaxY = exterior.Max(p => p.Y);
            }
            else if (caja != null)
            {
                info.MinX = caja.Min.X;
                info.MaxX = caja.Max.X;
                info.MinY = caja.Min.Y;
                info.MaxY = caja.Max.Y;
            }
            else
            {
                info.MinX = punto.X - 1d;
                info.MaxX = punto.X + 1d;
                info.MinY = punto.Y - 1d;
                info.MaxY = punto.Y + 1d;
            }

            // Samples used by the vertical ray tests: the location point if it lies inside, plus
            // the centres of a 5×5 grid that fall inside. For example, x extents 0 to 10 give x =
            // 1, 3, 5, 7, 9. If none qualify, the location point is used.
            bool dentro = Contains(info, punto.X, punto.Y);
            if (dentro)
                info.Muestras.Add(new XYZ(punto.X, punto.Y, info.BaseElevation));
            if (info.Contorno.Count > 0)
            {
                for (int i = 0; i < 5; i++)
                {
                    for (int j = 0; j < 5; j++)
                    {
                        double x = info.MinX + (info.MaxX - info.MinX) * (i + 0.5) / 5d;
                        double y = info.MinY + (info.MaxY - info.MinY) * (j + 0.5) / 5d;
                        if (Contains(info, x, y))
                            info.Muestras.Add(new XYZ(x, y, info.BaseElevation));
                    }
                }
            }
            if (info.Muestras.Count == 0)
                info.Muestras.Add(new XYZ(punto.X, punto.Y, info.BaseElevation));

            double cx = (info.MinX + info.MaxX) / 2d;
            double cy = (info.MinY + info.MaxY) / 2d;
            // The anchor is the location point when it lies inside, otherwise the sample nearest
            // the centre of the extents. Its Z is set to the level elevation because labels are
            // drawn in the plan.
            XYZ ancla = dentro ? punto : info.Muestras.OrderBy(p => (p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy)).First();
            info.Ancla = new XYZ(ancla.X, ancla.Y, nivel.ProjectElevation);
            return info;
        }

        /// <summary>
        /// Looks for the rooms on each side of a wall's midpoint, probing one point per side.
        /// </summary>
        private static List<RoomInfo> FindRoomsBesideWall(Wall muro, Curve curva, BoundingBoxXYZ caja, Func<XYZ, RoomInfo> ambienteEnPunto)
        {
            List<RoomInfo> lados = new List<RoomInfo>();
            XYZ medio, tangente;
            try
            {
                // Uses the curve midpoint (normalised parameter 0.5) and its tangent flattened to
                // the horizontal; a failed evaluation or a vertical tangent gives no rooms.
                Transform derivadas = curva.ComputeDerivatives(0.5, true);
                medio = derivadas.Origin;
                tangente = new XYZ(derivadas.BasisX.X, derivadas.BasisX.Y, 0d);
            }
            catch (Exception)
            {
                return lados;
            }
            if (tangente.GetLength() < 1e-09)
                return lados;
            tangente = tangente.Normalize();
            XYZ normal = new XYZ(-tangente.Y, tangente.X, 0d);
            double alto = caja.Max.Z - caja.Min.Z;
            // Probe height is half the wall height, clamped between 0.01 m and 1 m above its base.
            // For example, a 3 m wall is probed 1 m up and a 0.2 m wall 0.1 m up.
            double z = caja.Min.Z + Math.Min(Math.Max(alto / 2d, 0.01 * M), 1.0 * M);
            // Probes sit half the wall width plus 5 cm from the centre line on each side; the same
            // room found on both sides is listed once.
            double separacion = muro.Width / 2d + 0.05 * M;
            foreach (double lado in new[] { 1d, -1d })
            {
                RoomInfo amb = ambienteEnPunto(new XYZ(medio.X + normal.X * separacion * lado, medio.Y + normal.Y * separacion * lado, z));
                if (amb != null && !lados.Contains(amb))
                    lados.Add(amb);
            }
            return lados;
        }

        /// <summary>
        /// Returns true as soon as a vertical segment through any sample point, between the two
        /// heights, meets one of the host's selected faces. Spans under 0.01 ft return false.
        /// </summary>
        private static bool HitsHorizontalFaces(HostObject host, bool superiores, List<XYZ> muestras, double zDesde, double zHasta, Dictionary<long, List<Face>> caras)
        {
            if (zHasta - zDesde < 0.01)
                return false;
            if (!caras.TryGetValue(host.Id.Value, out List<Face> lista))
                caras[host.Id.Value] = lista = GetHorizontalFaces(host, superiores);
            foreach (XYZ p in muestras)
            {
                Line rayo;
                // A sample whose ray cannot be built is skipped; errors from a single face
                // intersection are ignored.
                try { rayo = Line.CreateBound(new XYZ(p.X, p.Y, zDesde), new XYZ(p.X, p.Y, zHasta)); }
                catch (Exception) { continue; }
                foreach (Face cara in lista)
                {
                    try
                    {
                        if (cara.Intersect(rayo) == SetComparisonResult.Overlap)
                            return true;
                    }
                    catch (Exception) { }
                }
            }
            return false;
        }

        /// <summary>
        /// Prefers the host's own top or bottom face references. If none are obtained, it scans the
        /// solids for faces whose normal at the UV-box centre has Z above 0.3 (up) or below −0.3
        /// (down).
        /// </summary>
        private static List<Face> GetHorizontalFaces(HostObject host, bool superiores)
        {
            List<Face> caras = new List<Face>();
            try
            {
                foreach (Reference r in superiores ? HostObjectUtils.GetTopFaces(host) : HostObjectUtils.GetBottomFaces(host))
                {
                    if (host.GetGeometryObjectFromReference(r) is Face cara)
                        caras.Add(cara);
                }
            }
            catch (Exception) { }
            if (caras.Count > 0)
                return caras;

            try
            {
                foreach (Solid solido in global::Geometry.GeometryHelpers.GetSolids(host.get_Geometry(new Options())))
                {
                    foreach (Face cara in solido.Faces)
                    {
                        BoundingBoxUV uv = cara.GetBoundingBox();
                        double nz = cara.ComputeNormal(new UV((uv.Min.U + uv.Max.U) / 2d, (uv.Min.V + uv.Max.V) / 2d)).Z;
                        if (superiores ? nz > 0.3 : nz < -0.3)
                            caras.Add(cara);
                    }
                }
            }
            catch (Exception) { }
            return caras;
        }

        /// <summary>
        /// Accent-insensitive check for either of two texts in the type name; such floor types are
        /// never treated as finishes.
        /// </summary>
        private static bool IsExcludedTypeName(string nombre) =>
            Formulario.ContainsIgnoringAccents(nombre, Messages.acS()) || Formulario.ContainsIgnoringAccents(nombre, Messages.acs());

        /// <summary>
        /// A floor type is a finish when it is a simple floor type, or when its compound thickness
        /// is above 0 and at most 0.06 m. For example, a 0.05 m tile passes and a 0.25 m slab does
        /// not.
        /// </summary>
        private static bool IsFinishFloorType(FloorType tipo)
        {
            if (IsExcludedTypeName(tipo.Name))
                return false;
            double espesor = tipo.GetCompoundStructure()?.GetWidth() ?? 0d;
            return global::Geometry.GeometryHelpers.IsSimpleFloorType(tipo) || espesor > 0d && espesor <= 0.06 * M;
        }

        /// <summary>
        /// Rectangle overlap in plan, counting touching edges as overlap, between the room extents
        /// and an element box.
        /// </summary>
        private static bool Overlaps(RoomInfo amb, BoundingBoxXYZ caja) =>
            amb.MinX <= caja.Max.X && caja.Min.X <= amb.MaxX && amb.MinY <= caja.Max.Y && caja.Min.Y <= amb.MaxY;

        /// <summary>
        /// The description comes from the type's description parameter; failing that, from the
        /// material description of a single-layer structure; failing that, from the type name with
        /// its prefix stripped.
        /// </summary>
        private static string GetFinishDescription(Document doc, ElementType tipo)
        {
            string desc = tipo?.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION)?.AsString();
            if (!string.IsNullOrWhiteSpace(desc))
                return desc.Trim();
            if (tipo is HostObjAttributes host)
            {
                CompoundStructure estructura = host.GetCompoundStructure();
                if (estructura != null && estructura.LayerCount == 1
                    && doc.GetElement(estructura.GetLayers()[0].MaterialId) is Material material)
                {
                    string descMaterial = material.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION)?.AsString();
                    if (!string.IsNullOrWhiteSpace(descMaterial))
                        return descMaterial.Trim();
                }
            }
            return StripTypePrefix(tipo?.Name ?? Messages.bKC());
        }

        /// <summary>
        /// Reads the type's Type Mark parameter (WINDOW_TYPE_ID), trimmed, or an empty string when
        /// it is missing.
        /// </summary>
        private static string GetTypeMark(Element tipo) =>
            tipo?.get_Parameter(BuiltInParameter.WINDOW_TYPE_ID)?.AsString()?.Trim() ?? Messages.bu();

        /// <summary>
        /// Removes a fixed leading part only when the name starts with the expected prefix,
        /// ignoring case; other names are just trimmed.
        /// </summary>
        private static string StripTypePrefix(string nombre)
        {
            nombre = nombre.Trim();
            if (!nombre.StartsWith(Messages.BmU(), StringComparison.OrdinalIgnoreCase))
                return nombre;
            return nombre.Substring(10).Trim();
        }

        /// <summary>
        /// Applies the pattern replacement and then the prefix strip; null gives an empty string.
        /// </summary>
        private static string CleanTypeName(string tipo)
        {
            if (tipo != null)
                return StripTypePrefix(Regex.Replace(tipo, Messages.bKc(), Messages.bu()));
            return Messages.bu();
        }

        /// <summary>
        /// Keys are trimmed, pattern-replaced and upper-cased with the invariant culture, so
        /// descriptions that differ only in case give the same key.
        /// </summary>
        private static string NormalizeKey(string texto) =>
            Regex.Replace(texto.Trim(), Messages.aSL(), Messages.bv()).ToUpperInvariant();

        /// <summary>
        /// Counts entries per group using the singular or plural word; with no entries it returns a
        /// fixed fallback text.
        /// </summary>
        private static string ResumenCatalogo(PlanModel modelo)
        {
            List<string> partes = new List<string>();
            for (int g = 0; g < NGrupos; g++)
            {
                int n = modelo.Acabados.Count(a => a.Grupo == g);
                if (n > 0)
                    partes.Add(n.ToString() + Messages.bv() + (n == 1 ? Singular[g] : Plural[g]));
            }
            if (partes.Count != 0)
                return string.Join(Messages.gX(), partes);
            return Messages.bKD();
        }

        /// <summary>
        /// Names at most 10 rooms with their levels, followed by a continuation marker when there
        /// are more.
        /// </summary>
        private static string ListarAmbientes(List<RoomInfo> ambientes) =>
            string.Join(Messages.gX(), ambientes.Take(10).Select(a => a.Nombre + Messages.IJ() + a.Nivel.Name + Messages.Sc()))
            + (ambientes.Count > 10 ? Messages.Hl() : Messages.bu());

        /// <summary>Borra los planos y el cuadro de una ejecución anterior.</summary>
        private static void DeleteOldViews(Document doc)
        {
            // Matches plans by the name prefix (ordinal) and the table view by exact name,
            // skipping templates, then hands every id to ViewPruner.PruneCopies.
            List<ElementId> ids = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate && v.Name.StartsWith(Prefijo, StringComparison.Ordinal)).Select(v => v.Id)
                .Concat(new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                    .Where(v => !v.IsTemplate && v.Name == VistaCuadro).Select(v => v.Id))
                .ToList();
            global::Geometry.ViewPruner.PruneCopies(doc, ids, null);
        }

        /// <summary>
        /// All four view range planes are set relative to the plan's own level: top 2.3 m, cut 1.2
        /// m, bottom and depth −0.3 m. If Revit rejects the range, the view keeps its default.
        /// </summary>
        private static void SetViewRange(ViewPlan vista, Level nivel)
        {
            PlanViewRange rango = vista.GetViewRange();
            foreach (var (plano, metros) in new[]
            {
                (PlanViewPlane.TopClipPlane, 2.3), (PlanViewPlane.CutPlane, 1.2),
                (PlanViewPlane.BottomClipPlane, -0.3), (PlanViewPlane.ViewDepthPlane, -0.3)
            })
            {
                rango.SetLevelId(plano, nivel.Id);
                rango.SetOffset(plano, metros * M);
            }
            try { vista.SetViewRange(rango); }
            catch (Exception) { }
        }

        /// <summary>
        /// Hides walls that were given a finish or are excluded, and floors that were given a
        /// finish or whose type has a default room name, matches the formwork keyword or is a
        /// simple floor type.
        /// </summary>
        private static List<ElementId> CollectHiddenIds(Document doc, PlanModel modelo)
        {
            List<ElementId> ids = new List<ElementId>();
            foreach (Wall muro in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
            {
                if (modelo.Ocultar.Contains(muro.Id.Value) || PlantasArquitecturaCommand.IsExcludedWall(muro))
                    ids.Add(muro.Id);
            }
            foreach (Floor suelo in new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>())
            {
                FloorType tipo = doc.GetElement(suelo.GetTypeId()) as FloorType;
                string nombre = tipo?.Name ?? Messages.bu();
                if (modelo.Ocultar.Contains(suelo.Id.Value) || PlantasArquitecturaCommand.HasExclusionPrefix(nombre)
                    || global::Geometry.FormworkTools.ContainsKeyword(nombre) || global::Geometry.GeometryHelpers.IsSimpleFloorType(tipo))
                    ids.Add(suelo.Id);
            }
            return ids;
        }

        private static void ApplyGraphics(Document doc, ViewPlan vista, ElementId solido, List<ElementId> ocultos)
        {
            // Sets a solid cut fill only when a solid pattern id was found; a null projection
            // colour leaves projection lines unchanged. A category that cannot be overridden is
            // skipped.
            void Sobrescribir(BuiltInCategory categoria, Color relleno, Color lineaCorte, Color proyeccion)
            {
                OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                if (solido != ElementId.InvalidElementId)
                {
                    ogs.SetCutForegroundPatternId(solido);
                    ogs.SetCutForegroundPatternColor(relleno);
                    ogs.SetCutForegroundPatternVisible(true);
                }
                ogs.SetCutLineColor(lineaCorte);
                if (proyeccion != null)
                    ogs.SetProjectionLineColor(proyeccion);
                try
                {
                    Category c = doc.Settings.Categories[categoria];
                    if (c != null)
                        vista.SetCategoryOverrides(c.Id, ogs);
                }
                catch (Exception) { }
            }

            foreach (BuiltInCategory categoria in Ocultas)
            {
                try
                {
                    Category c = doc.Settings.Categories[categoria];
                    if (c != null && vista.CanCategoryBeHidden(c.Id))
                        vista.SetCategoryHidden(c.Id, true);
                }
                catch (Exception) { }
            }

            // Only elements that still exist and can be hidden in this view are passed, so one bad
            // id does not stop the whole HideElements call.
            List<ElementId> ocultables = ocultos.Where(id =>
            {
                Element e = doc.GetElement(id);
                return e != null && e.CanBeHidden(vista);
            }).ToList();
            if (ocultables.Count > 0)
            {
                try { vista.HideElements(ocultables); }
                catch (Exception) { }
            }

            // Walls get a light grey cut fill and darker cut lines; columns get a darker fill,
            // keeping their projection lines.
            Sobrescribir(BuiltInCategory.OST_Walls, new Color(205, 205, 205), new Color(115, 115, 115), new Color(140, 140, 140));
            Sobrescribir(BuiltInCategory.OST_StructuralColumns, new Color(150, 150, 150), new Color(95, 95, 95), null);
            Sobrescribir(BuiltInCategory.OST_Columns, new Color(150, 150, 150), new Color(95, 95, 95), null);

            // One halftone override is shared by every category in Grises.
            OverrideGraphicSettings gris = new OverrideGraphicSettings().SetHalftone(true);
            foreach (BuiltInCategory categoria in Grises)
            {
                try
                {
                    Category c = doc.Settings.Categories[categoria];
                    if (c != null)
                        vista.SetCategoryOverrides(c.Id, gris);
                }
                catch (Exception) { }
            }
        }

        /// <summary>Códigos de la habitación, una parte por grupo con acabados.</summary>
        private static List<string> CodeParts(RoomInfo amb) =>
            Enumerable.Range(0, NGrupos).Where(g => amb.Codigos[g].Count > 0)
                .Select(g => string.Join(Messages.Ur(), amb.Codigos[g].Select(c => c.Codigo))).ToList();

        /// <summary>
        /// No parts gives a placeholder. Two lines are used only when asked and when there are at
        /// least two parts, the first line taking the larger half; for example, 5 parts split 3 and
        /// 2.
        /// </summary>
        private static string JoinCodes(List<string> partes, bool dosLineas)
        {
            if (partes.Count == 0)
                return Messages.zp();
            if (!dosLineas || partes.Count < 2)
                return string.Join(Messages.Hj(), partes);
            int mitad = (partes.Count + 1) / 2;
            return string.Join(Messages.Hj(), partes.Take(mitad)) + Messages.bV() + string.Join(Messages.Hj(), partes.Skip(mitad));
        }

        /// <summary>Etiqueta las habitaciones del plano (nombre + códigos) sin solaparse; devuelve cuántas se crearon.</summary>
        private static int PlaceLabels(Document doc, ViewPlan vista, List<RoomInfo> ambientes, int escala, ElementId tipoNombre, ElementId tipoCodigos, List<string> sinSitio)
        {
            // Paper sizes are turned into model feet at the plan scale: the 0.4 mm gap between
            // name and codes becomes 20 mm of model at 1:50, and the margin is 1 mm of paper.
            double separacion = 0.4 * Mm * escala;
            double margen = Mm * escala;
            // The name is centred vertically above the anchor and the codes hang top-aligned below
            // it, so the pair stacks around the anchor.
            TextNoteOptions opNombre = new TextNoteOptions(tipoNombre)
            {
                HorizontalAlignment = HorizontalTextAlignment.Center,
                VerticalAlignment = VerticalTextAlignment.Middle
            };
            TextNoteOptions opCodigos = new TextNoteOptions(tipoCodigos)
            {
                HorizontalAlignment = HorizontalTextAlignment.Center,
                VerticalAlignment = VerticalTextAlignment.Top
            };

            List<RoomLabel> etiquetas = new List<RoomLabel>();
            // Rooms are labelled from smallest area up, so tight rooms pick free spots before
            // larger rooms take space.
            foreach (RoomInfo amb in ambientes.OrderBy(a => a.AreaPlanta))
            {
                List<string> partes = CodeParts(amb);
                // Estimated code width is characters × 0.6 × 1.8 mm of paper. At 1:50, 30
                // characters come to 1.62 m; a 2 m room with a 5 cm margin each side allows 0.9 ×
                // 1.9 = 1.71 m, so one line is kept.
                double ancho = JoinCodes(partes, false).Length * 0.6 * 1.8 * Mm * escala;
                bool dosLineas = partes.Count >= 3 && ancho > 0.9 * (amb.MaxX - amb.MinX - 2d * margen);
                try
                {
                    TextNote nombre = TextNote.Create(doc, vista.Id, new XYZ(amb.Ancla.X, amb.Ancla.Y + separacion, amb.Ancla.Z), amb.Nombre.ToUpper(Es), opNombre);
                    TextNote codigos = TextNote.Create(doc, vista.Id, new XYZ(amb.Ancla.X, amb.Ancla.Y - separacion, amb.Ancla.Z), JoinCodes(partes, dosLineas), opCodigos);
                    etiquetas.Add(new RoomLabel { RoomRef = amb, Nombre = nombre, Codigos = codigos, Partes = partes, DosLineas = dosLineas });
                }
                catch (Exception ex)
                {
                    // A label that cannot be created is only logged; its room is neither placed
                    // nor reported as unplaced.
                    ModoPrueba.Registrar(Messages.bKd() + amb.Nombre + Messages.gH() + ex.Message);
                }
            }
            if (etiquetas.Count == 0)
                return 0;
            // Regenerating makes the notes' bounding boxes available to MeasureLabel.
            doc.Regenerate();

            List<LabelBounds> ocupadas = new List<LabelBounds>();
            List<RoomLabel> pendientes = new List<RoomLabel>();
            // First pass: each label takes the first candidate where it fits inside its room
            // without touching earlier labels; the others wait for a second pass.
            foreach (RoomLabel e in etiquetas)
            {
                if (!TryPlaceLabel(doc, vista, e, ocupadas, margen, escala, separacion, false))
                    pendientes.Add(e);
            }

            // Segundo intento: los códigos en dos líneas y, si aún no cabe, el sitio menos malo.
            List<RoomLabel> partir = pendientes.Where(e => !e.DosLineas && e.Partes.Count >= 2).ToList();
            foreach (RoomLabel e in partir)
            {
                try
                {
                    e.Codigos.Text = JoinCodes(e.Partes, true);
                    e.DosLineas = true;
                }
                catch (Exception) { }
            }
            if (partir.Count > 0)
                doc.Regenerate();
            // The forced pass always places a label where possible but reports it in sinSitio
            // unless a free spot was found.
            foreach (RoomLabel e in pendientes)
            {
                if (!TryPlaceLabel(doc, vista, e, ocupadas, margen, escala, separacion, true))
                    sinSitio.Add(e.RoomRef.Nombre + Messages.IJ() + e.RoomRef.Nivel.Name + Messages.Sc());
            }
            // Returns the number of labels created, including those placed in a poor spot.
            return etiquetas.Count;
        }

        private static bool TryPlaceLabel(Document doc, View vista, RoomLabel etiqueta, List<LabelBounds> ocupadas, double margen, int escala, double separacion, bool forzar)
        {
            XYZ ancla = etiqueta.RoomRef.Ancla;
            // The label shape is kept relative to the anchor. The measured box is used when Revit
            // provides one; otherwise it is estimated from character counts.
            LabelBounds forma = MeasureLabel(vista, etiqueta, ancla) ?? EstimateLabel(etiqueta, escala, separacion);
            XYZ mejor = null;
            bool libre = false;
            double menorCoste = double.MaxValue;
            // Candidates are tried nearest first. The first one whose margin-grown box fits the
            // room and overlaps no placed label is taken.
            foreach (XYZ p in CandidatePoints(etiqueta.RoomRef, ancla, forma))
            {
                LabelBounds caja = Offset(forma, p, margen);
                if (FitsInRoom(etiqueta.RoomRef, caja) && !ocupadas.Any(o => Intersects(o, caja)))
                {
                    mejor = p;
                    libre = true;
                    break;
                }
                if (forzar)
                {
                    // In forced mode each candidate is scored: 10 per box point outside the room,
                    // 5 per overlapped label, plus 0.001 per foot of distance as a tie-break
                    // toward the anchor.
                    double coste = PlacementCost(etiqueta.RoomRef, caja, ocupadas)
                        + Math.Sqrt((p.X - ancla.X) * (p.X - ancla.X) + (p.Y - ancla.Y) * (p.Y - ancla.Y)) * 0.001;
                    if (coste < menorCoste)
                    {
                        menorCoste = coste;
                        mejor = p;
                    }
                }
            }
            if (mejor == null)
                return false;

            // Both notes move together by the same offset; a failed move is ignored, but the box
            // is still recorded.
            XYZ desplazamiento = new XYZ(mejor.X - ancla.X, mejor.Y - ancla.Y, 0d);
            if (desplazamiento.GetLength() > 1e-09)
            {
                try
                {
                    ElementTransformUtils.MoveElements(doc, new List<ElementId> { etiqueta.Nombre.Id, etiqueta.Codigos.Id }, desplazamiento);
                }
                catch (Exception) { }
            }
            // The recorded box has no margin, while candidate boxes are grown by the margin, so
            // neighbouring labels stay at least one margin apart.
            ocupadas.Add(Offset(forma, mejor, 0d));
            return libre;
        }

        /// <summary>Caja real de la etiqueta relativa al ancla, o null si Revit no la da.</summary>
        private static LabelBounds? MeasureLabel(View vista, RoomLabel etiqueta, XYZ ancla)
        {
            // Unions the boxes of the name and codes notes in the view. This relies on the notes
            // still sitting at the anchor, which holds because only labels that were never moved
            // reach this point.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (TextNote nota in new[] { etiqueta.Nombre, etiqueta.Codigos })
            {
                BoundingBoxXYZ caja;
                try { caja = nota.get_BoundingBox(vista); }
                catch (Exception) { caja = null; }
                if (caja == null)
                    return null;
                minX = Math.Min(minX, caja.Min.X);
                minY = Math.Min(minY, caja.Min.Y);
                maxX = Math.Max(maxX, caja.Max.X);
                maxY = Math.Max(maxY, caja.Max.Y);
            }
            // A missing or degenerate box returns null, and TryPlaceLabel falls back to the
            // estimate.
            if (maxX <= minX || maxY <= minY)
                return null;
            return new LabelBounds(minX - ancla.X, minY - ancla.Y, maxX - ancla.X, maxY - ancla.Y);
        }

        /// <summary>Caja estimada de la etiqueta relativa al ancla, por número de caracteres.</summary>
        private static LabelBounds EstimateLabel(RoomLabel etiqueta, int escala, double separacion)
        {
            // Width is the larger of name characters × 0.7 × 2 mm and longest code line × 0.6 ×
            // 1.8 mm. Height is 2.8 mm above plus the gap, and lines × 1.8 × 1.6 mm below plus the
            // gap, all scaled to the model.
            string[] lineas = JoinCodes(etiqueta.Partes, etiqueta.DosLineas).Split(new[] { '\n' });
            double ancho = Math.Max(etiqueta.RoomRef.Nombre.Length * 0.7 * 2d, lineas.Max(l => l.Length) * 0.6 * 1.8) * Mm * escala;
            double arriba = 2.8 * Mm * escala + separacion;
            double abajo = lineas.Length * 1.8 * 1.6 * Mm * escala + separacion;
            return new LabelBounds(-ancho / 2d, -abajo, ancho / 2d, arriba);
        }

        /// <summary>
        /// Moves a relative box to a point and grows it by the margin on all four sides.
        /// </summary>
        private static LabelBounds Offset(LabelBounds forma, XYZ punto, double margen) =>
            new LabelBounds(punto.X + forma.X0 - margen, punto.Y + forma.Y0 - margen, punto.X + forma.X1 + margen, punto.Y + forma.Y1 + margen);

        /// <summary>
        /// Strict overlap test: boxes that only share an edge do not intersect.
        /// </summary>
        private static bool Intersects(LabelBounds a, LabelBounds b) =>
            a.X0 < b.X1 && b.X0 < a.X1 && a.Y0 < b.Y1 && b.Y0 < a.Y1;

        /// <summary>El ancla y, después, una rejilla de puntos interiores ordenada por cercanía al ancla.</summary>
        private static List<XYZ> CandidatePoints(RoomInfo amb, XYZ ancla, LabelBounds forma)
        {
            // Rooms with no outline offer only their anchor.
            List<XYZ> puntos = new List<XYZ> { ancla };
            if (amb.Contorno.Count == 0)
                return puntos;
            // Grid step is a third of the label's smaller side, but at least 5 cm, with at most 41
            // points per axis. For example, a 0.6 m label in a 4 m wide room gives a 0.2 m step
            // and 21 columns.
            double paso = Math.Max(Math.Min(forma.X1 - forma.X0, forma.Y1 - forma.Y0) / 3d, 0.05 * M);
            int nx = Math.Min(40, Math.Max(1, (int)Math.Ceiling((amb.MaxX - amb.MinX) / paso)));
            int ny = Math.Min(40, Math.Max(1, (int)Math.Ceiling((amb.MaxY - amb.MinY) / paso)));
            List<XYZ> rejilla = new List<XYZ>();
            for (int i = 0; i <= nx; i++)
            {
                for (int j = 0; j <= ny; j++)
                {
                    double x = amb.MinX + (amb.MaxX - amb.MinX) * i / nx;
                    double y = amb.MinY + (amb.MaxY - amb.MinY) * j / ny;
                    if (Contains(amb, x, y))
                        rejilla.Add(new XYZ(x, y, ancla.Z));
                }
            }
            puntos.AddRange(rejilla.OrderBy(p => (p.X - ancla.X) * (p.X - ancla.X) + (p.Y - ancla.Y) * (p.Y - ancla.Y)));
            return puntos;
        }

        /// <summary>
        /// A box fits when its four corners are inside the room and no boundary edge of any loop,
        /// including hole loops, reaches into it; rooms without an outline accept any box.
        /// </summary>
        private static bool FitsInRoom(RoomInfo amb, LabelBounds caja)
        {
            if (amb.Contorno.Count == 0)
                return true;
            if (!Contains(amb, caja.X0, caja.Y0) || !Contains(amb, caja.X1, caja.Y0) || !Contains(amb, caja.X0, caja.Y1) || !Contains(amb, caja.X1, caja.Y1))
                return false;
            foreach (List<XYZ> bucle in amb.Contorno)
            {
                for (int i = 0; i < bucle.Count; i++)
                {
                    if (SegmentHitsBox(bucle[i], bucle[(i + 1) % bucle.Count], caja))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Samples a 3×3 grid of the box (corners, edge midpoints and centre) and charges 10 per
        /// point outside the room and 5 per placed label it overlaps.
        /// </summary>
        private static double PlacementCost(RoomInfo amb, LabelBounds caja, List<LabelBounds> ocupadas)
        {
            int fuera = 0;
            foreach (double fx in new[] { 0d, 0.5, 1d })
            {
                foreach (double fy in new[] { 0d, 0.5, 1d })
                {
                    if (!Contains(amb, caja.X0 + (caja.X1 - caja.X0) * fx, caja.Y0 + (caja.Y1 - caja.Y0) * fy))
                        fuera++;
                }
            }
            return fuera * 10 + ocupadas.Count(o => Intersects(o, caja)) * 5;
        }

        /// <summary>
        /// An edge hits the box if an endpoint lies strictly inside it or the edge properly crosses
        /// one of the box's four sides.
        /// </summary>
        private static bool SegmentHitsBox(XYZ a, XYZ b, LabelBounds caja)
        {
            bool Dentro(XYZ p) => p.X > caja.X0 && p.X < caja.X1 && p.Y > caja.Y0 && p.Y < caja.Y1;

            if (Dentro(a) || Dentro(b))
                return true;
            return SegmentsCross(a.X, a.Y, b.X, b.Y, caja.X0, caja.Y0, caja.X1, caja.Y0)
                || SegmentsCross(a.X, a.Y, b.X, b.Y, caja.X1, caja.Y0, caja.X1, caja.Y1)
                || SegmentsCross(a.X, a.Y, b.X, b.Y, caja.X1, caja.Y1, caja.X0, caja.Y1)
                || SegmentsCross(a.X, a.Y, b.X, b.Y, caja.X0, caja.Y1, caja.X0, caja.Y0);
        }

        /// <summary>
        /// Proper crossing only: each segment's endpoints must lie strictly on opposite sides of
        /// the other segment, so touching or collinear segments do not count.
        /// </summary>
        private static bool SegmentsCross(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
        {
            double d1 = Cross2D(cx, cy, dx, dy, ax, ay);
            double d2 = Cross2D(cx, cy, dx, dy, bx, by);
            double d3 = Cross2D(ax, ay, bx, by, cx, cy);
            double d4 = Cross2D(ax, ay, bx, by, dx, dy);
            return (d1 > 0d && d2 < 0d || d1 < 0d && d2 > 0d) && (d3 > 0d && d4 < 0d || d3 < 0d && d4 > 0d);
        }

        /// <summary>
        /// Z component of (b − a) × (p − a); it is positive when p lies to the left of the
        /// direction from a to b.
        /// </summary>
        internal static double Cross2D(double ax, double ay, double bx, double by, double px, double py) =>
            (bx - ax) * (py - ay) - (by - ay) * (px - ax);

        /// <summary>Punto dentro del contorno exterior y fuera de los huecos.</summary>
        private static bool Contains(RoomInfo amb, double x, double y) =>
            amb.Contorno.Count == 0
            || PointInPolygon(amb.Contorno[0], x, y) && !amb.Contorno.Skip(1).Any(h => PointInPolygon(h, x, y));

        /// <summary>
        /// Even-odd ray casting toward +X. The test a.Y &gt; y != b.Y &gt; y skips horizontal
        /// edges, which also keeps the division from being by zero.
        /// </summary>
        private static bool PointInPolygon(List<XYZ> poligono, double x, double y)
        {
            bool dentro = false;
            for (int i = 0, j = poligono.Count - 1; i < poligono.Count; j = i++)
            {
                XYZ a = poligono[i];
                XYZ b = poligono[j];
                if (a.Y > y != b.Y > y && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X)
                    dentro = !dentro;
            }
            return dentro;
        }

        /// <summary>
        /// Shoelace formula, positive for counter-clockwise loops; for example, the unit square
        /// (0,0),(1,0),(1,1),(0,1) gives 1.
        /// </summary>
        private static double SignedArea(List<XYZ> poligono)
        {
            double area = 0d;
            for (int i = 0; i < poligono.Count; i++)
            {
                XYZ a = poligono[i];
                XYZ b = poligono[(i + 1) % poligono.Count];
                area += a.X * b.Y - b.X * a.Y;
            }
            return area / 2d;
        }

        /// <summary>
        /// Each group with entries gets a header row and then its entries in code order; groups
        /// without entries are left out.
        /// </summary>
        private static List<ScheduleRow> BuildScheduleRows(PlanModel modelo)
        {
            List<ScheduleRow> filas = new List<ScheduleRow>();
            // Room count per level lets Donde replace a full list with an 'all' text when an entry
            // covers every room of a level.
            Dictionary<long, int> porNivel = modelo.Ambientes.GroupBy(a => a.Nivel.Id.Value).ToDictionary(g => g.Key, g => g.Count());
            for (int g = 0; g < NGrupos; g++)
            {
                List<FinishCatalogEntry> delGrupo = modelo.Acabados.Where(a => a.Grupo == g)
                    .OrderBy(a => a.Codigo, StringComparer.OrdinalIgnoreCase).ToList();
                if (delGrupo.Count == 0)
                    continue;
                filas.Add(new ScheduleRow(true, TitulosGrupo[g], new List<string>(), new List<string>()));
                foreach (FinishCatalogEntry a in delGrupo)
                    filas.Add(new ScheduleRow(false, a.Codigo,
                        WrapText(a.Descripcion + (a.Modelado ? Messages.bu() : Messages.bKE()), CarDesc, 8),
                        WrapText(Donde(a, porNivel), CarDonde, 6)));
            }
            return filas;
        }

        /// <summary>Dónde está el acabado: por nivel, sus habitaciones (o «todas» si las tiene todas) y las fachadas.</summary>
        private static string Donde(FinishCatalogEntry entrada, Dictionary<long, int> porNivel)
        {
            // Levels appear in elevation order. Room names are grouped case-insensitively, and a
            // repeated name shows its count instead of appearing several times.
            List<string> partes = new List<string>();
            foreach (IGrouping<long, RoomInfo> grupo in entrada.Ambientes.GroupBy(a => a.Nivel.Id.Value).OrderBy(g => g.First().Nivel.ProjectElevation))
            {
                int n = grupo.Count();
                // The 'all n' text is used only when more than one room is involved and the count
                // equals all kept rooms of that level.
                string texto = n > 1 && porNivel.TryGetValue(grupo.Key, out int total) && n == total
                    ? string.Format(Messages.bKe(), n)
                    : string.Join(Messages.gX(), grupo.GroupBy(a => a.Nombre, StringComparer.CurrentCultureIgnoreCase)
                        .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                        .Select(g => g.Count() <= 1 ? g.Key : string.Format(Messages.aMr(), g.Key, g.Count())));
                partes.Add(grupo.First().Nivel.Name + Messages.gH() + texto);
            }
            // Facade levels are appended last, in elevation order.
            if (entrada.Fachadas.Count > 0)
                partes.Add(Messages.bKF() + string.Join(Messages.gX(), entrada.Fachadas.OrderBy(l => l.ProjectElevation).Select(l => l.Name)));
            return string.Join(Messages.HL(), partes);
        }

        /// <summary>
        /// Greedy word wrap. Words longer than the width are cut into width-sized pieces; for
        /// example, at width 10 'ABCDEFGHIJKLMN xy' gives 'ABCDEFGHIJ' and then 'KLMN' joined with
        /// 'xy'.
        /// </summary>
        private static List<string> WrapText(string texto, int ancho, int maxLineas)
        {
            List<string> lineas = new List<string>();
            string actual = Messages.bu();
            foreach (string palabra in texto.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string resto = palabra;
                for (; resto.Length > ancho; resto = resto.Substring(ancho))
                {
                    if (actual.Length > 0)
                    {
                        lineas.Add(actual);
                        actual = Messages.bu();
                    }
                    lineas.Add(resto.Substring(0, ancho));
                }
                if (actual.Length == 0)
                {
                    actual = resto;
                }
                else if (actual.Length + 1 + resto.Length <= ancho)
                {
                    actual = actual + Messages.bv() + resto;
                }
                else
                {
                    lineas.Add(actual);
                    actual = resto;
                }
            }
            if (actual.Length > 0)
                lineas.Add(actual);
            // Empty text still yields one placeholder line, so every row has at least one line.
            if (lineas.Count == 0)
                lineas.Add(Messages.zp());
            // Overflow is cut to maxLineas, and the last line is shortened to width − 2 before the
            // continuation suffix is added.
            if (lineas.Count > maxLineas)
            {
                lineas = lineas.Take(maxLineas).ToList();
                string ultima = lineas[maxLineas - 1];
                lineas[maxLineas - 1] = (ultima.Length > ancho - 2 ? ultima.Substring(0, ancho - 2) : ultima) + Messages.bKf();
            }
            return lineas;
        }

        /// <summary>
        /// Entry rows take the larger of their two line counts (at least 1) × 3.6 mm plus 3 mm; for
        /// example, 3 description lines and 2 location lines give 13.8 mm. Header rows are a fixed
        /// 6.5 mm.
        /// </summary>
        private static double RowHeight(ScheduleRow fila)
        {
            if (!fila.Grupo)
                return Math.Max(1, Math.Max(fila.Desc.Count, fila.Donde.Count)) * Paso + Relleno;
            return AltoGrupo;
        }

        /// <summary>Reparte las filas en columnas de alto máximo dado (mm); un grupo no queda solo al pie.</summary>
        private static List<List<ScheduleRow>> SplitColumns(List<ScheduleRow> filas, double altoMax)
        {
            List<List<ScheduleRow>> columnas = new List<List<ScheduleRow>>();
            List<ScheduleRow> actual = new List<ScheduleRow>();
            // Each column starts with the title and header heights, 18 mm, already used.
            double alto = AltoTitulo + AltoEnc;
            for (int i = 0; i < filas.Count; i++)
            {
                double h = RowHeight(filas[i]);
                // A group header reserves room for the row after it, so the header moves to the
                // next column rather than sitting alone at the foot.
                double necesario = filas[i].Grupo && i + 1 < filas.Count ? h + RowHeight(filas[i + 1]) : h;
                // A break happens only when the current column already has rows, so a single row
                // taller than the limit still lands in a column of its own.
                if (actual.Count > 0 && alto + necesario > altoMax)
                {
                    columnas.Add(actual);
                    actual = new List<ScheduleRow>();
                    alto = AltoTitulo + AltoEnc;
                }
                actual.Add(filas[i]);
                alto += h;
            }
            if (actual.Count > 0)
                columnas.Add(actual);
            return columnas;
        }

        /// <summary>Dibuja el cuadro en la vista de dibujo; devuelve su ancho y alto (mm).</summary>
        private static (double Ancho, double Alto) DrawSchedule(Document doc, View vista, List<List<ScheduleRow>> columnas)
        {
            // One column is 82.75 mm wide and columns are 8 mm apart; for example, 2 columns give
            // 173.5 mm.
            double ancho = Anchos.Sum();
            double total = columnas.Count * ancho + Math.Max(0, columnas.Count - 1) * Hueco;
            // The title is centred over all the columns, 6 mm above the top line at y = 0; rows
            // grow downward as negative y.
            TablaDibujo.Texto(doc, vista, Messages.aUg(), total / 2d, 6d, 3.5, true, true);
            double xs1 = Anchos[0];
            double xs2 = Anchos[0] + Anchos[1];

            void Verticales(double arriba, double abajo, bool interiores, double x0)
            {
                TablaDibujo.Linea(doc, vista, x0, arriba, x0, abajo);
                TablaDibujo.Linea(doc, vista, x0 + ancho, arriba, x0 + ancho, abajo);
                if (!interiores)
                    return;
                TablaDibujo.Linea(doc, vista, x0 + xs1, arriba, x0 + xs1, abajo);
                TablaDibujo.Linea(doc, vista, x0 + xs2, arriba, x0 + xs2, abajo);
            }

            double fondo = 0d;
            for (int c = 0; c < columnas.Count; c++)
            {
                // Each column gets its own header row and its own frame, offset by column width
                // plus gap.
                double x0 = c * (ancho + Hueco);
                double z = 0d;
                TablaDibujo.Linea(doc, vista, x0, z, x0 + ancho, z);
                string[] cabeceras = { Messages.BzF(), Messages.bKG(), Messages.bKg() };
                double x = x0;
                for (int k = 0; k < cabeceras.Length; k++)
                {
                    TablaDibujo.Texto(doc, vista, cabeceras[k], x + Anchos[k] / 2d, z - AltoEnc / 2d, 2.2, true, true);
                    x += Anchos[k];
                }
                Verticales(z, z - AltoEnc, true, x0);
                z -= AltoEnc;
                TablaDibujo.Linea(doc, vista, x0, z, x0 + ancho, z);

                foreach (ScheduleRow fila in columnas[c])
                {
                    double alto = RowHeight(fila);
                    if (fila.Grupo)
                    {
                        TablaDibujo.Texto(doc, vista, fila.Codigo, x0 + 2d, z - alto / 2d, 2.2, true, false);
                        Verticales(z, z - alto, false, x0);
                    }
                    else
                    {
                        TablaDibujo.Texto(doc, vista, fila.Codigo, x0 + xs1 / 2d, z - alto / 2d, 2.2, true, true);
                        for (int k = 0; k < fila.Desc.Count; k++)
                            TablaDibujo.Texto(doc, vista, fila.Desc[k], x0 + xs1 + 1.5, z - 1.5 - 1.8 - k * Paso, 2d, false, false);
                        for (int k = 0; k < fila.Donde.Count; k++)
                            TablaDibujo.Texto(doc, vista, fila.Donde[k], x0 + xs2 + 1.5, z - 1.5 - 1.8 - k * Paso, 2d, false, false);
                        Verticales(z, z - alto, true, x0);
                    }
                    z -= alto;
                    TablaDibujo.Linea(doc, vista, x0, z, x0 + ancho, z);
                }
                // The table height is the deepest column plus the title band.
                fondo = Math.Max(fondo, -z);
            }
            return (total, fondo + AltoTitulo);
        }

        /// <summary>Menor escala normalizada a la que todas las vistas caben en el recuadro (mm de papel).</summary>
        private static int FitScale(List<ViewPlan> vistas, (double X0, double Y0, double X1, double Y1) recuadro)
        {
            // Returns the first standard scale at which every crop box, divided by the scale, fits
            // the rectangle in sheet feet. For example, a 98.4 ft wide crop needs 1.968 ft at
            // 1:50, more than Sola's 1.942 ft, but fits at 1:75. If no listed scale fits, it
            // returns 2500.
            foreach (int escala in new[] { 50, 75, 100, 125, 150, 200, 250 })
            {
                if (vistas.All(v => (v.CropBox.Max.X - v.CropBox.Min.X) / escala <= (recuadro.X1 - recuadro.X0) * Mm
                                 && (v.CropBox.Max.Y - v.CropBox.Min.Y) / escala <= (recuadro.Y1 - recuadro.Y0) * Mm))
                    return escala;
            }
            return 2500;
        }

        /// <summary>Coloca las plantas en láminas (reutilizando las de una ejecución anterior) y el cuadro de acabados.</summary>
        private static List<ViewSheet> PlaceSheets(Document doc, List<PlantasArquitecturaCommand.LevelPlan> planos, int escala,
            (double X0, double Y0, double X1, double Y1)[] recuadros, ViewDrafting cuadro, (double Ancho, double Alto) tam,
            bool hojaAparte, List<string> avisos)
        {
            // Sheets tagged by this command are reused in sheet-number order; other sheets matched
            // by IsManagedSheet are only listed in a warning.
            List<ViewSheet> todas = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(l => !l.IsPlaceholder).ToList();
            List<ViewSheet> reutilizables = todas.Where(l => LaminaVolumetria.IsMatchingSheet(l, ClaveLamina, null, true))
                .OrderBy(l => l.SheetNumber, StringComparer.Ordinal).ToList();
            List<ViewSheet> ajenas = todas.Where(l => LaminaVolumetria.IsManagedSheet(l, ClaveLamina)).ToList();
            if (ajenas.Count > 0)
                avisos.Add(string.Format(Messages.bKH(), ajenas.Count, string.Join(Messages.gX(), ajenas.Select(l => l.SheetNumber))) + Messages.bKh());

            int porHoja = recuadros.Length;
            // Sheets needed: plans rounded up per sheet, plus one when the table gets its own
            // sheet. For example, 5 plans at 2 per sheet with a separate table need 4 sheets.
            int hojasPlanta = (planos.Count + porHoja - 1) / porHoja;
            int total = hojasPlanta + (hojaAparte ? 1 : 0);
            // Reused sheets beyond the number needed are left untouched and reported by number.
            int quedan = Math.Max(0, reutilizables.Count - total);
            if (quedan > 0)
                avisos.Add(string.Format(Messages.bKI(), quedan, string.Join(Messages.gX(), reutilizables.Skip(total).Select(l => l.SheetNumber))) + Messages.bKi());

            List<ViewSheet> colu = new List<ViewSheet>();
            for (int i = 0; i < total; i++)
            {
                ViewSheet lam;
                if (i < reutilizables.Count)
                {
                    lam = reutilizables[i];
                }
                else
                {
                    // New sheets take a free number with the command's prefix; a warning follows
                    // when the created sheet's number differs from the one asked for.
                    string numero = Tablas.NumeroLibre(doc, PrefijoNumero, 1);
                    lam = LaminaVolumetria.CreateSheet(doc, numero);
                    if (numero == null || lam.SheetNumber != numero)
                        avisos.Add(Messages.bKj() + lam.SheetNumber + Messages.bAY());
                }
                // Each sheet is renamed, re-tagged and cleared before drawing, so reused sheets
                // carry no content from the previous run.
                lam.Name = i < hojasPlanta ? NombreLamina : NombreLaminaCuadro;
                LaminaVolumetria.StoreSheetTag(lam, ClaveLamina);
                LaminaVolumetria.ClearSheetContents(doc, lam);
                colu.Add(lam);
            }

            // Sheet references for the notes: the table's sheet, and the range of plan sheets.
            string hojaCuadro = hojaAparte ? colu[colu.Count - 1].SheetNumber : colu[0].SheetNumber;
            string hojasPlantas = hojasPlanta == 1 ? colu[0].SheetNumber : colu[0].SheetNumber + Messages.iD() + colu[hojasPlanta - 1].SheetNumber;
            string proyecto = ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Name);
            string ruta = ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Address);
            // The revision field of plan sheets shows the scale number.
            string revision = "Rev. " + escala.ToString(CultureInfo.InvariantCulture);
            // North arrow direction on paper from the project position angle at the origin, as
            // (sin, cos).
            double angulo = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle;
            XYZ nortePapel = new XYZ(Math.Sin(angulo), Math.Cos(angulo), 0);

            for (int i = 0; i < colu.Count; i++)
            {
                ViewSheet lam = colu[i];
                bool esCuadro = i >= hojasPlanta;
                LaminaVolumetria.SheetDrawer hoja = new LaminaVolumetria.SheetDrawer(doc, lam);
                // Double frame at 10 and 12 mm, a vertical divider at Xc for the side strip, and a
                // horizontal line at 120 mm that closes the title block area.
                hoja.DrawRectangle(10d, 10d, W - 10d, H - 10d);
                hoja.DrawRectangle(12d, 12d, W - 12d, H - 12d);
                hoja.DrawLine(Xc, 12d, Xc, H - 12d);
                hoja.DrawLine(Xc, 120d, W - 12d, 120d);
                double xt = Xc + 8d;
                double yt = 570d;
                List<string> notas;
                if (!esCuadro)
                {
                    // Plans fill the rectangles in order. Numbering runs across all sheets
                    // (porHoja × i + k + 1), so the second sheet at two per sheet starts at 3.
                    for (int k = 0; k < porHoja && porHoja * i + k < planos.Count; k++)
                    {
                        PlantasArquitecturaCommand.LevelPlan plano = planos[porHoja * i + k];
                        var r = recuadros[k];
                        Viewport vp = LaminaVolumetria.PlaceViewport(doc, lam, plano.Vista,
                            new XYZ((r.X0 + r.X1) / 2d * Mm, (r.Y0 + r.Y1) / 2d * Mm, 0d));
                        // The view title goes below the viewport: 12 mm under its outline when one
                        // is available, but never lower than 10 mm under the rectangle, with a
                        // circle holding the plan number.
                        double xr = r.X0 + 4d;
                        double yr = r.Y0 - 10d;
                        Outline marco = vp?.GetBoxOutline();
                        if (marco != null)
                        {
                            xr = Math.Max(r.X0, marco.MinimumPoint.X / Mm) + 4d;
                            yr = Math.Max(r.Y0 - 10d, marco.MinimumPoint.Y / Mm - 12d);
                        }
                        hoja.DrawCircle(xr + 5d, yr, 5d);
                        hoja.DrawText(xr + 3.2, yr + 2.4, (porHoja * i + k + 1).ToString(CultureInfo.InvariantCulture), 4d, true);
                        hoja.DrawText(xr + 13d, yr + 5.5, Messages.bKL() + plano.Nivel.Name.ToUpper(Es), 4.5, true);
                        hoja.DrawLine(xr + 13d, yr - 1d, xr + 160d, yr - 1d);
                        hoja.DrawText(xr + 13d, yr - 2.5, string.Format(Messages.bKl(), escala.ToString(Messages.Xx(), Es), plano.Ambientes.Count), 2.6, false);
                    }
                    // When the table shares the first sheet it sits at the top of the side strip,
                    // and the notes start 8 mm below it.
                    bool cuadroAqui = !hojaAparte && i == 0;
                    if (cuadroAqui)
                    {
                        ColocarCuadro(lam, 626d, 578d);
                        yt = 578d - tam.Alto - 8d;
                    }
                    notas = new List<string>
                    {
                        Messages.bKM(), Messages.bKm(), Messages.bKN(), Messages.bKn(), Messages.bKO(), Messages.bKo(), Messages.bKP(),
                        cuadroAqui ? Messages.bKQ() : Messages.bKp() + hojaCuadro + Messages.ge(),
                        Messages.Bzz()
                    };
                    // The north arrow sits 16 mm below the top of the notes.
                    hoja.DrawNorthArrow(806d, yt - 16d, 8d, nortePapel);
                }
                else
                {
                    // A table-only sheet places the table at the top left and points its notes to
                    // the plan sheets.
                    ColocarCuadro(lam, 18d, 576d);
                    notas = new List<string>
                    {
                        Messages.bKq(), Messages.bKR(), Messages.bKr(), Messages.bKS(), Messages.bKs(),
                        hojasPlantas + Messages.ge(),
                        Messages.Bzz()
                    };
                }
                // Notes are drawn under a heading, 5 mm apart, then the title block fills the area
                // right of Xc below 120 mm.
                hoja.DrawText(xt, yt, Messages.BZP(), 3.5, true);
                yt -= 9d;
                foreach (string nota in notas)
                {
                    hoja.DrawText(xt, yt, nota, 2.5, false);
                    yt -= 5d;
                }
                LaminaVolumetria.DrawTitleBlock(hoja, Xc, W - 12d, 12d, 120d, proyecto, lam.Name, ruta, esCuadro ? Messages.aUE() : revision, lam.SheetNumber);
            }
            return colu;

            // The viewport centre is the table's top-left corner plus half its size, converted to
            // sheet feet; a failed placement only adds a warning.
            void ColocarCuadro(ViewSheet lam, double x, double y)
            {
                if (LaminaVolumetria.PlaceViewport(doc, lam, cuadro, new XYZ((x + tam.Ancho / 2d) * Mm, (y - tam.Alto / 2d) * Mm, 0d)) == null)
                    avisos.Add(Messages.bkb() + cuadro.Name + Messages.bkC() + lam.SheetNumber + Messages.bkc());
            }
        }

        /// <summary>Una capa de acabado: tipo de elemento o acabado escrito en la habitación.</summary>
        internal sealed record FinishLayer(string Clave, string Descripcion, string Marca, double Espesor, bool Modelada);

        /// <summary>Un código del cuadro de acabados.</summary>
        internal sealed class FinishCatalogEntry
        {
            /// <summary>
            /// Group index that picks the prefix, header and code series; it matches the RoomInfo
            /// slot the entry came from.
            /// </summary>
            public int Grupo;
            /// <summary>
            /// True when the code was taken from a type mark rather than generated.
            /// </summary>
            public bool DeMarca;
            /// <summary>
            /// False only when every layer came from room-written values; the table then adds a
            /// marker to the description.
            /// </summary>
            public bool Modelado;
            /// <summary>
            /// Rooms plus facade levels; the code loop uses it to give the most used entries the
            /// lowest numbers.
            /// </summary>
            public int Usos => Ambientes.Count + Fachadas.Count;
            /// <summary>
            /// Combined normalised key of the entry's layers, joined in the order set by Entrada.
            /// </summary>
            public string Clave = Messages.bu();
            public string Descripcion = Messages.bu();
            /// <summary>
            /// Empty until CollectRoomModel assigns codes; the second coding pass uses the empty
            /// value to find entries that still need one.
            /// </summary>
            public string Codigo = Messages.bu();
            /// <summary>
            /// Case-insensitive set of type marks seen on the entry's layers; a code is taken from
            /// it only when exactly one distinct mark matches.
            /// </summary>
            public readonly HashSet<string> Marcas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<RoomInfo> Ambientes = new List<RoomInfo>();
            public readonly List<Level> Fachadas = new List<Level>();
        }

        /// <summary>
        /// One kept room with its plan geometry in feet, its per-group layers and codes, and the
        /// anchor where its label starts.
        /// </summary>
        internal sealed class RoomInfo
        {
            public Room Room;
            public Level Nivel;
            public double BaseElevation;
            public double ZTope;
            public double MinX;
            public double MinY;
            public double MaxX;
            public double MaxY;
            /// <summary>
            /// Outer loop area when an outline exists, otherwise Room.Area; labels are placed in
            /// ascending order of this value.
            /// </summary>
            public double AreaPlanta => Contorno.Count <= 0 ? Room.Area : Math.Abs(SignedArea(Contorno[0]));
            public string Nombre = Messages.bu();
            /// <summary>
            /// Outer loop first and holes after, as sorted by BuildRoomInfo.
            /// </summary>
            public List<List<XYZ>> Contorno = new List<List<XYZ>>();
            /// <summary>
            /// Points at base elevation through which the floor and ceiling rays are cast.
            /// </summary>
            public List<XYZ> Muestras = new List<XYZ>();
            public XYZ Ancla = XYZ.Zero;
            /// <summary>
            /// Indexed by the group constants; filled by CollectRoomModel before Codigos is built
            /// from it.
            /// </summary>
            public readonly List<FinishLayer>[] Capas =
            {
                new List<FinishLayer>(), new List<FinishLayer>(), new List<FinishLayer>(), new List<FinishLayer>(), new List<FinishLayer>()
            };
            public readonly List<FinishCatalogEntry>[] Codigos =
            {
                new List<FinishCatalogEntry>(), new List<FinishCatalogEntry>(), new List<FinishCatalogEntry>(),
                new List<FinishCatalogEntry>(), new List<FinishCatalogEntry>()
            };
        }

        /// <summary>
        /// Result of CollectRoomModel: kept rooms, catalogue entries, report notes, and the id
        /// values of elements to hide in the plans.
        /// </summary>
        internal sealed class PlanModel
        {
            public List<RoomInfo> Ambientes = new List<RoomInfo>();
            public List<FinishCatalogEntry> Acabados = new List<FinishCatalogEntry>();
            public readonly List<string> Notas = new List<string>();
            public readonly HashSet<long> Ocultar = new HashSet<long>();
            /// <summary>
            /// Facade wall ids grouped by level id value.
            /// </summary>
            public readonly Dictionary<long, List<ElementId>> MurosFachada = new Dictionary<long, List<ElementId>>();
        }

        /// <summary>
        /// Axis-aligned rectangle in plan feet, relative to the anchor or absolute depending on the
        /// caller.
        /// </summary>
        private readonly record struct LabelBounds(double X0, double Y0, double X1, double Y1);

        /// <summary>
        /// The two notes of one label, their code parts and whether the codes are currently split
        /// over two lines.
        /// </summary>
        private sealed class RoomLabel
        {
            public RoomInfo RoomRef;
            public TextNote Nombre;
            public TextNote Codigos;
            public bool DosLineas;
            public List<string> Partes = new List<string>();
        }

        /// <summary>
        /// Grupo marks a header row, where Codigo holds the group title and both line lists are
        /// empty.
        /// </summary>
        private sealed record ScheduleRow(bool Grupo, string Codigo, List<string> Desc, List<string> Donde);
    }
}
