/*
 * Places outlets, switches and light fixtures in Revit rooms in one transaction, after the user
 * tunes the options in a plan preview. Ejecutar gathers the target rooms and builds a RoomBoundary
 * for each. It then loads families, sorts the available symbols into outlet, switch and light
 * lists, and records which rooms already hold each device category. The preview dialog repeatedly
 * calls BuildPlanResult, which runs the same Compute*Positions methods as the real placement but
 * passes no issue list and changes nothing in the model. After confirmation, the Place* methods
 * turn each computed position into a family instance through PlaceWallDevice or PlaceLight, and
 * every problem is collected as a text line for the final report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;

namespace MelteLor.Electricas
{
    /// <summary>
    /// Salidas eléctricas por ambiente (Room): toma, interruptor y luz. Las tres pasadas
    /// corren en una sola transacción.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class SalidasPorAmbienteCommand : MelteLor.Comun.ComandoSeguro
    {
        private const string Titulo = "Salidas por ambiente";

        /// <summary>
        /// Steps run in a fixed order: license check, room and boundary collection, family loading,
        /// symbol lists, existing-device scan, optional light-family correction, preview dialog,
        /// and then one transaction. The family check that may open a family document must happen
        /// before the transaction starts. avisos gathers the issue lines from every stage and is
        /// shown in the final report, whether the commit succeeds or fails.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A denied license check ends the command as cancelled before the document is touched.
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
            {
                return Result.Cancelled;
            }
            UIDocument uidocument = commandData.Application.ActiveUIDocument;
            // Without an active document there is nothing to work on, so the failure text goes
            // back to Revit through message.
            if (uidocument == null)
            {
                message = Resources.Messages.ZU();
                return Result.Failed;
            }
            Document document = uidocument.Document;
            string origen;
            // origen receives a label for where the rooms came from, and that label is shown in the
            // dialog subtitle.
            List<Room> cuartos = GetTargetRooms(uidocument, out origen);
            // Only placed rooms with positive area are returned, so an empty list means there is
            // nowhere to place devices.
            if (cuartos.Count == 0)
            {
                TaskDialog.Show(Resources.Messages.ef(), Resources.Messages.BvW());
                return Result.Cancelled;
            }
            List<RoomBoundary> ambientes = new List<RoomBoundary>();
            List<string> avisos = new List<string>();
            // A room whose boundary cannot be built is not processed further. A null result and an
            // exception are both logged under the room's name, and the other rooms continue.
            foreach (Room room in cuartos)
            {
                try
                {
                    RoomBoundary ambiente = RoomBoundary.Create(document, room);
                    if (ambiente != null)
                    {
                        ambientes.Add(ambiente);
                    }
                    else
                    {
                        avisos.Add(room.Name + Resources.Messages.Bvw());
                    }
                }
                catch (Exception ex)
                {
                    avisos.Add(room.Name + Resources.Messages.gH() + ex.Message);
                }
            }
            // Three families are requested. avisos is passed in so the loader can add its own
            // issues, and any entries it returns are reported together on one line.
            List<string> noEncontradas = ElectricalFamilyLoader.LoadFamilies(document, new string[]
            {
                Resources.Messages.aOv(),
                Resources.Messages.aOW(),
                Resources.Messages.aOV()
            }, avisos);
            if (noEncontradas.Count > 0)
            {
                avisos.Add(Resources.Messages.BvX() + string.Join(Resources.Messages.gX(), noEncontradas) + Resources.Messages.Bvx());
            }
            // Symbols are read after loading so that newly loaded families are included.
            // Electrical fixture types matching IsExcludedSymbol are kept out of the outlet list
            // and appended after the lighting devices in the switch list instead.
            List<FamilySymbol> symTomas = (from simbolo in GetSortedSymbols(document, BuiltInCategory.OST_ElectricalFixtures)
                                           where !IsExcludedSymbol(simbolo)
                                           select simbolo).ToList<FamilySymbol>();
            List<FamilySymbol> SwitchSymbols = GetSortedSymbols(document, BuiltInCategory.OST_LightingDevices).Concat(from simbolo in GetSortedSymbols(document, BuiltInCategory.OST_ElectricalFixtures)
                                                                                                                     where IsExcludedSymbol(simbolo)
                                                                                                                     select simbolo).ToList<FamilySymbol>();
            List<FamilySymbol> LightSymbols = GetSortedSymbols(document, BuiltInCategory.OST_LightingFixtures);
            // Each label list is index-aligned with its symbol list, and FindSymbolByName relies
            // on this to map a saved label back to a symbol.
            List<string> nTomas = (from simbolo in symTomas
                                   select GetSymbolLabel(simbolo)).ToList<string>();
            List<string> SwitchNames = (from simbolo in SwitchSymbols
                                        select GetSymbolLabel(simbolo)).ToList<string>();
            List<string> LightNames = (from simbolo in LightSymbols
                                       select GetSymbolLabel(simbolo)).ToList<string>();
            // Taken before any placement, so Omitir compares against devices that existed when the
            // command started, not against ones added in this run.
            Dictionary<ValueTuple<long, long>, int> existentes = CountExistingDevices(document);
            // Every device instance of the three categories that has a point location is recorded
            // by its plan XY, so the preview can draw what already exists. Instances with other
            // location types are dropped by the null check.
            IEnumerable<FamilyInstance> dispositivos = new FilteredElementCollector(document).WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
            {
                BuiltInCategory.OST_ElectricalFixtures,
                BuiltInCategory.OST_LightingDevices,
                BuiltInCategory.OST_LightingFixtures
            })).WhereElementIsNotElementType().OfType<FamilyInstance>();
            List<ValueTuple<double, double>> existentesPlano = (from instancia in dispositivos
                                                                select (instancia.Location as LocationPoint)?.Point into punto
                                                                where punto != null
                                                                select new ValueTuple<double, double>(punto.X, punto.Y)).ToList<ValueTuple<double, double>>();
            // When the saved light family has no electrical connector and a family with the
            // preferred prefix exists, the saved setting is switched to that family and a note is
            // added. Any failure here is ignored, and the saved setting stays as it was.
            try
            {
                WiringSettings guardado = ControlFactory.LoadSetting<WiringSettings>(Resources.Messages.jp());
                int indice = LightNames.IndexOf(guardado.LuzFamilia);
                FamilySymbol sugerido = LightSymbols.FirstOrDefault((FamilySymbol simbolo) => simbolo.FamilyName.StartsWith(Resources.Messages.u(), StringComparison.Ordinal));
                // Needs a saved light found in the list, a suggestion of a different type, and a
                // connector check that fails. SymbolHasElectricalConnector returns true on error,
                // which blocks the swap.
                if (indice >= 0 && sugerido != null && LightSymbols[indice].Id != sugerido.Id && !SymbolHasElectricalConnector(document, LightSymbols[indice]))
                {
                    avisos.Add(Resources.Messages.BvY() + LightSymbols[indice].FamilyName + Resources.Messages.Bvy() + sugerido.FamilyName + Resources.Messages.BvZ());
                    guardado.LuzFamilia = GetSymbolLabel(sugerido);
                    ControlFactory.SaveSetting<WiringSettings>(Resources.Messages.jp(), guardado);
                }
            }
            catch (Exception)
            {
            }
            // Plan data for all rooms is built once and reused by every preview redraw.
            List<RoomPlanData> datosAmbientes = (from ambiente in ambientes
                                                 select ToRoomData(ambiente)).ToList<RoomPlanData>();
            // The first room's level supplies the subtitle suffix. bu() is the fallback value
            // here, so the level part is added only when a real level name was found.
            string nombreNivel = (document.GetElement(cuartos[0].LevelId) as Level)?.Name ?? Resources.Messages.bu();
            string subtitulo = string.Format(Resources.Messages.Bvz(), ambientes.Count, origen) + ((nombreNivel != Resources.Messages.bu()) ? (Resources.Messages.Hm() + nombreNivel) : Resources.Messages.bu());
            // ShowPlanDialog returns null when the user cancels and the chosen options otherwise.
            // BuildPlanResult is passed as the callback that turns options into preview points.
            WiringSettings elegidas = PlanEditor.ShowPlanDialog(commandData.Application.MainWindowHandle, subtitulo, datosAmbientes, nTomas, SwitchNames, LightNames, new Func<WiringSettings, PlacementResult>(BuildPlanResult));
            if (elegidas == null)
            {
                return Result.Cancelled;
            }
            // An enabled category can still resolve to a null symbol, because FindSymbolByName
            // falls back to the first symbol and that is null only when the list is empty.
            CircuitSettings ajustes = ReadSettings(elegidas);
            List<string> sinSimbolo = new List<string>();
            if (elegidas.Toma && ajustes.Toma == null)
            {
                sinSimbolo.Add(Resources.Messages.BWA());
            }
            if (elegidas.Interruptor && ajustes.Interruptor == null)
            {
                sinSimbolo.Add(Resources.Messages.BWa());
            }
            if (elegidas.Luz && ajustes.Light == null)
            {
                sinSimbolo.Add(Resources.Messages.BWB());
            }
            // Cancels only when something was requested and nothing at all can be placed. If at
            // least one requested category has a symbol, the missing ones become issue lines and
            // placement continues.
            if (sinSimbolo.Count > 0 && ajustes.Toma == null && ajustes.Interruptor == null && ajustes.Light == null)
            {
                Aviso.Mostrar(Resources.Messages.ef(), Resources.Messages.BWb() + string.Join(Resources.Messages.gX(), sinSimbolo) + Resources.Messages.BWC());
                return Result.Cancelled;
            }
            if (sinSimbolo.Count > 0)
            {
                avisos.Add(Resources.Messages.BWc() + string.Join(Resources.Messages.gX(), sinSimbolo) + Resources.Messages.BWD());
            }
            // Running totals of outlets, switches and lights actually created, shown in the final
            // report together with the room count.
            int tomas = 0;
            int interruptores = 0;
            int luces = 0;
            using (Transaction transaccion = new Transaction(document, Resources.Messages.BWd()))
            {
                transaccion.Start();
                // The failures preprocessor is attached before any element is created, so it
                // handles failures from every placement in this transaction.
                FailureHandlingOptions failureHandlingOptions = transaccion.GetFailureHandlingOptions();
                failureHandlingOptions.SetFailuresPreprocessor(new SinAvisos());
                transaccion.SetFailureHandlingOptions(failureHandlingOptions);
                // Instances cannot be created from an inactive symbol, so each chosen symbol is
                // activated and the document is regenerated before the first placement.
                foreach (FamilySymbol simboloActivo in new FamilySymbol[]
                {
                    ajustes.Toma,
                    ajustes.Interruptor,
                    ajustes.Light
                })
                {
                    if (simboloActivo != null && !simboloActivo.IsActive)
                    {
                        simboloActivo.Activate();
                    }
                }
                document.Regenerate();
                // Created inside the transaction when the model has no usable 3D view. It is null
                // when no 3D view type exists, and PlaceLight then skips ceiling detection.
                View3D vista3d = GetOrCreate3DView(document);
                // The three passes for a room share one try block. An exception stops the
                // remaining passes for that room only, devices already placed in it stay in the
                // transaction, and the next room continues.
                foreach (RoomBoundary ambiente in ambientes)
                {
                    string name = ambiente.Room.Name;
                    try
                    {
                        // With Omitir set, a category is skipped in any room that already held at
                        // least one device of that category when the command started.
                        if (ajustes.Toma != null && (!ajustes.Omitir || !HasExisting(existentes, ambiente.Room, BuiltInCategory.OST_ElectricalFixtures)))
                        {
                            tomas += PlaceOutlets(document, ambiente, ajustes, avisos);
                        }
                        if (ajustes.Interruptor != null && (!ajustes.Omitir || !HasExisting(existentes, ambiente.Room, BuiltInCategory.OST_LightingDevices)))
                        {
                            interruptores += PlaceSwitches(document, ambiente, ajustes, avisos);
                        }
                        if (ajustes.Light != null && (!ajustes.Omitir || !HasExisting(existentes, ambiente.Room, BuiltInCategory.OST_LightingFixtures)))
                        {
                            luces += PlaceLights(document, ambiente, ajustes, vista3d, avisos);
                        }
                    }
                    catch (Exception ex)
                    {
                        avisos.Add(name + Resources.Messages.gH() + ex.Message);
                    }
                }
                // A failed commit discards every placement, so no counts are reported and only the
                // collected issues are shown.
                if (transaccion.Commit() != TransactionStatus.Committed)
                {
                    Informe.Mostrar(Resources.Messages.ef(), Resources.Messages.BWE(), avisos);
                    return Result.Failed;
                }
            }
            // The format receives the outlet, switch, light and room counts in that order.
            Informe.Mostrar(Resources.Messages.ef(), string.Format(Resources.Messages.BWe(), new object[]
            {
                tomas,
                interruptores,
                luces,
                ambientes.Count
            }) + Resources.Messages.BWF(), avisos);
            return Result.Succeeded;

            // Local function that closes over the symbol and label lists, so the preview and the
            // final run resolve options identically. Outlet separation is held at no less than 0.5
            // and light spacing at no less than 1.0 before conversion through Unidades.Metros,
            // which keeps the position counts finite and avoids division by zero.
            CircuitSettings ReadSettings(WiringSettings opciones)
            {
                return new CircuitSettings
                {
                    Toma = (opciones.Toma ? FindSymbolByName(symTomas, nTomas, opciones.TomaFamilia) : null),
                    TomaAltura = Unidades.Cm(opciones.TomaAltura),
                    TomaSep = Unidades.Metros(Math.Max(0.5, opciones.TomaSep)),
                    TomaEsquina = Unidades.Cm(opciones.TomaEsquina),
                    TomaVano = Unidades.Cm(opciones.TomaPuerta),
                    Interruptor = (opciones.Interruptor ? FindSymbolByName(SwitchSymbols, SwitchNames, opciones.IntFamilia) : null),
                    IntAltura = Unidades.Cm(opciones.IntAltura),
                    IntVano = Unidades.Cm(opciones.IntPuerta),
                    IntTodas = opciones.IntTodas,
                    Light = (opciones.Luz ? FindSymbolByName(LightSymbols, LightNames, opciones.LuzFamilia) : null),
                    LuzCuadricula = opciones.Cuadricula,
                    LightSpacing = Unidades.Metros(Math.Max(1.0, opciones.LuzSep)),
                    LuzAltura = Unidades.Cm(opciones.LuzAltura),
                    Omitir = opciones.Omitir
                };
            }

            // Preview callback that computes where devices would go for the given options without
            // touching the model. Issue lists are passed as null so computation stays silent, and
            // results are plain plan XY pairs.
            PlacementResult BuildPlanResult(WiringSettings opciones)
            {
                CircuitSettings calc = ReadSettings(opciones);
                PlacementResult resultado = new PlacementResult();
                // Existing devices are copied into every result, so each redraw shows them.
                foreach (ValueTuple<double, double> existente in existentesPlano)
                {
                    resultado.Existentes.Add(existente);
                }
                foreach (RoomBoundary ambiente in ambientes)
                {
                    // Saltados counts rooms where Omitir hides at least one enabled category. A
                    // room is counted once even when several categories are skipped.
                    if (calc.Omitir && ((calc.Toma != null && HasExisting(existentes, ambiente.Room, BuiltInCategory.OST_ElectricalFixtures)) || (calc.Interruptor != null && HasExisting(existentes, ambiente.Room, BuiltInCategory.OST_LightingDevices)) || (calc.Light != null && HasExisting(existentes, ambiente.Room, BuiltInCategory.OST_LightingFixtures))))
                    {
                        resultado.Saltados++;
                    }
                    if (calc.Toma != null && (!calc.Omitir || !HasExisting(existentes, ambiente.Room, BuiltInCategory.OST_ElectricalFixtures)))
                    {
                        foreach (ValueTuple<BoundarySide, double> posicion in ComputeOutletPositions(ambiente, calc, null))
                        {
                            BoundarySide lado = posicion.Item1;
                            double distancia = posicion.Item2;
                            // Wall points are shifted by 0.45 times lado.Interior so the marker
                            // sits off the wall line on the room side in the plan.
                            XYZ marca = lado.PointAlong(distancia) + (lado.Interior * 0.45);
                            resultado.Tomas.Add(new ValueTuple<double, double>(marca.X, marca.Y));
                        }
                    }
                    if (calc.Interruptor != null && (!calc.Omitir || !HasExisting(existentes, ambiente.Room, BuiltInCategory.OST_LightingDevices)))
                    {
                        foreach (ValueTuple<BoundarySide, double> posicion in ComputeSwitchPositions(ambiente, calc, null))
                        {
                            BoundarySide lado = posicion.Item1;
                            double distancia = posicion.Item2;
                            XYZ marca = lado.PointAlong(distancia) + (lado.Interior * 0.45);
                            resultado.Interruptores.Add(new ValueTuple<double, double>(marca.X, marca.Y));
                        }
                    }
                    if (calc.Light != null && (!calc.Omitir || !HasExisting(existentes, ambiente.Room, BuiltInCategory.OST_LightingFixtures)))
                    {
                        foreach (XYZ luz in ComputeLightPositions(ambiente, calc))
                        {
                            resultado.Luces.Add(new ValueTuple<double, double>(luz.X, luz.Y));
                        }
                    }
                }
                return resultado;
            }
        }

        /// <summary>
        /// An electrical fixture symbol is excluded when the text "family name + bv() + type name"
        /// contains any of three marker strings, compared ignoring case. Excluded symbols are
        /// offered as switches instead of outlets.
        /// </summary>
        private static bool IsExcludedSymbol(FamilySymbol simbolo)
        {
            return new string[]
            {
                Resources.Messages.Bly(),
                Resources.Messages.BlZ(),
                Resources.Messages.BVs()
            }.Any((string texto) => (simbolo.FamilyName + Resources.Messages.bv() + simbolo.Name).IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Falls back in three steps: placed rooms in the current selection, then placed rooms
        /// visible in the active view, then every placed room in the model. origen receives the
        /// label for the step that produced the rooms, and the last step may still return an empty
        /// list.
        /// </summary>
        internal static List<Room> GetTargetRooms(UIDocument uidoc, out string origen)
        {
            Document doc = uidoc.Document;
            List<Room> seleccion = uidoc.Selection.GetElementIds().Select((ElementId id) => doc.GetElement(id)).OfType<Room>().Where(IsPlacedRoom).ToList<Room>();
            if (seleccion.Count > 0)
            {
                origen = Resources.Messages.BWf();
                return seleccion;
            }
            // Collecting by the active view can throw for some views, and any error falls through
            // to the whole-model search.
            try
            {
                List<Room> visibles = (from room in new FilteredElementCollector(doc, doc.ActiveView.Id).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>()
                                       where IsPlacedRoom(room)
                                       select room).ToList<Room>();
                if (visibles.Count > 0)
                {
                    origen = Resources.Messages.BVP();
                    return visibles;
                }
            }
            catch
            {
            }
            origen = Resources.Messages.BVp();
            return (from room in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>()
                    where IsPlacedRoom(room)
                    select room).ToList<Room>();
        }

        /// <summary>
        /// Converts a room boundary into the plan data the dialog draws: outline points, centroid,
        /// and each opening as the two plan points at its ends. For example, an opening centred at
        /// 3 with width 1 becomes the points at 2.5 and 3.5 along its side.
        /// </summary>
        internal static RoomPlanData ToRoomData(RoomBoundary ambiente)
        {
            List<ValueTuple<ValueTuple<double, double>, ValueTuple<double, double>>> vanos = new List<ValueTuple<ValueTuple<double, double>, ValueTuple<double, double>>>();
            foreach (BoundarySide lado in ambiente.Lados)
            {
                foreach (DoorOpening puerta in lado.Puertas)
                {
                    XYZ inicio = lado.PointAlong(puerta.Centro - puerta.Ancho / 2.0);
                    XYZ fin = lado.PointAlong(puerta.Centro + puerta.Ancho / 2.0);
                    vanos.Add(new ValueTuple<ValueTuple<double, double>, ValueTuple<double, double>>(new ValueTuple<double, double>(inicio.X, inicio.Y), new ValueTuple<double, double>(fin.X, fin.Y)));
                }
            }
            XYZ centroide = ambiente.Centroide;
            return new RoomPlanData
            {
                Nombre = (ambiente.Room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? ambiente.Room.Name),
                Contorno = (from punto in ambiente.Contorno
                            select new ValueTuple<double, double>(punto.X, punto.Y)).ToList<ValueTuple<double, double>>(),
                Centro = new ValueTuple<double, double>(centroide.X, centroide.Y),
                Vanos = vanos
            };
        }

        /// <summary>
        /// Spreads outlets evenly over the room's usable wall length. On each wall-backed side the
        /// usable range runs from TomaEsquina to Largo minus TomaEsquina, with each opening widened
        /// by TomaVano removed, and pieces of 0.15 or less are dropped. The pieces are treated as
        /// one continuous length L; n = ceil(L / TomaSep), with at least one outlet, and outlet i
        /// goes at (i + 0.5) * L / n along that combined length.
        /// </summary>
        private static List<ValueTuple<BoundarySide, double>> ComputeOutletPositions(RoomBoundary ambiente, CircuitSettings ajustes, List<string> avisos)
        {
            List<ValueTuple<BoundarySide, double>> posiciones = new List<ValueTuple<BoundarySide, double>>();
            List<ValueTuple<BoundarySide, double, double>> piezas = new List<ValueTuple<BoundarySide, double, double>>();
            // Sides without a Muro cannot host a device and contribute no length.
            foreach (BoundarySide lado in from l in ambiente.Lados
                                          where l.Muro != null
                                          select l)
            {
                IEnumerable<ValueTuple<double, double>> vanos = from DoorOpening puerta in lado.Puertas
                                                                select new ValueTuple<double, double>(puerta.Centro - puerta.Ancho / 2.0 - ajustes.TomaVano, puerta.Centro + puerta.Ancho / 2.0 + ajustes.TomaVano);
                // Example: a side of length 12 with TomaEsquina 1 and one opening spanning 5 to 7,
                // widened by 0.5, leaves the ranges (1, 4.5) and (7.5, 11).
                foreach (ValueTuple<double, double> tramo in SubtractRanges(new ValueTuple<double, double>(ajustes.TomaEsquina, lado.Largo - ajustes.TomaEsquina), vanos))
                {
                    double desde = tramo.Item1;
                    double hasta = tramo.Item2;
                    if (hasta - desde > 0.15)
                    {
                        piezas.Add(new ValueTuple<BoundarySide, double, double>(lado, desde, hasta));
                    }
                }
            }
            double puntosDeTomachica = piezas.Sum((ValueTuple<BoundarySide, double, double> x) => x.Item3 - x.Item2);
            // No usable length means no outlets for this room. The note is added only when an
            // issue list is given, and the preview does not pass one.
            if (puntosDeTomachica <= 0.0)
            {
                avisos?.Add(ambiente.Room.Name + Resources.Messages.BWG());
                return posiciones;
            }
            // Example: pieces of 6 and 4 give L = 10. With TomaSep 3, n = ceil(3.33) = 4, and the
            // targets are 1.25, 3.75, 6.25 and 8.75.
            int cantidad = Math.Max(1, (int)Math.Ceiling(puntosDeTomachica / ajustes.TomaSep));
            for (int i = 0; i < cantidad; i++)
            {
                double objetivo = ((double)i + 0.5) * puntosDeTomachica / (double)cantidad;
                // Walks the pieces in order, subtracting each piece's length until the target
                // falls inside one. Continuing the example, 1.25 and 3.75 land on the first piece,
                // while 6.25 becomes 0.25 and 8.75 becomes 2.75 on the second; each is then offset
                // by that piece's start.
                foreach (ValueTuple<BoundarySide, double, double> pieza in piezas)
                {
                    BoundarySide ladoPieza = pieza.Item1;
                    double inicioPieza = pieza.Item2;
                    double largoPieza = pieza.Item3 - inicioPieza;
                    if (objetivo > largoPieza)
                    {
                        objetivo -= largoPieza;
                    }
                    else
                    {
                        posiciones.Add(new ValueTuple<BoundarySide, double>(ladoPieza, inicioPieza + objetivo));
                        break;
                    }
                }
            }
            return posiciones;
        }

        /// <summary>
        /// Places one outlet per computed position at TomaAltura and returns how many were created.
        /// Failed placements are logged by PlaceWallDevice and not counted.
        /// </summary>
        private static int PlaceOutlets(Document document, RoomBoundary ambiente, CircuitSettings ajustes, List<string> avisos)
        {
            int colocadas = 0;
            foreach (ValueTuple<BoundarySide, double> posicion in ComputeOutletPositions(ambiente, ajustes, avisos))
            {
                BoundarySide lado = posicion.Item1;
                double distancia = posicion.Item2;
                if (PlaceWallDevice(document, ajustes.Toma, lado, distancia, ajustes.TomaAltura, ambiente, avisos))
                {
                    colocadas++;
                }
            }
            return colocadas;
        }

        /// <summary>
        /// Puts a switch beside a door. Only openings flagged EsPuerta on wall-backed sides count,
        /// widest first, and only the widest is used unless IntTodas is set. Each door has two
        /// candidates lying IntVano beyond each jamb; a candidate must be more than 0.25 from both
        /// wall ends and clear of every opening on that side.
        /// </summary>
        private static List<ValueTuple<BoundarySide, double>> ComputeSwitchPositions(RoomBoundary ambiente, CircuitSettings ajustes, List<string> avisos)
        {
            List<ValueTuple<BoundarySide, double>> posiciones = new List<ValueTuple<BoundarySide, double>>();
            List<ValueTuple<BoundarySide, DoorOpening>> pares = (from x in (from l in ambiente.Lados
                                                                            where l.Muro != null
                                                                            select l).SelectMany((BoundarySide lado) => from DoorOpening puerta in lado.Puertas
                                                                                                                        where puerta.EsPuerta
                                                                                                                        select new ValueTuple<BoundarySide, DoorOpening>(lado, puerta))
                                                                 orderby x.Item2.Ancho descending
                                                                 select x).ToList<ValueTuple<BoundarySide, DoorOpening>>();
            if (pares.Count == 0)
            {
                avisos?.Add(ambiente.Room.Name + Resources.Messages.BWg());
                return posiciones;
            }
            if (!ajustes.IntTodas)
            {
                pares = pares.Take(1).ToList<ValueTuple<BoundarySide, DoorOpening>>();
            }
            foreach (ValueTuple<BoundarySide, DoorOpening> candidata in pares)
            {
                BoundarySide lado = candidata.Item1;
                DoorOpening puerta = candidata.Item2;
                double antes = puerta.Centro - puerta.Ancho / 2.0 - ajustes.IntVano;
                double despues = puerta.Centro + puerta.Ancho / 2.0 + ajustes.IntVano;
                bool antesLibre = antes > 0.25 && IsClearOfDoors(lado, antes);
                bool despuesLibre = despues < lado.Largo - 0.25 && IsClearOfDoors(lado, despues);
                // When both sides qualify, the side with more wall beyond it wins. Example: a wall
                // of 10 with a door centred at 3, width 3 and IntVano 0.5 gives candidates 1.0 and
                // 5.0. The wall before 1.0 measures 1.0 and the wall after 5.0 measures 5.0, so
                // 5.0 is chosen. With one valid side that side is used, and with none the door is
                // reported.
                double? elegida = (antesLibre && despuesLibre) ? new double?((antes > lado.Largo - despues) ? antes : despues) : (antesLibre ? new double?(antes) : (despuesLibre ? new double?(despues) : null));
                if (elegida == null)
                {
                    avisos?.Add(ambiente.Room.Name + Resources.Messages.BWH());
                }
                else
                {
                    posiciones.Add(new ValueTuple<BoundarySide, double>(lado, elegida.Value));
                }
            }
            return posiciones;
        }

        /// <summary>
        /// Counts the same way as PlaceOutlets, using the switch symbol and IntAltura.
        /// </summary>
        private static int PlaceSwitches(Document document, RoomBoundary ambiente, CircuitSettings ajustes, List<string> avisos)
        {
            int colocados = 0;
            foreach (ValueTuple<BoundarySide, double> posicion in ComputeSwitchPositions(ambiente, ajustes, avisos))
            {
                BoundarySide lado = posicion.Item1;
                double distancia = posicion.Item2;
                if (PlaceWallDevice(document, ajustes.Interruptor, lado, distancia, ajustes.IntAltura, ambiente, avisos))
                {
                    colocados++;
                }
            }
            return colocados;
        }

        /// <summary>
        /// A position is clear when it lies more than half the opening width plus 0.05 from every
        /// opening centre on that side, so a switch never lands inside or flush against an opening.
        /// </summary>
        private static bool IsClearOfDoors(BoundarySide lado, double posicion)
        {
            return lado.Puertas.All((DoorOpening puerta) => Math.Abs(posicion - puerta.Centro) > puerta.Ancho / 2.0 + 0.05);
        }

        /// <summary>
        /// In grid mode, splits the outline's bounding box into ceil(width / LightSpacing) columns
        /// and ceil(depth / LightSpacing) rows, at least one each, and puts a point at every cell
        /// centre that lies inside the room. Example: a width of 10 with spacing 4 gives 3 columns
        /// at offsets 1.67, 5 and 8.33.
        /// </summary>
        private static List<XYZ> ComputeLightPositions(RoomBoundary ambiente, CircuitSettings ajustes)
        {
            List<XYZ> puntos = new List<XYZ>();
            if (ajustes.LuzCuadricula)
            {
                double minX = ambiente.Contorno.Min((XYZ p) => p.X);
                double maxX = ambiente.Contorno.Max((XYZ p) => p.X);
                double minY = ambiente.Contorno.Min((XYZ p) => p.Y);
                double maxY = ambiente.Contorno.Max((XYZ p) => p.Y);
                int columnas = Math.Max(1, (int)Math.Ceiling((maxX - minX) / ajustes.LightSpacing));
                int filas = Math.Max(1, (int)Math.Ceiling((maxY - minY) / ajustes.LightSpacing));
                for (int i = 0; i < columnas; i++)
                {
                    for (int j = 0; j < filas; j++)
                    {
                        XYZ punto = new XYZ(minX + (((double)i + 0.5) * (maxX - minX) / (double)columnas), minY + (((double)j + 0.5) * (maxY - minY) / (double)filas), ambiente.Elevation);
                        // The containment test uses a point one unit above the room elevation.
                        // Cells whose centre falls outside an irregular outline are dropped.
                        if (ambiente.Room.IsPointInRoom(punto + XYZ.BasisZ))
                        {
                            puntos.Add(punto);
                        }
                    }
                }
            }
            // With grid mode off, or when no grid point fell inside, a single light goes at the
            // centroid, or at the room's location point when the centroid lies outside the room.
            if (puntos.Count == 0)
            {
                XYZ centro = ambiente.Centroide;
                if (!ambiente.Room.IsPointInRoom(centro + XYZ.BasisZ))
                {
                    LocationPoint locationPoint = ambiente.Room.Location as LocationPoint;
                    if (locationPoint != null)
                    {
                        centro = new XYZ(locationPoint.Point.X, locationPoint.Point.Y, ambiente.Elevation);
                    }
                }
                puntos.Add(centro);
            }
            return puntos;
        }

        /// <summary>
        /// Each light is placed in its own try, so one failure is logged and the room's remaining
        /// lights are still attempted.
        /// </summary>
        private static int PlaceLights(Document document, RoomBoundary ambiente, CircuitSettings ajustes, View3D vista3d, List<string> avisos)
        {
            int colocadas = 0;
            foreach (XYZ point in ComputeLightPositions(ambiente, ajustes))
            {
                try
                {
                    if (PlaceLight(document, ajustes.Light, point, ambiente, ajustes.LuzAltura, vista3d))
                    {
                        colocadas++;
                    }
                }
                catch (Exception ex)
                {
                    avisos.Add(ambiente.Room.Name + Resources.Messages.BWh() + ex.Message);
                }
            }
            return colocadas;
        }

        /// <summary>
        /// Looks straight up from half a unit above the point for the nearest floor, ceiling or
        /// roof face in the 3D view, and ignores hits farther than Unidades.Metros(8.0). A
        /// work-plane-based family is placed on that face, and a one-level hosted family on the hit
        /// element at the room's level. Anything else falls back to a level-based instance whose
        /// elevation is the hit height above the level or, with no hit, the configured height.
        /// </summary>
        private static bool PlaceLight(Document document, FamilySymbol simbolo, XYZ punto, RoomBoundary ambiente, double altura, View3D vista3d)
        {
            ReferenceWithContext referenceWithContext = null;
            if (vista3d != null)
            {
                referenceWithContext = new ReferenceIntersector(new ElementMulticategoryFilter(new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_Floors,
                    BuiltInCategory.OST_Ceilings,
                    BuiltInCategory.OST_Roofs
                }), FindReferenceTarget.Face, vista3d).FindNearest(punto + XYZ.BasisZ * 0.5, XYZ.BasisZ);
                if (referenceWithContext != null && referenceWithContext.Proximity > Unidades.Metros(8.0))
                {
                    referenceWithContext = null;
                }
            }
            FamilyPlacementType familyPlacementType = simbolo.Family.FamilyPlacementType;
            if (referenceWithContext != null && familyPlacementType == FamilyPlacementType.WorkPlaneBased)
            {
                Reference reference = referenceWithContext.GetReference();
                document.Create.NewFamilyInstance(reference, reference.GlobalPoint, XYZ.BasisX, simbolo);
                return true;
            }
            if (referenceWithContext != null && familyPlacementType == FamilyPlacementType.OneLevelBasedHosted)
            {
                // Hosted placement needs both the hit element and the room's level. If either is
                // missing, the code drops to the level-based fallback below.
                Element element = document.GetElement(referenceWithContext.GetReference());
                Level level = document.GetElement(ambiente.Room.LevelId) as Level;
                if (element != null && level != null)
                {
                    document.Create.NewFamilyInstance(referenceWithContext.GetReference().GlobalPoint, simbolo, element, level, StructuralType.NonStructural);
                    return true;
                }
            }
            // Reaching this point without a level throws, and PlaceLights records that as an issue
            // for the room.
            Level nivel = (document.GetElement(ambiente.Room.LevelId) as Level) ?? throw new InvalidOperationException(Resources.Messages.BWI());
            // Elevation is relative to the level. For example, a ceiling hit at Z 12 on a level at
            // elevation 2 gives 10.
            double elevacion = (referenceWithContext != null) ? (referenceWithContext.GetReference().GlobalPoint.Z - nivel.Elevation) : altura;
            document.Create.NewFamilyInstance(new XYZ(punto.X, punto.Y, nivel.Elevation), simbolo, nivel, StructuralType.NonStructural).get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM)?.Set(elevacion);
            return true;
        }

        /// <summary>
        /// Creates one wall device at distancia along the side and altura above the room elevation,
        /// branching on the family's placement type. Any failure, including an unsupported
        /// placement type, is logged under the room name and returns false, so callers count only
        /// successes.
        /// </summary>
        private static bool PlaceWallDevice(Document document, FamilySymbol simbolo, BoundarySide lado, double distancia, double altura, RoomBoundary ambiente, List<string> avisos)
        {
            try
            {
                XYZ puntoLado = lado.PointAlong(distancia);
                XYZ destino = new XYZ(puntoLado.X, puntoLado.Y, ambiente.Elevation + altura);
                FamilyPlacementType familyPlacementType = simbolo.Family.FamilyPlacementType;
                FamilyInstance familyInstance;
                if (familyPlacementType == FamilyPlacementType.WorkPlaneBased)
                {
                    // Work-plane families need a face reference. The wall side face nearest the
                    // target point supplies both the reference and the projected insertion point.
                    ValueTuple<Reference, XYZ>? cara = FindNearestWallFace(lado.Muro, destino);
                    if (cara == null)
                    {
                        throw new InvalidOperationException(Resources.Messages.BWi());
                    }
                    familyInstance = document.Create.NewFamilyInstance(cara.Value.Item1, cara.Value.Item2, lado.Direccion, simbolo);
                }
                else if (familyPlacementType == FamilyPlacementType.OneLevelBasedHosted)
                {
                    familyInstance = document.Create.NewFamilyInstance(destino, simbolo, lado.Direccion, lado.Muro, StructuralType.NonStructural);
                    familyInstance.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM)?.Set(altura);
                    // Regenerate makes FacingOrientation reflect the new instance before it is
                    // compared with the interior direction. A negative dot product means the
                    // device faces away from the room, so it is flipped.
                    document.Regenerate();
                    if (familyInstance.CanFlipFacing && familyInstance.FacingOrientation.DotProduct(lado.Interior) < 0.0)
                    {
                        familyInstance.flipFacing();
                    }
                }
                else
                {
                    if (familyPlacementType != FamilyPlacementType.OneLevelBased)
                    {
                        throw new InvalidOperationException(string.Format(Resources.Messages.BWJ(), simbolo.FamilyName, familyPlacementType));
                    }
                    Level level = (document.GetElement(ambiente.Room.LevelId) as Level) ?? throw new InvalidOperationException(Resources.Messages.BWI());
                    // Level-based families are placed at the level, pushed 0.05 along the interior
                    // vector, and given altura through the elevation parameter.
                    XYZ insercion = new XYZ(destino.X, destino.Y, level.Elevation) + lado.Interior * 0.05;
                    familyInstance = document.Create.NewFamilyInstance(insercion, simbolo, level, StructuralType.NonStructural);
                    familyInstance.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM)?.Set(altura);
                    document.Regenerate();
                    // The signed angle from the facing direction to the interior vector around Z
                    // is applied as a rotation about a vertical axis through the insertion point.
                    // Angles below 0.001 are left alone.
                    double angulo = familyInstance.FacingOrientation.AngleOnPlaneTo(lado.Interior, XYZ.BasisZ);
                    if (Math.Abs(angulo) > 0.001)
                    {
                        ElementTransformUtils.RotateElement(document, familyInstance.Id, Line.CreateBound(insercion, insercion + XYZ.BasisZ), angulo);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                avisos.Add(ambiente.Room.Name + Resources.Messages.gH() + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks both the interior and the exterior side faces of the wall and keeps the face
        /// whose projection of the point is closest, returning its reference and the projected
        /// point. It returns null when no face accepts the projection, and PlaceWallDevice turns
        /// that into an error.
        /// </summary>
        private static ValueTuple<Reference, XYZ>? FindNearestWallFace(Wall muro, XYZ punto)
        {
            List<Reference> caras = new List<Reference>();
            caras.AddRange(HostObjectUtils.GetSideFaces(muro, ShellLayerType.Interior));
            caras.AddRange(HostObjectUtils.GetSideFaces(muro, ShellLayerType.Exterior));
            ValueTuple<Reference, XYZ>? result = null;
            double menor = double.MaxValue;
            foreach (Reference reference in caras)
            {
                Face face = muro.GetGeometryObjectFromReference(reference) as Face;
                if (face != null)
                {
                    IntersectionResult intersectionResult = face.Project(punto);
                    if (intersectionResult != null && intersectionResult.Distance < menor)
                    {
                        menor = intersectionResult.Distance;
                        result = new ValueTuple<Reference, XYZ>?(new ValueTuple<Reference, XYZ>(reference, intersectionResult.XYZPoint));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Removes each span in quitar from rango, splitting a piece where a span falls inside it.
        /// Example: (1, 9) minus (3, 5) gives (1, 3) and (5, 9); subtracting (0, 2) then gives (2,
        /// 3) and (5, 9). Spans that only touch a piece leave it whole, and zero-length leftovers
        /// are dropped at the end.
        /// </summary>
        private static List<ValueTuple<double, double>> SubtractRanges(ValueTuple<double, double> rango, IEnumerable<ValueTuple<double, double>> quitar)
        {
            List<ValueTuple<double, double>> piezas = new List<ValueTuple<double, double>>
            {
                rango
            };
            foreach (ValueTuple<double, double> hueco in quitar)
            {
                List<ValueTuple<double, double>> restantes = new List<ValueTuple<double, double>>();
                foreach (ValueTuple<double, double> pieza in piezas)
                {
                    double desde = pieza.Item1;
                    double hasta = pieza.Item2;
                    // No overlap, so the piece is kept unchanged.
                    if (hueco.Item2 <= desde || hueco.Item1 >= hasta)
                    {
                        restantes.Add(new ValueTuple<double, double>(desde, hasta));
                    }
                    else
                    {
                        if (hueco.Item1 > desde)
                        {
                            restantes.Add(new ValueTuple<double, double>(desde, hueco.Item1));
                        }
                        if (hueco.Item2 < hasta)
                        {
                            restantes.Add(new ValueTuple<double, double>(hueco.Item2, hasta));
                        }
                    }
                }
                piezas = restantes;
            }
            return (from tramo in piezas
                    where tramo.Item2 > tramo.Item1
                    select tramo).ToList<ValueTuple<double, double>>();
        }

        /// <summary>
        /// Counts device instances per (room id, category id). Devices for which GetRoomOf finds no
        /// room are skipped. Light fixtures are counted only when they have an electrical
        /// connector, so a room holding only non-electrical fixtures is not treated as equipped
        /// with lights.
        /// </summary>
        private static Dictionary<ValueTuple<long, long>, int> CountExistingDevices(Document document)
        {
            Dictionary<ValueTuple<long, long>, int> conteo = new Dictionary<ValueTuple<long, long>, int>();
            List<BuiltInCategory> categorias = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_ElectricalFixtures,
                BuiltInCategory.OST_LightingDevices,
                BuiltInCategory.OST_LightingFixtures
            };
            foreach (FamilyInstance familyInstance in new FilteredElementCollector(document).WherePasses(new ElementMulticategoryFilter(categorias)).WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                Room room = CircuitosTableroCommand.GetRoomOf(document, familyInstance);
                if (room != null && familyInstance.Category != null)
                {
                    if (familyInstance.Category.Id.Value != (long)BuiltInCategory.OST_LightingFixtures || HasElectricalConnector(familyInstance))
                    {
                        ValueTuple<long, long> key = new ValueTuple<long, long>(room.Id.Value, familyInstance.Category.Id.Value);
                        int previo;
                        conteo[key] = 1 + (conteo.TryGetValue(key, out previo) ? previo : 0);
                    }
                }
            }
            return conteo;
        }

        /// <summary>
        /// Returns true as soon as any connector is in the electrical domain. A missing MEP model,
        /// a missing connector manager or any error gives false.
        /// </summary>
        private static bool HasElectricalConnector(FamilyInstance instancia)
        {
            try
            {
                ConnectorManager connectorManager = instancia.MEPModel?.ConnectorManager;
                if (connectorManager == null)
                {
                    return false;
                }
                foreach (object conector in connectorManager.Connectors)
                {
                    if (((Connector)conector).Domain == Domain.DomainElectrical)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Prefers a placed instance of the symbol. With none, it opens the family document, looks
        /// for an electrical connector element and closes the document without saving. Errors count
        /// as true, so an unreadable family is treated as having a connector. It runs before the
        /// placement transaction opens, because EditFamily is not permitted while the document is
        /// modifiable.
        /// </summary>
        private static bool SymbolHasElectricalConnector(Document document, FamilySymbol simbolo)
        {
            bool result;
            try
            {
                FamilyInstance familyInstance = new FilteredElementCollector(document).WherePasses(new FamilyInstanceFilter(document, simbolo.Id)).OfType<FamilyInstance>().FirstOrDefault<FamilyInstance>();
                if (familyInstance != null)
                {
                    result = HasElectricalConnector(familyInstance);
                }
                else
                {
                    Document familyDocument = document.EditFamily(simbolo.Family);
                    try
                    {
                        result = new FilteredElementCollector(familyDocument).OfClass(typeof(ConnectorElement)).Cast<ConnectorElement>().Any((ConnectorElement conector) => conector.Domain == Domain.DomainElectrical);
                    }
                    finally
                    {
                        familyDocument.Close(false);
                    }
                }
            }
            catch (Exception)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Only presence matters here, and the counts stored by CountExistingDevices are not
        /// compared.
        /// </summary>
        private static bool HasExisting(Dictionary<ValueTuple<long, long>, int> conteo, Room room, BuiltInCategory categoria)
        {
            return conteo.ContainsKey(new ValueTuple<long, long>(room.Id.Value, (long)categoria));
        }

        /// <summary>
        /// Uses the first 3D view that is neither a template nor a perspective view. Otherwise it
        /// creates an isometric view from the first 3D view type, which requires the open
        /// transaction, and returns null when no such type exists.
        /// </summary>
        private static View3D GetOrCreate3DView(Document document)
        {
            View3D view3D = new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault((View3D vista) => !vista.IsTemplate && !vista.IsPerspective);
            if (view3D != null)
            {
                return view3D;
            }
            ViewFamilyType viewFamilyType = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault((ViewFamilyType tipo) => tipo.ViewFamily == ViewFamily.ThreeDimensional);
            if (viewFamilyType != null)
            {
                return View3D.CreateIsometric(document, viewFamilyType.Id);
            }
            return null;
        }

        /// <summary>
        /// Orders a category's symbols so that families starting with the u() prefix come first,
        /// then by family name and type name. Preferred families therefore top the dialog lists and
        /// are what FindSymbolByName falls back to.
        /// </summary>
        internal static List<FamilySymbol> GetSortedSymbols(Document document, BuiltInCategory categoria)
        {
            return new FilteredElementCollector(document).OfCategory(categoria).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .OrderBy((FamilySymbol simbolo) => !simbolo.FamilyName.StartsWith(Resources.Messages.u()) ? 1 : 0)
                .ThenBy((FamilySymbol simbolo) => simbolo.FamilyName)
                .ThenBy((FamilySymbol simbolo) => simbolo.Name)
                .ToList<FamilySymbol>();
        }

        /// <summary>
        /// This label format is shared by the dialog lists and the saved settings, so changing it
        /// stops previously saved choices from matching.
        /// </summary>
        internal static string GetSymbolLabel(FamilySymbol simbolo)
        {
            return simbolo.FamilyName + Resources.Messages.aTR() + simbolo.Name;
        }

        /// <summary>
        /// nombres must be index-aligned with simbolos. An unknown name falls back to the first
        /// symbol, and an empty list yields null.
        /// </summary>
        internal static FamilySymbol FindSymbolByName(List<FamilySymbol> simbolos, List<string> nombres, string nombre)
        {
            int indice = nombres.IndexOf(nombre);
            if (indice < 0)
            {
                return simbolos.FirstOrDefault<FamilySymbol>();
            }
            return simbolos[indice];
        }

        /// <summary>
        /// A room counts only when it has a location and positive area.
        /// </summary>
        internal static bool IsPlacedRoom(Room room)
        {
            return room.Area > 0.0 && room.Location != null;
        }

        /// <summary>
        /// Options resolved for one run or one preview. Lengths hold the Unidades-converted values.
        /// A null symbol means the category is off or has no type available, and callers test the
        /// symbol rather than the original toggle.
        /// </summary>
        private sealed class CircuitSettings
        {
            public FamilySymbol Toma;

            public FamilySymbol Interruptor;

            public FamilySymbol Light;

            public double TomaAltura;

            public double TomaSep;

            /// <summary>
            /// Distance kept free at both ends of each wall side before outlets are spread.
            /// </summary>
            public double TomaEsquina;

            /// <summary>
            /// Extra clearance added on each side of every opening before outlets are spread.
            /// </summary>
            public double TomaVano;

            public double IntAltura;

            public double IntVano;

            /// <summary>
            /// When false only the widest door gets a switch, and when true every door does.
            /// </summary>
            public bool IntTodas;

            /// <summary>
            /// Grid layout when true; otherwise a single light per room.
            /// </summary>
            public bool LuzCuadricula;

            public double LightSpacing;

            public double LuzAltura;

            /// <summary>
            /// Skip a category in rooms that already had a device of that category when the command
            /// started.
            /// </summary>
            public bool Omitir;
        }
    }
}
