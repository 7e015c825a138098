/*
 * Creates one floor plan view per storey for each chosen services trade, gives every plan of a
 * trade one common scale, and can lay those plans out two per sheet. Ejecutar finds the storeys,
 * counts each trade's elements for the dialog and then does all the work inside one transaction.
 * For each trade it prunes the earlier views that share its name prefix, builds and configures the
 * new plans, crops them, picks the scale and, if asked, calls Laminas. The static _propias set
 * carries the sheets found for the current trade from Ejecutar into Laminas, so it has to be
 * refilled before each Laminas call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Annotations;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;
using MelteLor.Ubicacion;

namespace MelteLor.Documentacion
{
    /// <summary>01: Documentación técnica — Paso 08</summary>
    [Transaction(TransactionMode.Manual)]
    public partial class PlantasInstalacionesCommand : ComandoSeguro
    {
        private const string Titulo = "Plantas de instalaciones";
        /// <summary>
        /// PiesPorMetro scales the metre values in Specialty (Corte, Fondo) and the view-range offsets
        /// before they reach the API, and Mm, which is PiesPorMetro divided by 1000, turns the millimetre
        /// sheet coordinates into the same units.
        /// </summary>
        private const double PiesPorMetro = 3.280839895013123, Mm = 0.0032808398950131233;
        static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-MX");

        /// <summary>
        /// Especialidad de instalaciones: qué categorías lleva, cómo se llama, qué corte usa.
        /// </summary>
        sealed record Specialty(string Clave, string Nombre, string Prefijo, string Lamina, string Codigo,
                          double Corte, double Fondo, BuiltInCategory[] Categorias);

        /// <summary>
        /// Clave is the key for the dialog check box, the cuenta dictionary and the sheet tag, and
        /// comparing it with BYY is how hydraulic-only behaviour is chosen. Prefijo starts every
        /// generated view name and is how later runs find those views and their sheets again.
        /// </summary>
        static readonly Specialty[] Especialidades =
        [
            new(Resources.Messages.BYY(), "Instalaciones hidráulicas", "IH-", "Planta de instalaciones hidráulicas", "IH", 0.90, 0.40,
                [BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory,
                 BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PlumbingFixtures]),
            new(Resources.Messages.BYZ(), "Instalaciones eléctricas", "IE-", "Planta de instalaciones eléctricas", "IE", 0.90, 0.40,
                [BuiltInCategory.OST_ElectricalCircuit, BuiltInCategory.OST_ElectricalFixtures,
                 BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_CableTray, BuiltInCategory.OST_Conduit,
                 BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_LightingDevices]),
        ];

        static readonly BuiltInCategory[] Arquitectura = [BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Rooms, BuiltInCategory.OST_MassForm, BuiltInCategory.OST_GenericModel];

        /// <summary>
        /// Sheet layout in millimetres: W by H is the outer size, Mg the frame margin and Xc the x
        /// of the line between the plan area and the right-hand legend and title column.
        /// </summary>
        const double W = 841, H = 594, Mg = 10, Xc = 620;
        /// <summary>
        /// Sheet ids that hold a viewport of the current trade's views. Ejecutar refills it for
        /// each trade and Laminas reads it to allow matching sheets by name.
        /// </summary>
        static HashSet<ElementId> _propias = [];

        protected override Autodesk.Revit.UI.Result Ejecutar(ExternalCommandData commandData,
            ref string message, ElementSet elements)
        {
            var uiapp = commandData.Application;
            // The license check runs before any document access, and a refusal ends the command as
            // Cancelled, not Failed.
            if (!LicenseGate.IsCommandAllowed(uiapp, GetType(), true)) return Autodesk.Revit.UI.Result.Cancelled;

            var doc = ModoPrueba.Documento(uiapp);
            if (doc is null || doc.IsFamilyDocument) { message = "Sigue el flujo desde un proyecto Revit."; return Autodesk.Revit.UI.Result.Failed; }

            // Los pisos salen de las plantas arquitectónicas (sin las de techos). Si no hay ninguna, se toman los
            // niveles que tienen elementos de instalaciones.
            var caja = PlantasArquitecturaCommand.BuildLevelPlans(doc).Where(p => !p.Techos).ToList();
            // A lazy sequence of every trade category with duplicates removed. It is only
            // enumerated in the fallback below.
            var categoriasPropias = Especialidades.SelectMany(e => e.Categorias).Distinct();
            // With no usable architectural plans, the storeys become the levels that have at least
            // one services element, sorted by elevation. If none exist, the command stops.
            if (caja.Count == 0)
            {
                var conInstalaciones = new HashSet<ElementId>();
                foreach (var category in categoriasPropias)
                    foreach (var element in new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType())
                    {
                        // Los tramos MEP cuentan por su nivel de referencia.
                        var reference = element is MEPCurve c ? c.ReferenceLevel?.Id ?? ElementId.InvalidElementId : element.LevelId;
                        if (reference != ElementId.InvalidElementId) conInstalaciones.Add(reference);
                    }
                caja = [.. new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .Where(l => conInstalaciones.Contains(l.Id)).OrderBy(l => l.ProjectElevation).Select(l => new PlantasArquitecturaCommand.LevelPlan { Nivel = l })];
                if (caja.Count == 0) { Aviso.Mostrar(Titulo, "El proyecto no tiene niveles."); return Autodesk.Revit.UI.Result.Cancelled; }
            }

            // Counts per trade for the dialog. For the BYZ trade a FamilyInstance counts only if
            // it is electrical equipment or has an electrical connector (EsPotencia), while other
            // elements always count. Example: a lighting fixture with no electrical connector is
            // left out, and a conduit segment is counted.
            var cuenta = Especialidades.ToDictionary(
                e => e.Clave,
                e => e.Categorias.Sum(cat => new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType()
                        .Count(el => e.Clave != Resources.Messages.BYZ() || el is not FamilyInstance fi || cat == BuiltInCategory.OST_ElectricalEquipment || EsPotencia(fi))));
            var f = new Formulario(Titulo,
                $"Se crearán {Formulario.Pluralize(caja.Count, "planta", "plantas")}. Va una por especialidad y piso: las que falten debajo de un piso no se dibujan." +
                Environment.NewLine + "Elige qué especialidades y con qué fondo de liberación:");
            f.BotonAceptar = "Crear plantas";
            f.SiNo(Resources.Messages.BYY(), $"Instalaciones hidráulicas — {cuenta[Resources.Messages.BYY()]} elementos", cuenta[Resources.Messages.BYY()] > 0);
            f.SiNo(Resources.Messages.BYZ(), $"Instalaciones eléctricas — {cuenta[Resources.Messages.BYZ()]} elementos", cuenta[Resources.Messages.BYZ()] > 0);
            // The chosen index is clamped and then mapped through holguras below. Index 2 gives
            // 75, and that value goes to ChooseScale as the fit margin.
            f.Opcion(Resources.Messages.aTc(), "Fondo de liberación", ["Muy fino (10 cm)", "Fino (20 cm)", "Medio (30 cm)", "Grueso (40 cm)"], 0, true);
            f.SiNo(Resources.Messages.BZF(), "Ubicar autom\u00e1ticamente las plantas generadas en l\u00e1minas", true);
            if (!f.Mostrar(uiapp)) return Autodesk.Revit.UI.Result.Cancelled;

            // A ticked trade with zero elements is still dropped, because its check box only
            // starts ticked when its count is above zero.
            var especialidades = Especialidades.Where(e => f.LeerSiNo(e.Clave) && cuenta[e.Clave] > 0).ToList();
            if (especialidades.Count == 0) { Aviso.Mostrar(Titulo, "No se eligió ninguna especialidad."); return Autodesk.Revit.UI.Result.Cancelled; }
            int[] holguras = [0, 50, 75, 100];
            int holgura = holguras[ValueHelpers.Clamp(f.LeerOpcion(Resources.Messages.aTc()), 0, holguras.Length - 1)];

            // The first floor-plan view type in the document is used for every new plan.
            var viewFamily = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(vft => vft.ViewFamily == ViewFamily.FloorPlan);
            if (viewFamily is null) { Aviso.Mostrar(Titulo, "El proyecto no tiene un tipo de vista 'Plano de planta' en el que apoyarse."); return Autodesk.Revit.UI.Result.Cancelled; }

            var avisos    = new List<string>();
            var resultados = new List<string>();
            // The list from BuildLinkList adds one warning up front and is later passed to
            // LaminasISCommand.ApplyLinkVisibility for each new view.
            var errores   = LaminasISCommand.BuildLinkList(doc);
            if (errores.Count > 0) avisos.Add(LaminasISCommand.BuildLinkSummary(errores));
            // Only pipe curves are gathered here. They feed the hydraulic view depth, filtered per
            // level by reference level.
            var mep = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PipeCurves)
                .WhereElementIsNotElementType().OfType<MEPCurve>().ToList();
            // The progress total is trades times storeys, and each floor of each trade takes one
            // step at Avance.Paso.
            Avance.Abrir(uiapp, Titulo, especialidades.Count * caja.Count);

            using (var tr = new Transaction(doc, Titulo))
            {
                // The failure preprocessor must be attached before Start so that it covers every
                // change in this transaction.
                var fho = tr.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new SinAvisos());
                tr.SetFailureHandlingOptions(fho);
                tr.Start();
                foreach (var esp in especialidades)
                {
                    // This is read from the current viewports before ViewPruner.PruneCopies handles the
                    // earlier views with this prefix, so it still shows which sheets held them.
                    _propias = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().Where(v => doc.GetElement(v.ViewId) is View w && w.Name.StartsWith(esp.Prefijo, StringComparison.Ordinal))
                        .Select(v => v.SheetId).ToHashSet();
                    var idsPrevias = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                        .Where(v => !v.IsTemplate && v.Name.StartsWith(esp.Prefijo, StringComparison.Ordinal)).Select(v => v.Id).ToList();
                    ViewPruner.PruneCopies(doc, idsPrevias, resultados);
                    var generadas = new List<(PlantasArquitecturaCommand.LevelPlan piso, ViewPlan vista)>();
                    foreach (var p in caja)
                    {
                        Avance.Paso($"Piso {p.Nivel!.Name}…");
                        var z0 = p.Nivel!.ProjectElevation;
                        // The hydraulic trade gets its depth from ComputeViewDepth over the pipes
                        // that reference this level, and the other trades use their fixed Fondo of
                        // 0.40.
                        var fondo = esp.Clave == Resources.Messages.BYY()
                            ? LaminasISCommand.ComputeViewDepth(p.Nivel!, mep.Where(el => el.ReferenceLevel is { } referencia && referencia.Id == p.Nivel!.Id), esp.Fondo)
                            : esp.Fondo;
                        var elementos = esp.Categorias
                            .SelectMany(cat => new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements())
                            .Where(el =>
                            {
                                var bb = el.get_BoundingBox(null);
                                // An element is kept when its bounding box reaches above the view
                                // depth and starts below a fixed height over the level. Example:
                                // at z0 = 0 with fondo 0.40, a box whose top is at 0.40 × PiesPorMetro or
                                // lower is dropped. Elements with no bounding box are dropped too.
                                return bb is not null && bb.Max.Z > z0 + fondo * PiesPorMetro && bb.Min.Z < z0 + 9.842519685039369;
                            }).ToList();
                        // Walls and rooms come from the architectural plan, and the trade elements
                        // go in Extra. CropToContent later works on this model.
                        var modelo = new PlantasArquitecturaCommand.LevelPlan { Nivel = p.Nivel, Muros = p.Muros, Ambientes = p.Ambientes, Extra = elementos };
                        var vista = ViewPlan.Create(doc, viewFamily.Id, p.Nivel.Id);
                        // A view template would control range, detail level and display style, so
                        // it is removed before these are set by hand.
                        if (vista.ViewTemplateId != ElementId.InvalidElementId) vista.ViewTemplateId = ElementId.InvalidElementId;
                        vista.Name = ElevacionesCommand.UniqueViewName(doc, $"{esp.Prefijo}{p.Nivel!.Name}");
                        // Sin calco subyacente.
                        try { vista.get_Parameter(BuiltInParameter.VIEW_UNDERLAY_BOTTOM_ID)?.Set(ElementId.InvalidElementId); } catch { }
                        ConfigurarRango(vista, p.Nivel, esp, fondo);
                        vista.DetailLevel = ViewDetailLevel.Fine;
                        vista.DisplayStyle = DisplayStyle.HLR;
                        OcultarExcluidos(doc, vista, esp);
                        LaminasISCommand.ApplyLinkVisibility(doc, vista, errores);
                        modelo.Vista = vista; generadas.Add((modelo, vista));
                    }
                    // The document is regenerated between creating, cropping and scaling, so each
                    // step measures the geometry left by the one before it.
                    doc.Regenerate();

                    foreach (var (x, _) in generadas) PlantasArquitecturaCommand.CropToContent(doc, x);
                    doc.Regenerate();
                    // One scale is picked for all plans of the trade, together with the sheet
                    // frames (recuadros) that Laminas uses for the two slots.
                    var (escala, recuadros) = PlantasArquitecturaCommand.ChooseScale(generadas.Select(x => x.vista).ToList(), holgura);
                    foreach (var piso in generadas) piso.vista.Scale = escala;
                    doc.Regenerate();
                    // Without sheet placement, an empty list and zero counts stand in, so the
                    // summary below still builds.
                    var (hojas, reutilizadas, sobran) = f.LeerSiNo(Resources.Messages.BZF())
                        ? Laminas(doc, esp, generadas, escala, recuadros, resultados)
                        : (new List<ViewSheet>(), 0, 0);
                    var elementosVistos = generadas.Sum(x => ListaMateriales(doc, x.vista, esp).Sum(l => l.cuenta));
                    avisos.Add(esp.Nombre + ": " + generadas.Count + " plantas a 1:" + escala + " con " + elementosVistos + " elementos" +
                        (hojas.Count > 0 ? ". Planos activos: " + string.Join(", ", hojas.Select(h => h.SheetNumber)) + $". Se reutilizaron {reutilizadas} láminas existentes" + (sobran > 0 ? $"; sobran {sobran}." : ".") : "."));
                }
                // If the commit does not succeed, the report lists what ran and the command
                // returns Failed.
                if (tr.Commit() != TransactionStatus.Committed) { Informe.Mostrar(Titulo, "No se pudo guardar el flujo y no se modificó nada.", resultados); return Autodesk.Revit.UI.Result.Failed; }
            }
            if (ModoPrueba.Activo) ModoPrueba.Registrar("Plantas de instalaciones" + Environment.NewLine + string.Join(Environment.NewLine, avisos));
            Informe.Mostrar(Titulo, "Plantas de instalaciones generadas.", [.. avisos, .. resultados]);
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// False when the instance has no MEP model or no connectors, and true as soon as one
        /// connector is in the electrical domain.
        /// </summary>
        static bool EsPotencia(FamilyInstance e) => e.MEPModel?.ConnectorManager?.Connectors is { } cs
            && cs.Cast<Connector>().Any(c => c.Domain == Domain.DomainElectrical);

        /// <summary>Rango de vista: corte según la especialidad; plano inferior y profundidad al fondo indicado.</summary>
        static void ConfigurarRango(ViewPlan vista, Level nivel, Specialty esp, double fondo)
        {
            var rango = vista.GetViewRange();
            // All four planes use this level. Top is max(3.0, Corte + 0.1), cut is Corte, and
            // bottom and depth are both fondo. With Corte 0.90 and fondo 0.40 that gives 3.0,
            // 0.90, 0.40 and 0.40 before scaling by PiesPorMetro.
            foreach (var (plane, off) in new[]
            {
                (PlanViewPlane.TopClipPlane, Math.Max(3.0, esp.Corte + 0.1)),
                (PlanViewPlane.CutPlane, esp.Corte),
                (PlanViewPlane.BottomClipPlane, fondo),
                (PlanViewPlane.ViewDepthPlane, fondo),
            })
            {
                rango.SetLevelId(plane, nivel.Id);
                rango.SetOffset(plane, off * PiesPorMetro);
            }
            try { vista.SetViewRange(rango); } catch { }
        }

        /// <summary>Cuenta los elementos de la especialidad visibles en la vista, agrupados por tipo.</summary>
        static List<(string categoria, int cuenta)> ListaMateriales(Document doc, View vista, Specialty esp)
        {
            var conteo = new List<(string categoria, int cuenta)>();
            foreach (var category in esp.Categorias)
            {
                // The collector is scoped to the view, so only elements visible there are counted.
                // Keys are "family — type" for family symbols, otherwise the type name, otherwise
                // the element name.
                var grupos = new FilteredElementCollector(doc, vista.Id).OfCategory(category).WhereElementIsNotElementType().ToElements()
                    .GroupBy(e => { var t = doc.GetElement(e.GetTypeId()) as FamilySymbol; return t is null ? doc.GetElement(e.GetTypeId())?.Name ?? e.Name : t.FamilyName + " — " + t.Name; });
                conteo.AddRange(grupos.Select(g => (g.Key, g.Count())));
            }
            // The same key can show up once for each category. Laminas merges these by key.
            return conteo.OrderByDescending(l => l.cuenta).ToList();
        }

        static string ClaveHoja(Specialty esp) => Resources.Messages.bNp() + esp.Clave;

        /// <summary>Coloca las plantas de la especialidad en láminas, dos por lámina, con su leyenda y carátula.</summary>
        static (List<ViewSheet> hojas, int reutilizadas, int sobran) Laminas(Document doc, Specialty esp, List<(PlantasArquitecturaCommand.LevelPlan piso, ViewPlan vista)> vistas, int escala, (double xMm, double yMm, double anchoMm, double altoMm)[] recuadros, List<string> avisos)
        {
            var clave = ClaveHoja(esp);
            var hojas = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(h => !h.IsPlaceholder).ToList();
            // Matching sheets are sorted by sheet number with ordinal order, so reuse goes from
            // the lowest number up. Matching by name is only allowed for sheets in _propias.
            var laminas = hojas.Where(h => LaminaVolumetria.IsMatchingSheet(h, clave, _propias.Contains(h.Id) ? esp.Lamina : null, true))
                .OrderBy(h => h.SheetNumber, StringComparer.Ordinal).ToList();
            var normales = hojas.Where(h => LaminaVolumetria.IsManagedSheet(h, clave)).ToList();
            if (normales.Count > 0) avisos.Add(string.Concat(esp.Nombre, ": ", normales.Count, " planos se quedaron fuera porque su clave no sigue la numeración que busca el panel: ", string.Join(", ", normales.Select(h => h.SheetNumber)), ". Revísalos con Ubicar planos."));
            // Counts the sheets that carry the trade's sheet name but are neither matched nor
            // managed, and reports them without touching them.
            var total = hojas.Count(h => h.Name == esp.Lamina) - laminas.Count(h => h.Name == esp.Lamina) - normales.Count(h => h.Name == esp.Lamina);
            if (total > 0) avisos.Add(string.Format(Resources.Messages.bNR(), esp.Nombre, total, esp.Lamina));
            // Two plans per sheet, rounded up, so 5 plans need 3 sheets. Extra matching sheets are
            // only reported, never deleted.
            var necesita = (vistas.Count + 1) / 2;
            var sobran = Math.Max(0, laminas.Count - necesita);
            if (sobran > 0) avisos.Add(esp.Nombre + $": sobran {sobran} láminas de esta especialidad (abajo quedan {string.Join(", ", laminas.Skip(necesita).Select(h => h.SheetNumber))}). Si no las usas, bórralas antes de entregar.");

            var idsPrevias = new HashSet<ElementId>(laminas.Select(h => h.Id));
            // Numbers of all sheets that will not be reused, compared without regard to case. They
            // are used only to explain why the planned number was not taken.
            var usados = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(h => !idsPrevias.Contains(h.Id)).Select(h => h.SheetNumber).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var vista_f = new List<ViewSheet>();
            for (var i = 0; i < necesita; i++)
            {
                ViewSheet h;
                // Existing matching sheets are reused in order, and a new sheet is created only
                // after they run out.
                if (i < laminas.Count) { h = laminas[i]; }
                else
                {
                    var numero = string.Format(Resources.Messages.bNS(), esp.Codigo, i + 1);
                    var libre = Tablas.NumeroLibre(doc, esp.Codigo + Resources.Messages.WW(), 1);
                    h = Ubicacion.LaminaVolumetria.CreateSheet(doc, libre);
                    h.Name = esp.Lamina;
                    // A warning is added when no free number was found or the created sheet got a
                    // different number. Otherwise it warns only when the planned number was
                    // already taken.
                    if (libre is null || h.SheetNumber != libre) avisos.Add(esp.Nombre + ": no quedan números libres en la serie " + esp.Codigo + "; en lugar de " + esp.Codigo + "1 la lámina técnica quedó en " + h.SheetNumber + ".");
                    else if (libre != numero && usados.Contains(numero)) avisos.Add($"{esp.Nombre}: el número previsto ({numero}) ya está en uso; la lámina técnica quedó en {libre}.");
                }
                // Tagging and then clearing means a reused sheet is redrawn from scratch, and the
                // next run finds it by its tag.
                LaminaVolumetria.StoreSheetTag(h, clave);
                LaminaVolumetria.ClearSheetContents(doc, h);
                var L = new LaminaVolumetria.SheetDrawer(doc, h);
                L.DrawRectangle(Mg, Mg, W - Mg, H - Mg);             // encuadre
                L.DrawRectangle(12, 12, W - 12, H - 12);             // orla del interior
                L.DrawLine(Xc, 12, Xc, H - 12);                      // división con pliego técnico
                // This horizontal line closes the bottom-right box from y = 12 to 120, the same
                // box later given to DrawTitleBlock.
                L.DrawLine(Xc, 120, W - 12, 120);

                var marcasPlanta = new Dictionary<string, int>();
                // Slot k on sheet i holds plan 2i + k, so an odd plan count leaves one plan on the
                // last sheet.
                for (var k = 0; k < 2 && 2 * i + k < vistas.Count; k++)
                {
                    var (p, vp) = vistas[2 * i + k];
                    var (xRec, yRec, ancho, _) = recuadros[k];
                    var vpVolat = Ubicacion.LaminaVolumetria.PlaceViewport(doc, h, vp, new XYZ((xRec + ancho) / 2 * Mm, (yRec + recuadros[k].altoMm) / 2 * Mm, 0));
                    var xPng = xRec + 4.0; var yPng = yRec - Mg;            // la marca se pone debajo del recuadro, fuera del encuadre
                    var outline = vpVolat?.GetBoxOutline();
                    // When the viewport has an outline, the mark moves to its lower-left corner,
                    // converted back to millimetres, 12 mm below it but never lower than yRec −
                    // Mg.
                    if (outline is not null) { xPng = Math.Max(xRec, outline.MinimumPoint.X / Mm) + 4.0; yPng = Math.Max(yRec - Mg, outline.MinimumPoint.Y / Mm - 12.0); }
                    L.DrawCircle(xPng + 5, yPng, 5);
                    // The mark shows the plan's number across all sheets, starting at 1. Sheet i =
                    // 1, slot k = 0 shows 3.
                    L.DrawText(xPng + 3.2, yPng + 2.4, (2 * i + k + 1).ToString(CultureInfo.InvariantCulture), 4, true);
                    L.DrawText(xPng + 13, yPng + 5.5, esp.Lamina + " — " + p.Nivel!.Name.ToUpper(Es), 4.2, true);
                    L.DrawLine(xPng + 13, yPng - 1, xPng + 160, yPng - 1); L.DrawText(xPng + 13, yPng - 2.5, "Escala: 1:" + escala.ToString("#,##0", Es), 2.6, false);

                    // Counts from both plans on the sheet are added up by type for the legend.
                    foreach (var fuente in ListaMateriales(doc, vp, esp))
                    {
                        marcasPlanta.TryGetValue(fuente.categoria, out var viejo);
                        marcasPlanta[fuente.categoria] = viejo + fuente.cuenta;
                    }
                }
                // The legend column starts just right of Xc and runs down from the top. Each type
                // row drops 4.4 mm.
                var xb = 628.0; var yb = 570.0;
                L.DrawText(xb, yb, "Marcas de obra en planta", 3.2, true); yb -= 8;
                // At most 28 types are listed, the largest counts first, with names cut to 48
                // characters and counts placed 185 mm to the right.
                foreach (var marca in marcasPlanta.OrderByDescending(m => m.Value).Take(28))
                { L.DrawText(xb, yb, Ubicacion.LaminaVolumetria.TruncateText(marca.Key, 48), 2.2, false); L.DrawText(xb + 185, yb, marca.Value.ToString(Es), 2.2, false); yb -= 4.4; }
                yb -= 6;
                L.DrawText(xb, yb, "Ingenierías que aparecen marcadas", 3.5, true); yb -= 8;
                foreach (var t in new[] { "AC — aire acondicionado o sistema contraincendio.",
                    "TV — TVCD / telefonía / cómputo.",
                    esp.Clave == Resources.Messages.BYY() ? "HS — hidrosanitaria o contraincendio." : "EE — eléctrica o extintores en ausencia de sistema contraincendio.",
                    "VA — proyecto de hidráulica o contraincendio.", "DS — cuando existe el colector en el plano." })
                { L.DrawText(xb, yb, t, 2.5, false); yb -= 5; }
                // The title block fills the box bounded by Xc, W − 12, 12 and 120.
                LaminaVolumetria.DrawTitleBlock(L, Xc, W - 12, 12, 120, ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Name), esp.Lamina, ElevacionesCommand.CleanProjectInfo(doc.ProjectInformation?.Address),
                    "Escala: 1:" + escala.ToString(CultureInfo.InvariantCulture), h.SheetNumber);
                vista_f.Add(h);
            }
            // The reused count is the smaller of the matching sheets found and the sheets needed.
            return (vista_f, Math.Min(laminas.Count, necesita), sobran);
        }
    }
}
