/*
 * Collects the lighting fixtures and receptacles in scope and keeps those with a circuit-capable
 * electrical connector. It then finds a panel, offering to load and place one when none has
 * electrical connectors. Room outlines, outlet points and panels go to PlannerDialog together with
 * BuildGroupEntries, so the dialog can re-run the grouping for any options it shows; once it
 * returns, the chosen options are grouped again for real. Grouping walks rooms nearest-next from
 * the panel and cuts each category into batches capped at a maximum. One transaction releases the
 * planned devices' old power circuits, creates new ones, attaches them to the panel, names them
 * after their rooms, and can wire and colour them; a report then lists the circuits and every
 * warning collected along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;
using Messages = Resources.Messages;

namespace MelteLor.Electricas
{
    /// <summary>
    /// Agrupa las salidas eléctricas (luminarias y tomas) sin circuito en circuitos de fuerza,
    /// recorriendo los ambientes desde el tablero elegido; los conecta a ese tablero y,
    /// si se pide, traza el cableado y colorea cada circuito en la vista.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CircuitosTableroCommand : ComandoSeguro
    {
        private const string Titulo = "Circuitos y tablero";
        /// <summary>
        /// Returns Cancelled whenever the user backs out or there is nothing to do, Failed only
        /// without an active document or when the transaction does not commit, and Succeeded after
        /// the report is shown.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!global::App.Icons.LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;

            var uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null) { message = Messages.SinDocumento(); return Result.Failed; }
            var doc = uidoc.Document;

            // A panel here is an equipment instance whose MEP model is ElectricalEquipment; the
            // list is narrowed further to those with an electrical-domain connector.
            var tableros = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment).WhereElementIsNotElementType()
                .OfType<FamilyInstance>()
                .Where(f => f.MEPModel is ElectricalEquipment)
                .Cast<Element>().ToList();
            // alcance receives a label for the scope that was used (selection, level, view or
            // whole model), which appears in the dialog summary.
            var salidas = ObtenerSalidas(uidoc, out var alcance);
            // Las tomas ya conectadas no se tocan: solo se reparten las que quedan sin circuito.
            var conectadas = salidas.Where(f => !HasAnyConnector(f)).ToList();
            // The split is made by HasAnyConnector: only devices with at least one circuit-capable
            // connector go on to planning, and the others are only reported.
            salidas = salidas.Where(HasAnyConnector).ToList();
            // At most six distinct family names, each in quotes, are kept for the messages about
            // devices set aside.
            var nombresConectadas = string.Join(Messages.SeparadorLista(), conectadas
                .Select(f => Messages.ComillaApertura() + f.Symbol.FamilyName + Messages.ComillaCierre())
                .Distinct().Take(6));
            tableros = tableros.Where(t => HasElectricalConnectors((FamilyInstance)t)).ToList();

            if (tableros.Count == 0)
            {
                var etiquetados = new List<string>();
                // etiquetados collects the loader's messages, which are shown to the user if the
                // panel symbol still cannot be found.
                ElectricalFamilyLoader.LoadFamilies(doc, new[] { Messages.TableroFamilia() }, etiquetados);
                var tipoTablero = ElectricalFamilyLoader.FindFamilySymbol(doc, Messages.TableroFamilia());
                // Interactive placement happens only when the symbol exists and ModoPrueba.Activo
                // is false. Cancelling placement is swallowed, and panels are collected again,
                // this time filtered only by electrical connectors.
                if (tipoTablero != null && !ModoPrueba.Activo)
                {
                    TaskDialog.Show(Messages.TituloCircuitos(), Messages.ColoqueTablero());
                    try { uidoc.PromptForFamilyInstancePlacement(tipoTablero); }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                    tableros = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_ElectricalEquipment).WhereElementIsNotElementType()
                        .OfType<FamilyInstance>()
                        .Where(HasElectricalConnectors)
                        .Cast<Element>().ToList();
                }
                if (tableros.Count == 0)
                {
                    // The hint depends on the symbol: ask the user to place it if it loaded,
                    // otherwise show the loader's messages.
                    Aviso.Mostrar(Messages.TituloCircuitos(), Messages.RequiereTablero() + (tipoTablero != null ? Messages.ColoqueTableroIndicacion() : string.Join(Messages.Separador(), etiquetados)));
                    return Result.Cancelled;
                }
            }
            if (salidas.Count == 0)
            {
                // The message differs depending on whether some devices were set aside or none
                // were found at all.
                Aviso.Mostrar(Messages.TituloCircuitos(), conectadas.Count > 0
                    ? string.Format(
                        Messages.YaConectadosFormat(),
                        conectadas.Count, nombresConectadas)
                      + Messages.YaConectadosSufijo()
                    : Messages.SinSalidas());
                return Result.Cancelled;
            }

            // Rooms are deduplicated by id so each outline is built once. Devices outside any room
            // are still planned; they just contribute no outline.
            var ambientes = salidas.Select(f => GetRoomOf(doc, f)).Where(r => r != null).Cast<Room>()
                .GroupBy(r => r.Id.Value).Select(g => g.First()).ToList();

            var cuartos = new List<RoomPlanData>();
            foreach (var ambiente in ambientes)
            {
                try
                {
                    // A room whose boundary throws is skipped silently, so one bad outline does
                    // not stop the preview.
                    var def = RoomBoundary.Create(doc, ambiente);
                    if (def != null) cuartos.Add(SalidasPorAmbienteCommand.ToRoomData(def));
                }
                catch { }
            }

            // Each outlet's index in puntos equals its index in salidas; indice relies on this to
            // translate element ids into dialog indices.
            var puntos = salidas.Select(f =>
            {
                var p = Posicion(f);
                return new Outlet { PositionX = p.X, PositionY = p.Y, EsLuz = EsLuminaria(f) };
            }).ToList();

            var tabNombres = tableros.Select(ObtenerNombre).ToList();
            var tabsCuadro = tableros.Select((t, i) =>
            {
                // Panels that are not point-located are drawn at the origin.
                var p = (t.Location as LocationPoint)?.Point ?? XYZ.Zero;
                return new Board { Nombre = tabNombres[i], PositionX = p.X, PositionY = p.Y };
            }).ToList();

            var indice = salidas.Select((f, i) => new { f, i })
                .ToDictionary(x => x.f.Id.Value, x => x.i);

            // IndexOf returns -1 for an unknown name, and Math.Max turns that into 0, so an
            // unmatched name falls back to the first panel. A duplicated name always resolves to
            // its first occurrence.
            FamilyInstance FindPanelByName(string nombre)
            {
                return (FamilyInstance)tableros[Math.Max(0, tabNombres.IndexOf(nombre))];
            }

            // With Rehacer off, only devices that currently have no power circuit are candidates.
            // Lights are grouped before receptacles, each with its own cap, and each cap is forced
            // to at least 1.
            List<(BuiltInCategory Categoria, string Tipo, List<FamilyInstance> Salidas)> BuildGroups(PlanOptions opciones)
            {
                var origen = (FindPanelByName(opciones.Tablero).Location as LocationPoint)?.Point ?? XYZ.Zero;
                var candidatas = salidas.Where(f => opciones.Rehacer || CircuitosDe(f).Count == 0).ToList();
                var grupos = new List<(BuiltInCategory Categoria, string Tipo, List<FamilyInstance> Salidas)>();
                var tipos = new[]
                {
                    (Categoria: BuiltInCategory.OST_LightingFixtures, Tipo: Messages.TipoLuz(), Maximo: opciones.MaxLuz),
                    (Categoria: BuiltInCategory.OST_ElectricalFixtures, Tipo: Messages.TipoToma(), Maximo: opciones.MaxToma)
                };
                foreach (var (categoria, tipo, maximo) in tipos)
                {
                    var deCategoria = candidatas.Where(f => f.Category?.Id.Value == (long)categoria).ToList();
                    foreach (var lote in AgruparEnCircuitos(doc, deCategoria, origen, Math.Max(1, maximo), opciones.PorAmbiente))
                    {
                        // Each batch is made to start at the end nearer the panel. For example, if
                        // the first device is 30 ft from the panel and the last is 10 ft, the
                        // batch is reversed, so the wiring chain runs from the panel to the
                        // nearest device first.
                        if (lote.Count > 1 && Posicion(lote[lote.Count - 1]).DistanceTo(origen) < Posicion(lote[0]).DistanceTo(origen))
                            lote.Reverse();
                        grupos.Add((categoria, tipo, lote));
                    }
                }
                return grupos;
            }

            // The dialog calls this callback for previews. The indice lookup cannot miss, because
            // every candidate is drawn from salidas.
            List<Circuit> BuildGroupEntries(PlanOptions opciones)
            {
                return BuildGroups(opciones).Select(c => new Circuit
                {
                    EsLuz = c.Categoria == BuiltInCategory.OST_LightingFixtures,
                    Indices = c.Salidas.Select(f => indice[f.Id.Value]).ToList(),
                    Ambientes = NombresAmbientes(doc, c.Salidas, 2)
                }).ToList();
            }

            var luz = puntos.Count(p => p.EsLuz);
            // The receptacle count is simply the total minus the lights.
            var pre = string.Format(
                Messages.ResumenFormat(),
                salidas.Count, alcance, luz, salidas.Count - luz);
            // A null return means the dialog was cancelled; otherwise the options carry the panel
            // name and the Rehacer, PorAmbiente, Cableado and Colorear choices.
            var datos = PlannerDialog.ShowPlannerDialog(commandData.Application.MainWindowHandle, pre,
                cuartos, puntos, tabsCuadro, BuildGroupEntries);
            if (datos == null) return Result.Cancelled;

            var tablero = FindPanelByName(datos.Tablero);
            // The plan is rebuilt from the final options rather than reused from a preview, so it
            // reflects the chosen panel and caps.
            var plan = BuildGroups(datos);

            var avisos = new List<string>();
            if (conectadas.Count > 0)
                avisos.Add(string.Format(
                    Messages.RespetadosFormat(),
                    conectadas.Count, nombresConectadas));

            var resultados = new List<string>();
            var cableadas = 0;
            var vista = doc.ActiveView;
            // All model changes share this transaction; the SinAvisos failures preprocessor is
            // installed before any change is made.
            using (var t = new Transaction(doc, Messages.TransaccionCircuitos()))
            {
                t.Start();
                var fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new SinAvisos());
                t.SetFailureHandlingOptions(fho);

                // This step frees every planned device before any new circuit is created. A
                // circuit whose only element is the device is deleted; otherwise the device is
                // removed from it. Failures become warnings and do not stop the run. With Rehacer
                // off, the candidates have no circuits, so nothing happens here.
                foreach (var salida in plan.SelectMany(p => p.Salidas))
                {
                    foreach (var circuito in CircuitosDe(salida))
                    {
                        try
                        {
                            if (circuito.Elements.Size <= 1) doc.Delete(circuito.Id);
                            else circuito.RemoveFromCircuit(SetDe(salida));
                        }
                        catch (Exception ex) { avisos.Add(ObtenerNombre(salida) + Messages.NoSePudoLiberar() + ex.Message + Messages.Cierre()); }
                    }
                }

                // The panel gets a distribution system before circuits select it; if that fails,
                // the run continues with a warning.
                try { ElectricalFamilyLoader.AssignDistributionSystem(doc, tablero); }
                catch (Exception ex) { avisos.Add(Messages.TableroSinSistema() + ex.Message); }

                // ocupados counts circuits that were processed and drives the colour cycle.
                // sinTablero counts circuits whose SelectPanel threw; those circuits are still
                // named, listed and drawn.
                var ocupados = 0;
                var sinTablero = 0;
                foreach (var grupo in plan)
                {
                    var tipo = grupo.Tipo;
                    var lote = grupo.Salidas;
                    List<(ElectricalSystem Circuito, List<FamilyInstance> Salidas)> circuitos;
                    // If circuit creation throws for a whole group, that group is skipped with a
                    // warning and the others continue.
                    try { circuitos = CrearCircuitos(doc, lote, tipo, avisos); }
                    catch (Exception ex) { avisos.Add(string.Format(Messages.CircuitoFallidoFormat(), tipo, lote.Count, ex.Message)); continue; }
                    foreach (var (circuito, equipos) in circuitos)
                    {
                        try
                        {
                            try
                            {
                                circuito.SelectPanel(tablero);
                            }
                            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException || ex is Autodesk.Revit.Exceptions.InvalidOperationException)
                            { sinTablero++; }
                            // The name is the type, a separator, and up to three distinct room
                            // names, with an ellipsis marker when the circuit spans more rooms.
                            var nombreCircuito = tipo + Messages.SeparadorNombre() + NombresAmbientes(doc, equipos, 3);
                            circuito.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NAME)?.Set(nombreCircuito);
                            resultados.Add(string.Format(Messages.CircuitoFormat(), circuito.CircuitNumber, nombreCircuito, equipos.Count));

                            // Colours cycle through the palette: with N entries, the (N+1)th
                            // circuit reuses the first colour.
                            var color = ControlFactory.Circuitos[ocupados % ControlFactory.Circuitos.Length];
                            var ogs = new OverrideGraphicSettings();
                            ogs.SetProjectionLineColor(new Color(color.R, color.G, color.B));
                            ogs.SetProjectionLineWeight(6);

                            // Wiring is drawn only in plan views. The overrides are passed only
                            // when colouring is on, so wires take their circuit's colour.
                            if (datos.Cableado && vista is ViewPlan)
                                cableadas += TrazarCableado(doc, vista, tablero, equipos, datos.Colorear ? ogs : null, avisos);
                            // A device that rejects the override is skipped without a warning.
                            if (datos.Colorear) foreach (var e in equipos)
                                try { vista.SetElementOverrides(e.Id, ogs); } catch { }
                            ocupados++;
                        }
                        catch (Exception ex)
                        {
                            avisos.Add(string.Format(Messages.CircuitoFallidoFormat(), tipo, equipos.Count, ex.Message));
                        }
                    }
                }
                // The panel warning is inserted first so it leads the warning list.
                if (sinTablero > 0)
                    avisos.Insert(0, string.Format(Messages.SinTableroFormat(), sinTablero, ObtenerNombre(tablero)) + Messages.RevisarTablero());

                // If the commit does not succeed, the warnings are shown with a model-unchanged
                // message and the command fails.
                if (t.Commit() != TransactionStatus.Committed)
                {
                    Informe.Mostrar(Messages.TituloCircuitos(), Messages.ModeloSinCambios(), avisos);
                    return Result.Failed;
                }

                var dialogo = Messages.TituloCircuitos();
                // For example, with 8 circuits of which 2 could not select the panel, the partial
                // line reports 6 attached and 2 not attached. The cable count is added only when
                // at least one connection was drawn.
                var resumen = string.Concat(
                    string.Format(Messages.ConectadosFormat(), ocupados),
                    sinTablero > 0
                        ? string.Format(Messages.ParcialFormat(), ocupados - sinTablero, ObtenerNombre(tablero), sinTablero)
                        : Messages.TodosAlTablero() + ObtenerNombre(tablero),
                    cableadas > 0 ? string.Format(Messages.CablesFormat(), cableadas) : Messages.Vacio(),
                    Messages.NotaFinal());
                // Warnings follow the circuit lines, after a blank line and a header, and only
                // when there are any.
                var detalle = avisos.Count <= 0
                    ? Enumerable.Empty<string>()
                    : new[] { Messages.Vacio(), Messages.AvisosEncabezado() }.Concat(avisos);
                Informe.Mostrar(dialogo, resumen, resultados.Concat(detalle));
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Salidas del comando: la selección previa si la hay, o las del nivel de la vista en planta,
        /// o las de la vista activa, o todas las del modelo.
        /// </summary>
        private static List<FamilyInstance> ObtenerSalidas(UIDocument uidoc, out string alcance)
        {
            var doc = uidoc.Document;
            var categorias = new List<BuiltInCategory> { BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_ElectricalFixtures };

            // Selected elements other than eligible lights and receptacles are ignored; if none
            // remain, the search falls through to the level.
            var seleccionados = uidoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id)).OfType<FamilyInstance>()
                .Where(f => IsEligibleDevice(f)
                            && (f.Category.Id.Value == (long)BuiltInCategory.OST_LightingFixtures || f.Category.Id.Value == (long)BuiltInCategory.OST_ElectricalFixtures))
                .ToList();
            if (seleccionados.Count > 0) { alcance = Messages.AlcanceSeleccion(); return seleccionados; }

            try
            {
                var vistaPlanta = doc.ActiveView as ViewPlan;
                var nivel = vistaPlanta?.GenLevel;
                if (nivel != null)
                {
                    // The ceiling is the lowest level strictly above the view's level (1e-6
                    // tolerance), or the level plus 100 when none exists. For example, with levels
                    // at 0 and 10, devices with Z between -0.1 and 10.1 are taken, so a device at
                    // exactly 10 also belongs to the upper level.
                    var techo = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                        .Select(l => l.Elevation).Where(c => c > nivel.Elevation + 1e-6)
                        .DefaultIfEmpty(nivel.Elevation + 100).Min();
                    var delNivel = new FilteredElementCollector(doc)
                        .WherePasses(new ElementMulticategoryFilter(categorias)).WhereElementIsNotElementType()
                        .OfType<FamilyInstance>().Where(IsEligibleDevice)
                        .Where(fi =>
                        {
                            // Devices without a point location never pass the elevation filter.
                            var z = (fi.Location as LocationPoint)?.Point.Z;
                            return z.HasValue && z.Value >= nivel.Elevation - 0.1 && z.Value <= techo + 0.1;
                        })
                        .ToList();
                    if (delNivel.Count > 0) { alcance = Messages.AlcanceNivel() + nivel.Name; return delNivel; }
                }
                // Collects only the devices visible in the active view.
                var delPlano = new FilteredElementCollector(doc, doc.ActiveView.Id)
                    .WherePasses(new ElementMulticategoryFilter(categorias)).WhereElementIsNotElementType()
                    .OfType<FamilyInstance>().Where(IsEligibleDevice).ToList();
                if (delPlano.Count > 0) { alcance = Messages.AlcanceVista(); return delPlano; }
            }
            catch { }

            // Any exception in the level or view stage, or an empty result from both, leads here;
            // the result may still be empty.
            alcance = Messages.AlcanceModelo();
            return new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(categorias)).WhereElementIsNotElementType()
                .OfType<FamilyInstance>().Where(IsEligibleDevice).ToList();
        }

        private static bool EsLuminaria(FamilyInstance f)
        {
            // A device with no category counts as a receptacle, not a light.
            return f.Category?.Id.Value == (long)BuiltInCategory.OST_LightingFixtures;
        }

        /// <summary>
        /// Room names come out in device order, without blanks or duplicates. For example, four
        /// names with maximo 2 give the first two plus the ellipsis marker; no names at all give
        /// the SinAmbiente text.
        /// </summary>
        private static string NombresAmbientes(Document doc, List<FamilyInstance> salidas, int maximo)
        {
            var nombres = salidas
                .Select(f => GetRoomOf(doc, f)?.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString())
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct().ToList();
            if (nombres.Count == 0) return Messages.SinAmbiente();
            return string.Join(Messages.SeparadorLista(), nombres.Take(maximo)) + (nombres.Count > maximo ? Messages.Elipsis() : Messages.Vacio());
        }

        /// <summary>
        /// Chains the panel to the devices in batch order and joins each consecutive pair. Both
        /// ends are flattened to the view level's elevation, or 0 when the view has no level.
        /// Returns how many connections were drawn.
        /// </summary>
        private static int TrazarCableado(Document doc, View vista, FamilyInstance tablero, List<FamilyInstance> salidas, OverrideGraphicSettings ogs, List<string> avisos)
        {
            var cota = (vista as ViewPlan)?.GenLevel?.Elevation ?? 0;
            // The first wire type in the document is used; with none, the id is invalid and every
            // connection falls back to a detail arc.
            var tipoCable = new FilteredElementCollector(doc).OfClass(typeof(WireType)).FirstElementId();
            var cadena = new List<FamilyInstance> { tablero };
            cadena.AddRange(salidas);
            var trazados = 0;
            for (var i = 0; i + 1 < cadena.Count; i++)
            {
                var desde = Posicion(cadena[i]);
                var hasta = Posicion(cadena[i + 1]);
                desde = new XYZ(desde.X, desde.Y, cota);
                hasta = new XYZ(hasta.X, hasta.Y, cota);
                var distancia = desde.DistanceTo(hasta);
                // Pairs closer than 0.2 are skipped and not counted.
                if (distancia < 0.2) continue;

                // The normal is the direction rotated 90° counterclockwise in plan. The midpoint
                // is pushed along it by 12% of the span, so a 10 ft span bulges 1.2 ft to the
                // left.
                var direccion = (hasta - desde).Normalize();
                var normal = new XYZ(-direccion.Y, direccion.X, 0);
                var medio = (desde + hasta) / 2 + normal * (distancia * 0.12);
                Element trazo = null;
                try
                {
                    // The wire is an arc through three points, with its ends on each element's
                    // first electrical connector; either end may be null.
                    if (tipoCable != ElementId.InvalidElementId)
                        trazo = Wire.Create(doc, tipoCable, vista.Id, WiringType.Arc, new List<XYZ> { desde, medio, hasta },
                            ConectorElectrico(cadena[i]), ConectorElectrico(cadena[i + 1]));
                }
                catch { trazo = null; }
                if (trazo == null)
                {
                    // If the wire throws or returns null, a detail arc through the same three
                    // points is drawn in the view instead. Only when that also fails is the pair
                    // skipped with a warning.
                    try { trazo = doc.Create.NewDetailCurve(vista, Arc.Create(desde, hasta, medio)); }
                    catch (Exception ex) { avisos.Add(Messages.CableFallido() + ex.Message); continue; }
                }
                if (ogs != null)
                {
                    try { vista.SetElementOverrides(trazo.Id, ogs); } catch { }
                }
                // Wires and detail arcs count the same.
                trazados++;
            }
            return trazados;
        }

        /// <summary>
        /// Returns the first electrical-domain connector, or null when there is no connector
        /// manager, no such connector, or an exception.
        /// </summary>
        private static Connector ConectorElectrico(FamilyInstance f)
        {
            try
            {
                var conectores = f.MEPModel?.ConnectorManager;
                if (conectores == null) return null;
                foreach (Connector c in conectores.Connectors)
                {
                    if (c.Domain == Domain.DomainElectrical) return c;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Devices are grouped by room, and each device outside a room gets its own negated id as
        /// key, so it forms a group of its own. Groups are visited greedily: next is the one whose
        /// centroid is nearest the current point, starting at the panel. Inside each group, devices
        /// are ordered from that same point; the walk then moves to the group's centroid, not to
        /// its last device.
        /// </summary>
        private static List<List<FamilyInstance>> AgruparEnCircuitos(Document doc, List<FamilyInstance> salidas, XYZ origen, int maximo, bool porAmbiente)
        {
            var lotes = new List<List<FamilyInstance>>();
            if (salidas.Count == 0) return lotes;

            var porCuarto = salidas.GroupBy(f => GetRoomOf(doc, f)?.Id.Value ?? -f.Id.Value)
                .Select(g => g.ToList()).ToList();
            var ordenados = new List<List<FamilyInstance>>();
            var actual = origen;
            while (porCuarto.Count > 0)
            {
                var siguiente = porCuarto.OrderBy(g => Centro(g).DistanceTo(actual)).First();
                porCuarto.Remove(siguiente);
                ordenados.Add(OrdenarPorCercania(siguiente, actual));
                actual = Centro(siguiente);
            }

            var lote = new List<FamilyInstance>();
            foreach (var cuarto in ordenados)
            {
                // With porAmbiente, a new batch starts before a room that would overflow it but
                // fits alone. For example, with a cap of 6, a batch of 4 and a room of 3 gives 4
                // and then 3; without porAmbiente it gives 6 and then 1. A room larger than the
                // cap is never moved early; it fills batches and spills over.
                if (porAmbiente && lote.Count > 0 && lote.Count + cuarto.Count > maximo && cuarto.Count <= maximo)
                {
                    lotes.Add(lote);
                    lote = new List<FamilyInstance>();
                }
                foreach (var salida in cuarto)
                {
                    // This is the hard cap: no batch ever exceeds maximo, which the caller keeps
                    // at 1 or more.
                    if (lote.Count >= maximo)
                    {
                        lotes.Add(lote);
                        lote = new List<FamilyInstance>();
                    }
                    lote.Add(salida);
                }
            }
            if (lote.Count > 0) lotes.Add(lote);
            return lotes;
        }

        /// <summary>
        /// Greedy nearest-neighbour order using 3D distance, starting from origin. OrderBy is
        /// stable, so ties go to the device listed first.
        /// </summary>
        private static List<FamilyInstance> OrdenarPorCercania(List<FamilyInstance> salidas, XYZ origen)
        {
            var orden = new List<FamilyInstance>();
            var pendientes = salidas.ToList();
            var punto = origen;
            while (pendientes.Count > 0)
            {
                var cercana = pendientes.OrderBy(f => Posicion(f).DistanceTo(punto)).First();
                pendientes.Remove(cercana);
                orden.Add(cercana);
                punto = Posicion(cercana);
            }
            return orden;
        }

        private static XYZ Posicion(FamilyInstance f)
        {
            // Devices that are not point-located are treated as lying at the origin in every
            // distance.
            return (f.Location as LocationPoint)?.Point ?? XYZ.Zero;
        }

        private static XYZ Centro(List<FamilyInstance> salidas)
        {
            var puntos = salidas.Select(Posicion).ToList();
            // Plain mean of the positions. Average throws on an empty list, but groups coming from
            // GroupBy are never empty.
            return new XYZ(puntos.Average(p => p.X), puntos.Average(p => p.Y), puntos.Average(p => p.Z));
        }

        /// <summary>
        /// The device's own Room wins. Otherwise, each phase is tried in order, first by the
        /// instance's room for that phase and then by the room at a point raised 0.5. The first
        /// match is returned; no location or any exception gives null.
        /// </summary>
        internal static Room GetRoomOf(Document doc, FamilyInstance f)
        {
            try
            {
                if (f.Room != null) return f.Room;
                var ubicacion = f.Location as LocationPoint;
                if (ubicacion == null) return null;
                foreach (Phase fase in doc.Phases)
                {
                    var cuarto = f.get_Room(fase) ?? doc.GetRoomAtPoint(ubicacion.Point + XYZ.BasisZ * 0.5, fase);
                    if (cuarto != null) return cuarto;
                }
                return null;
            }
            catch { return null; }
        }

        private static List<(ElectricalSystem Circuito, List<FamilyInstance> Salidas)> CrearCircuitos(Document doc, List<FamilyInstance> salidas, string tipo, List<string> avisos)
        {
            var circuitos = new List<(ElectricalSystem Circuito, List<FamilyInstance> Salidas)>();
            try
            {
                // The whole batch is tried as one circuit first; if that throws or returns null,
                // the slower pass-by-pass split below is used.
                var unico = ElectricalSystem.Create(doc, salidas.Select(f => f.Id).ToList(), ElectricalSystemType.PowerCircuit);
                if (unico != null)
                {
                    circuitos.Add((unico, salidas));
                    return circuitos;
                }
            }
            catch (Exception) { }

            var pendientes = salidas.ToList();
            var sueltas = new List<FamilyInstance>();
            // Each pass starts a circuit with the first device that can create one, then offers it
            // every later device one at a time; rejected devices wait for the next pass. Devices
            // that cannot start a circuit become loose. Each pass either empties the list or
            // shrinks it, so the loop ends. For example, with five devices where one circuit takes
            // A, B and C, the next pass starts D and adds E, giving two circuits.
            while (pendientes.Count > 0)
            {
                ElectricalSystem circuito = null;
                var dentro = new List<FamilyInstance>();
                var resto = new List<FamilyInstance>();
                foreach (var salida in pendientes)
                {
                    if (circuito == null)
                    {
                        try { circuito = ElectricalSystem.Create(doc, new List<ElementId> { salida.Id }, ElectricalSystemType.PowerCircuit); }
                        catch (Exception) { circuito = null; }
                        if (circuito != null) dentro.Add(salida);
                        else sueltas.Add(salida);
                    }
                    else
                    {
                        bool agregada;
                        try { agregada = circuito.AddToCircuit(SetDe(salida)); }
                        catch (Exception) { agregada = false; }
                        if (agregada) dentro.Add(salida);
                        else resto.Add(salida);
                    }
                }
                if (circuito != null) circuitos.Add((circuito, dentro));
                pendientes = resto;
            }

            // A split batch and any loose devices are reported; at most six loose devices are
            // listed, as family name plus id.
            if (circuitos.Count > 1)
                avisos.Add(string.Format(Messages.DivididoFormat(), tipo, salidas.Count) + string.Format(Messages.DivididoSufijoFormat(), circuitos.Count));
            if (sueltas.Count > 0)
                avisos.Add(string.Format(Messages.SinCircuitoFormat(), tipo, sueltas.Count)
                    + string.Join(Messages.SeparadorLista(), sueltas.Select(f => f.Symbol.FamilyName + Messages.Separador() + f.Id.Value).Take(6))
                    + Messages.Cierre());
            return circuitos;
        }

        /// <summary>
        /// Only power circuits count. A missing MEP model or any exception gives an empty list.
        /// </summary>
        private static List<ElectricalSystem> CircuitosDe(FamilyInstance f)
        {
            try
            {
                var sistemas = f.MEPModel?.GetElectricalSystems();
                return sistemas == null
                    ? new List<ElectricalSystem>()
                    : sistemas.Where(s => s.SystemType == ElectricalSystemType.PowerCircuit).ToList();
            }
            catch { return new List<ElectricalSystem>(); }
        }

        /// <summary>
        /// AddToCircuit and RemoveFromCircuit take an ElementSet, so one element is wrapped in a
        /// set of its own.
        /// </summary>
        private static ElementSet SetDe(Element e)
        {
            var set = new ElementSet();
            set.Insert(e);
            return set;
        }

        private static string ObtenerNombre(Element e)
        {
            // Uses the panel-name parameter when it is not blank; otherwise family name, separator
            // and id. For an element that is not a family instance, only the separator and id
            // remain.
            var nombre = e.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString();
            if (!string.IsNullOrWhiteSpace(nombre)) return nombre;
            return (e as FamilyInstance)?.Symbol.FamilyName + Messages.Separador() + e.Id.Value;
        }

        public CircuitosTableroCommand() {}

        internal static bool HasElectricalConnectors(FamilyInstance f)
        {
            var mep = f.MEPModel;
            if (mep == null) return false;
            // True when at least one connector is in the electrical domain; false with no MEP
            // model or no connector manager.
            return mep.ConnectorManager?.Connectors.Cast<Connector>().Any(c => c.Domain == Domain.DomainElectrical) ?? false;
        }

        internal static bool IsCircuitConnector(Connector c)
        {
            if (c.Domain != Domain.DomainElectrical) return false;
            try
            {
                // Electrical connectors whose system type number is 5, or lies from 9 to 14, are
                // excluded. If reading the type throws, the connector still counts.
                var tipo = (int)c.ElectricalSystemType;
                return !(tipo == 5 || (tipo >= 9 && tipo <= 14));
            }
            catch (Exception) { return true; }
        }

        internal static bool HasAnyConnector(FamilyInstance f)
        {
            var mep = f.MEPModel;
            if (mep == null) return false;
            // Same test as HasElectricalConnectors, but only circuit-capable connectors count.
            return mep.ConnectorManager?.Connectors.Cast<Connector>().Any(IsCircuitConnector) ?? false;
        }

        internal static bool IsEligibleDevice(FamilyInstance f)
        {
            // A device needs an MEP model and a category, and its "family, separator, type" text
            // must not contain any of the three excluded texts, ignoring case.
            return f.MEPModel != null && f.Category != null
                && !new[] { Messages.FamiliaExcluida1(), Messages.FamiliaExcluida2(), Messages.FamiliaExcluida3() }
                    .Any(texto => (f.Symbol.FamilyName + Messages.Separador() + f.Name).IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
