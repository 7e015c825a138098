/*
 * Builds construction-document drawings for stairs inside one manual Revit transaction. It
 * collects the selected stairs, or all of them, and develops each into a StairEntry of numbered
 * flights. It then asks the designer for scale, format and output options and creates one view per
 * group of identical flights: a section view for a straight flight and a drafting view for a
 * curved one, optionally preceded by a copied plan of the stair. Those views are placed on sheets
 * and labelled. Warnings go into one shared list and are shown with a summary at the end, so one
 * failing stair or flight never stops the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;
using Messages = Resources.Messages;

namespace MelteLor.Documentacion
{
    /// <summary>
    /// Lámina de escaleras: corta los tramos rectos, dibuja los curvos, agrupa los tramos típicos y
    /// coloca las vistas resultantes en planos.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public partial class LaminaEscalerasCommand : ComandoSeguro
    {
        private const string Titulo = "Lámina de escaleras";

        private const string Prefijo = "PB Escalera ";

        private const string NombreLamina = "DETALLE DE ESCALERAS";

        internal const string ClaveLamina = "LaminaEscaleras";

        private const string PrefijoNumero = "E-ES";

        private const string PrefijoEncofrado = "PB Encofrado ";

        private const string TipoNotaPlanta = "MelteLor - Nota de escalera";
        private const string TipoCotaPeldano = "MelteLor - Cota de peldaño";
        private const string TipoNivel2 = "MelteLor - Nivel de peldaño";
        private const string TipoNivel3 = "MelteLor - Nivel de peldaño (0.000)";
        /// <summary>
        /// Revit stores lengths internally in feet, so these two factors convert metres and
        /// millimetres to feet (1 / 0.3048 and 1 / 304.8).
        /// </summary>
        private const double FeetPerMeter = 3.280839895013123;
        private const double MillimetersToFeet = 0.0032808398950131233;
        /// <summary>
        /// 841 × 594 mm are the ISO A1 sheet dimensions in landscape; Margin and DividerX are in
        /// the same millimetre units.
        /// </summary>
        private const double SheetWidthMm = 841.0;
        private const double SheetHeightMm = 594.0;
        private const double Margin = 10.0;
        private const double DividerX = 620.0;
        private const double TituloMm = 14.0;
        private const double LineaNotaMm = 4.2;

        private const string EstiloCorte = "MelteLor - Corte de escalera";
        private const string EstiloAcero = "MelteLor - Acero de escalera";

        /// <summary>
        /// The framework entry point only hands the UIApplication to the public overload, which can
        /// also be called directly with an application.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return Ejecutar(commandData.Application, ref message);
        }

        /// <summary>
        /// Entrada del comando: pide las opciones al diseñador, genera las vistas y los planos y
        /// muestra un informe con el resultado.
        /// </summary>
        public Result Ejecutar(UIApplication app, ref string message)
        {
            // The licence check runs before any document access, so a refused command returns
            // Cancelled without touching the model.
            if (!LicenseGate.IsCommandAllowed(app, GetType(), true))
            {
                return Result.Cancelled;
            }

            // Family documents cannot hold stairs, levels or sheets, so they are rejected along
            // with a missing document, and Failed is returned with a message.
            Document doc = ModoPrueba.Documento(app);
            if (doc == null || doc.IsFamilyDocument)
            {
                message = Messages.Cancelled();
                return Result.Failed;
            }

            List<Stairs> escaleras = CollectSelectedStairs(doc, app.ActiveUIDocument, out bool seleccion);
            if (escaleras.Count == 0)
            {
                Aviso.Mostrar(Messages.TituloLamina(), Messages.AdvSelEscalera());
                return Result.Cancelled;
            }

            List<Level> niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(nivel => nivel.Elevation).ToList();
            if (niveles.Count == 0)
            {
                Aviso.Mostrar(Messages.TituloLamina(), Messages.NoHayNiveles());
                return Result.Cancelled;
            }

            // Straight flights are cut with a section view, so a section ViewFamilyType is
            // mandatory; any section type is accepted.
            ViewFamilyType tipoSeccion =
                new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(tipo => tipo.ViewFamily == ViewFamily.Section);
            if (tipoSeccion == null)
            {
                Aviso.Mostrar(Messages.TituloLamina(), Messages.NoHayTipoSeccion());
                return Result.Cancelled;
            }

            // cotaFaena is the offset between project elevation and level elevation of the lowest
            // level. For example, ProjectElevation 10 ft and Elevation 0 ft give 10 ft, which
            // every view builder receives to report elevations consistently.
            Level nivelInferior = niveles.OrderBy(nivel => nivel.ProjectElevation).First();
            double cotaFaena = nivelInferior.ProjectElevation - nivelInferior.Elevation;
            List<string> avisos = new List<string>();
            // Rebar is grouped by host once here and shared by every BuildStairData call, so the
            // model is scanned a single time rather than per stair.
            Dictionary<ElementId, List<Element>> armaduraPorHost = RebarPositionTools.GroupRebarsByHost(doc);

            List<StairEntry> desarrollos = new List<StairEntry>();
            // The ordinal advances only when a stair is actually developed, so stair numbers stay
            // consecutive even when some stairs are skipped or throw.
            int ordinal = 1;
            // Ordering by lowest Z, then X, then Y numbers stairs bottom-up and gives a stable
            // order between runs on the same model.
            foreach (Stairs escalera in escaleras.OrderBy(GetStairsMinZ)
                .ThenBy(GetStairsMinX).ThenBy(GetStairsMinY))
            {
                try
                {
                    StairEntry desarrollo = BuildStairData(doc, escalera, ordinal, armaduraPorHost, avisos);
                    if (desarrollo != null)
                    {
                        desarrollos.Add(desarrollo);
                        ordinal++;
                    }
                }
                catch (Exception ex)
                {
                    // An exception from one stair becomes a warning with the stair id and the loop
                    // continues with the rest.
                    avisos.Add(string.Format(Messages.EscaleraNoDesarrollada(),
                        escalera.Id.Value, ex.Message));
                }
            }

            if (desarrollos.Count == 0 || desarrollos.All(d => d.Tramos.Count == 0))
            {
                Informe.Mostrar(Messages.TituloLamina(), Messages.NoHayEscalera(), avisos);
                return Result.Cancelled;
            }

            int tramosTotales = desarrollos.Sum(d => d.Tramos.Count);
            int tramosCurvos = desarrollos.Sum(d => d.Tramos.Count(t => t.Curvo));
            // The drafting view type is only looked up when curved flights exist; if it stays
            // null, curved flights are later skipped with a warning.
            ViewFamilyType tipoDibujo = tramosCurvos == 0 ? null
                : new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(tipo => tipo.ViewFamily == ViewFamily.Drafting);

            Formulario form = new Formulario(
                Messages.TituloLamina(),
                Formulario.Pluralize(desarrollos.Count, Messages.EscaleraSingular(), Messages.EscaleraPlural())
                + Messages.Separador() + Formulario.Pluralize(tramosTotales, Messages.TramoSingular(), Messages.TramoPlural())
                + Messages.ResumenLamina()
                + (seleccion ? Messages.ResumenSeleccion() : Messages.ResumenTodas())
                + (tramosCurvos > 0 ? string.Format(Messages.ResumenCurvos(), tramosCurvos) : Messages.Vacio())
                + Messages.ResumenCierre());
            form.BotonAceptar = Messages.BotonCrear();
            form.Opcion(Messages.Escala(), Messages.EscalaAyuda(),
                new[] {Messages.E125(), Messages.E120(), Messages.E150()}, 0, true);
            form.Opcion(Messages.FormatoDeLaLamina(), Messages.FormatoDeLaLaminaAyuda(),
                new[] {Messages.A3(), Messages.A2()}, 0, true);
            form.SiNo(Messages.Empaquetar(), Messages.EmpaquetarAyuda(), true);
            form.SiNo(Messages.CrearPlanos(), Messages.CrearPlanosAyuda(), true);
            form.SiNo(Messages.EtiquetarLaminas(), Messages.EtiquetarLaminasAyuda(), true);
            form.SiNo(Messages.CopiarPlantasDelModeloArquitectonico(),
                Messages.CopiarPlantasAyuda(),
                false);
            if (!form.Mostrar(app))
            {
                return Result.Cancelled;
            }

            // Option index maps to the scale denominator: 0 gives 1:25, 1 gives 1:20 and 2 gives
            // 1:50. The clamp keeps an out-of-range index from indexing past the array.
            int escala = new[] {25, 20, 50}[ValueHelpers.Clamp(form.LeerOpcion(Messages.Escala()), 0, 2)];
            // legibles is true only when the first format option is chosen.
            bool legibles = form.LeerOpcion(Messages.FormatoDeLaLamina()) == 0;
            bool empaquetar = form.LeerSiNo(Messages.Empaquetar());
            bool crearPlanos = form.LeerSiNo(Messages.CrearPlanos());
            // Labels need sheets to sit on, so labelling is forced off when sheets are not being
            // created, and the next check tells the designer why.
            bool etiquetar = form.LeerSiNo(Messages.EtiquetarLaminas()) & crearPlanos;
            bool copiarPlantas = form.LeerSiNo(Messages.CopiarPlantasDelModeloArquitectonico());
            if (form.LeerSiNo(Messages.EtiquetarLaminas()) && !crearPlanos)
            {
                avisos.Add(Messages.AdvEtiquetasSinPlanos());
            }
            // Plan copies prefer a floor-plan type and fall back to a structural-plan type; the
            // lookup is skipped when copies were not requested.
            ViewFamilyType tipoPlanta = copiarPlantas
                ? new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .Where(tipo => tipo.ViewFamily == ViewFamily.FloorPlan
                        || tipo.ViewFamily == ViewFamily.StructuralPlan)
                    .OrderBy(tipo => tipo.ViewFamily == ViewFamily.FloorPlan ? 0 : 1).FirstOrDefault()
                : null;
            // The discipline value is passed to every view and sheet builder, and
            // disciplinaConocida records whether the project actually defined it, for the final
            // report.
            string disciplinaPlano = ReadProjectParameter(doc, out bool disciplinaConocida);

            DrawingCounts conteo = new DrawingCounts();
            List<DetailViewResult> laminas = new List<DetailViewResult>();
            List<ViewSheet> planos = new List<ViewSheet>();
            DimensionOutcome cotas = new DimensionOutcome();
            int etiquetas = 0;
            // Everything from deleting old views to placing labels happens in this one
            // transaction, so either all of it commits or none of it does.
            using (Transaction trans = new Transaction(doc, Messages.TransaccionLamina()))
            {
                FailureHandlingOptions falla = trans.GetFailureHandlingOptions();
                // The failures preprocessor must be installed before Start for it to apply to
                // failures raised during this transaction.
                falla.SetFailuresPreprocessor(new SinAvisos());
                trans.SetFailureHandlingOptions(falla);
                trans.Start();

                // Previous views are removed before any new ones are created.
                DeleteOldViews(doc, avisos);
                foreach (StairEntry desarrollo in desarrollos)
                {
                    if (copiarPlantas)
                    {
                        if (tipoPlanta == null)
                        {
                            if (conteo.Planta == 0)
                            {
                                avisos.Add(Messages.SinTipoPlanta());
                            }
                        }
                        else
                        {
                            try
                            {
                                // The plan copy is added to laminas like any other view, so it is
                                // placed on sheets with the flight drawings.
                                DetailViewResult copia = CreateStairSectionView(
                                    doc, tipoPlanta, desarrollo, niveles);
                                if (copia != null)
                                {
                                    laminas.Add(copia);
                                    conteo.Planta++;
                                }
                            }
                            catch (Exception ex)
                            {
                                avisos.Add(desarrollo.Nombre + Messages.PlanCopiado() + ex.Message
                                    + Messages.ElDisenadorPuedeGenerarla());
                            }
                        }
                    }
                    // Flights with the same GetRunKey tuple share a single drawing. Groups are
                    // processed in order of their lowest flight number, so drawings follow the
                    // stair's own numbering.
                    foreach (IGrouping<(int, int, double, double, double), StairFlight> grupo in
                        desarrollo.Tramos.GroupBy(GetRunKey).OrderBy(g => g.Min(t => t.Numero)))
                    {
                        List<StairFlight> ocurrencias = grupo.OrderBy(t => t.Numero).ToList();
                        // The representative flight is the occurrence with the most rebar, ties
                        // going to the lowest number. For example, flights 2 and 5 with 12 and 12
                        // bars give flight 2; with 8 and 12 they give flight 5.
                        StairFlight tramo = ocurrencias
                            .OrderByDescending(GetRebarCount).ThenBy(t => t.Numero).First();
                        if (tramo.Curvo)
                        {
                            if (tipoDibujo == null)
                            {
                                avisos.Add(desarrollo.Nombre + Messages.Separador()
                                    + FormatOrdinal(tramo.Numero) + Messages.SinTipoCorteCurvo());
                            }
                            else
                            {
                                try
                                {
                                    // A curved flight cannot be cut by a straight section, so it
                                    // is drawn in a drafting view and counted both as a cut and as
                                    // a developed flight.
                                    DetailViewResult detalle = CreateDetailView(
                                        doc, tipoDibujo, tramo, escala, cotaFaena, empaquetar, crearPlanos,
                                        disciplinaPlano, conteo, avisos);
                                    if (detalle != null)
                                    {
                                        laminas.Add(detalle);
                                        conteo.Cortes++;
                                        conteo.Desarrollados++;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    avisos.Add(desarrollo.Nombre + Messages.Separador()
                                        + FormatOrdinal(tramo.Numero) + Messages.ErrorTramoCurvo()
                                        + ex.Message + Messages.ElDisenadorPuedeGenerarla());
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                // The straight-flight builder receives every occurrence of the
                                // group, and a group of more than one is counted as a typical
                                // flight.
                                DetailViewResult laminaDesarrollada = CreateSheetView(
                                    doc, tipoSeccion, tramo, ocurrencias, escala, cotaFaena, legibles,
                                    empaquetar, crearPlanos, disciplinaPlano, cotas, conteo, avisos);
                                if (laminaDesarrollada != null)
                                {
                                    laminas.Add(laminaDesarrollada);
                                    conteo.Cortes++;
                                    if (ocurrencias.Count > 1)
                                    {
                                        conteo.Tipicos++;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                avisos.Add(desarrollo.Nombre + Messages.Separador()
                                    + FormatOrdinal(tramo.Numero) + Messages.ErrorTramoRecto()
                                    + ex.Message + Messages.ElDisenadorPuedeGenerarla());
                            }
                        }
                    }
                }

                // Sheets are only built when requested and when at least one view exists.
                if (crearPlanos && laminas.Count > 0)
                {
                    planos = CreateStairSheets(doc, laminas, disciplinaPlano, disciplinaConocida, avisos);
                }
                // DeleteSheetsFrom runs even when no sheets were created, with a count of zero.
                DeleteSheetsFrom(doc, planos.Count);
                // Labels are placed only when sheets exist; they use the stair entries and the
                // created views together.
                if (etiquetar && planos.Count > 0)
                {
                    etiquetas = PlaceStairLabels(doc, desarrollos, laminas, avisos);
                }

                // A failed commit rolls everything back, so only the warnings are reported and the
                // command fails.
                if (trans.Commit() != TransactionStatus.Committed)
                {
                    Informe.Mostrar(Messages.TituloLamina(), Messages.AdvNoCompleta(), avisos);
                    return Result.Failed;
                }
            }

            // No cut means no drawing was produced, so the command reports failure even though the
            // transaction has already committed; plan copies and deletions stay in the model.
            if (conteo.Cortes == 0)
            {
                if (ModoPrueba.Activo)
                {
                    ModoPrueba.Registrar(Messages.AdvSinCortes() + string.Join(Messages.SeparadorAvisos(), avisos));
                }
                Informe.Mostrar(Messages.TituloLamina(), Messages.AdvNoGeneraLamina(), avisos);
                return Result.Failed;
            }

            // The number of distinct stairs is taken from the created views, so a stair whose
            // flights all failed is not counted.
            int distintas = laminas.Select(c => c.Info).Distinct().Count();
            List<string> resumen = new List<string>();
            resumen.Add(string.Format(Messages.LaminaAEscalaCreada(), distintas, conteo.Cortes, escala)
                + (conteo.Tipicos > 0 ? string.Format(Messages.TipicosCreados(), conteo.Tipicos)
                    : Messages.Vacio())
                + (conteo.Desarrollados > 0 ? string.Format(Messages.DesarrolladosCreados(), conteo.Desarrollados)
                    : Messages.Vacio())
                + (conteo.Planta > 0 ? string.Format(Messages.PlantasCopiadas(), conteo.Planta)
                    : Messages.Vacio())
                + Messages.LaminasEnPlanos()
                + (planos.Count > 0
                    ? string.Join(Messages.Coma(), planos.Select(h => h.SheetNumber))
                    : Messages.SinPlanos()));
            // The first figure is the total of the two annotation counts. For example, 6 spot
            // annotations and 4 text notes report 10, 6 and 4.
            resumen.Add(string.Format(Messages.CotasAgregadas(),
                conteo.Spot + conteo.Texto, conteo.Spot, conteo.Texto)
                + (conteo.Cotas > 0 ? string.Format(Messages.CotasCorregidas(), conteo.Cotas)
                    : Messages.Vacio()));
            resumen.Add(string.Format(Messages.GruposInformacion(), conteo.Grupos)
                + (desarrollos.All(IsRebarCountZero)
                    ? Messages.SinArmadura() : Messages.ConArmadura()));
            resumen.Add(Messages.ParametroProyecto() + (disciplinaConocida
                ? disciplinaPlano + Messages.ParametroDefinido()
                : Messages.ParametroNoDefinido()));
            if (etiquetar && planos.Count > 0)
            {
                resumen.Add(string.Format(Messages.EtiquetasColocadas(), etiquetas));
            }
            // The dimension remark only applies to the first format option, together with the
            // builder's reason.
            if (legibles && cotas.Sirven == false)
            {
                resumen.Add(Messages.CotasNoSirven() + cotas.Motivo);
            }
            if (legibles && conteo.Desarrollados > 0)
            {
                resumen.Add(Messages.RevisarDesarrollados());
            }
            if (seleccion)
            {
                resumen.Add(Messages.SoloSeleccion());
            }
            if (ModoPrueba.Activo)
            {
                ModoPrueba.Registrar(Messages.ResultadoPrueba() + string.Join(Messages.SaltoLinea(), resumen)
                    + (avisos.Count > 0 ? Messages.SaltoLinea() + string.Join(Messages.SeparadorAvisos(), avisos)
                        : Messages.Vacio()));
            }
            Informe.Mostrar(Messages.TituloLamina(), Messages.VistasCreadas(), resumen.Concat(avisos));
            if (!ModoPrueba.Activo)
            {
                try
                {
                    // After the report, the first sheet is opened, or the first created view if no
                    // sheets were made. laminas is never empty here because at least one cut
                    // exists. Any failure to switch views is ignored, since the work is already
                    // committed.
                    app.ActiveUIDocument.ActiveView = planos.FirstOrDefault() ?? laminas.First().View;
                }
                catch (Exception)
                {
                }
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Escaleras seleccionadas (también a través de las armaduras que alojan) o, sin selección,
        /// todas las del modelo; solo las que tienen tramos.
        /// </summary>
        private static List<Stairs> CollectSelectedStairs(Document doc, UIDocument uidoc, out bool seleccion)
        {
            // In test mode the selection comes from ModoPrueba; otherwise it comes from the active
            // UI document, and only when that document is the one being processed.
            List<ElementId> ids = new List<ElementId>();
            if (ModoPrueba.Activo)
            {
                ids.AddRange(ModoPrueba.Seleccion ?? new List<ElementId>());
            }
            else if (uidoc != null && uidoc.Document.Equals(doc))
            {
                ids.AddRange(uidoc.Selection.GetElementIds());
            }

            List<Stairs> escaleras = new List<Stairs>();
            HashSet<ElementId> vistas = new HashSet<ElementId>();
            foreach (ElementId id in ids)
            {
                Element elemento = doc.GetElement(id);
                // A selected rebar stands for its host, so picking reinforcement selects the stair
                // that holds it; other elements are resolved directly.
                Stairs escalera = elemento is Rebar armadura ? ResolveStairs(doc.GetElement(armadura.GetHostId()))
                    : ResolveStairs(elemento);
                // The HashSet drops duplicates, so several picked parts or bars of one stair yield
                // that stair once.
                if (escalera != null && vistas.Add(escalera.Id))
                {
                    escaleras.Add(escalera);
                }
            }
            // seleccion is true only when at least one selected element resolved to a stair;
            // otherwise every stair in the model is used.
            seleccion = escaleras.Count > 0;

            if (escaleras.Count == 0)
            {
                escaleras = new FilteredElementCollector(doc).OfClass(typeof(Stairs)).Cast<Stairs>().ToList();
            }
            // Stairs without runs are dropped after the fallback decision. So if every selected
            // stair lacks runs, the result is empty rather than all stairs, and the caller warns.
            return escaleras.Where(e => e.GetStairsRuns().Count > 0).ToList();
        }

        /// <summary>Falso si algún tramo de la escalera es de un tipo excluido por su nombre.</summary>
        private static bool HasOnlyAllowedRuns(Document doc, Stairs escalera)
        {
            foreach (ElementId idTramo in escalera.GetStairsRuns())
            {
                // A missing run or type yields Messages.Vacio instead of throwing, so such a run
                // is judged only by that fallback name.
                string nombreTipo = doc.GetElement(doc.GetElement(idTramo)?.GetTypeId() ?? ElementId.InvalidElementId)
                    ?.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME)?.AsString() ?? Messages.Vacio();
                // The type name is lower-cased before the comparison with the excluded marker; the
                // marker itself is not lower-cased here.
                if (nombreTipo.ToLowerInvariant().Contains(Messages.TipoTramoExcluido()))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the element's solids, by default at fine detail level. Any exception during
        /// extraction is swallowed and the solids gathered so far are returned, possibly none.
        /// </summary>
        private static List<Solid> GetSolids(Element elemento, Options opciones = null)
        {
            List<Solid> solidos = new List<Solid>();
            try
            {
                Options opcionesGeometria = opciones;
                if (opciones == null)
                {
                    opcionesGeometria = new Options();
                    opcionesGeometria.DetailLevel = ViewDetailLevel.Fine;
                }
                SolidCollector colector = new SolidCollector { res = solidos };
                CollectSolids(elemento.get_Geometry(opcionesGeometria), ref colector);
            }
            catch (Exception)
            {
            }
            return solidos;
        }

        private static List<XYZ> GetEdgePoints(IEnumerable<Solid> solidos)
        {
            // Every edge is tessellated and the points are flattened into one list. Tessellation
            // includes each edge's end points, so a vertex shared by several edges appears several
            // times.
            return solidos.SelectMany(solido => solido.Edges.Cast<Edge>())
                .SelectMany(arista => arista.Tessellate()).ToList();
        }
    }
}
