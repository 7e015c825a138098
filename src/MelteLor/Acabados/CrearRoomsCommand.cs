/*
 * Creates rooms on one chosen level or on every level, driven by a form that also decides whether
 * old rooms are deleted, whether new rooms are numbered and whether the link types in use become
 * room bounding. Ejecutar does all edits in one transaction: it sets the link parameter, picks a
 * phase, then runs CreateRooms per level inside its own subtransaction, so a failing level is
 * rolled back and reported while the rest are kept. CreateRooms places rooms, ties them to the
 * next higher level and deletes those without area or judged by EnTecho to rest on elements.
 * NumberRooms gives surviving default-numbered rooms the lowest free numbers, and all counts feed
 * the closing summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using App.Icons;
using Geometry;
using MelteLor.Comun;

namespace MelteLor.Acabados
{
    /// <summary>
    /// `Acabados -> Rooms` — Room creation
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public class CrearRoomsCommand : ComandoSeguro
    {
        private const string Titulo = "Crear habitaciones";
        private const double Ft = 0.3048;
        internal const string Ambiente = "AMBIENTE";

        /// <summary>
        /// Returns Cancelled when the license check, the form or a missing level choice stops the
        /// run, and Failed with message set when there is no active document, the document is a
        /// family, the main transaction does not commit or an unexpected exception escapes.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true))
            {
                return Result.Cancelled;
            }

            UIApplication app = commandData.Application;
            UIDocument uidoc = app.ActiveUIDocument;
            if (uidoc == null)
            {
                message = Resources.Messages.axC();
                return Result.Failed;
            }

            Document doc = uidoc.Document;
            if (doc.IsFamilyDocument)
            {
                message = Resources.Messages.anU();
                return Result.Failed;
            }

            try
            {
                // Sorted by elevation because the next higher level of each level is later taken
                // as the first entry of this list above it.
                List<Level> niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(lv => lv.Elevation).ToList();
                if (niveles.Count == 0)
                {
                    Aviso.Mostrar(Resources.Messages.FA(), Resources.Messages.CbR());
                    return Result.Cancelled;
                }

                string rTodos = Resources.Messages.BGp();
                string rPiso = Resources.Messages.aHJ();
                string rBorrar = Resources.Messages.CbS();
                string rArea = Resources.Messages.CbT();
                string rExt = Resources.Messages.BLv();
                Formulario f = new Formulario(Resources.Messages.FA(), Resources.Messages.Cbr());
                f.BotonAceptar = Resources.Messages.FA();
                f.SiNo(rTodos, Resources.Messages.BJA(), false);
                f.Nivel(rPiso, Resources.Messages.yx(), doc);
                f.MostrarSi(rPiso, rTodos, 0);
                f.SiNo(rBorrar, Resources.Messages.Cbs(), false);
                f.SiNo(rArea, Resources.Messages.Cbt(), false);
                // The link question is only added when link types are in use, so its answer is
                // read further down only under the same condition.
                List<RevitLinkType> extTipos = GeometryHelpers.GetLinkTypesInUse(doc);
                if (extTipos.Count > 0)
                {
                    f.SiNo(rExt, Resources.Messages.CbU() + string.Join(Resources.Messages.gX(), extTipos.Select(tp => tp.Name)) + Resources.Messages.ge(), false);
                }

                if (!f.Mostrar(app))
                {
                    return Result.Cancelled;
                }

                bool todos = f.LeerSiNo(rTodos);
                bool borrar = f.LeerSiNo(rBorrar);
                bool areaEnMetros = f.LeerSiNo(rArea);
                // Running totals per numbering key, summed over every level that gets numbered.
                Dictionary<string, int> aumentarNumeros = new Dictionary<string, int>();
                bool externos = extTipos.Count > 0 && f.LeerSiNo(rExt);
                Level elegido = f.LeerNivel(rPiso);
                List<Level> seleccion;
                if (todos)
                {
                    seleccion = niveles;
                }
                else
                {
                    if (elegido == null)
                    {
                        Aviso.Mostrar(Resources.Messages.FA(), Resources.Messages.Cbu());
                        return Result.Cancelled;
                    }

                    seleccion = new List<Level> { elegido };
                }

                // log collects one line per level and errores one line per failed level; both end
                // up in the detail list of the final report.
                List<string> log = new List<string>();
                List<string> errores = new List<string>();
                List<string> externosNuevos = new List<string>();
                int creadas = 0;
                int borradas = 0;
                int redundantes = 0;
                int vacias = 0;
                int aticos = 0;

                using (Transaction t = new Transaction(doc, Resources.Messages.CbV()))
                {
                    t.Start();

                    // The preprocessor is set once on the outer transaction, so failures raised by
                    // room creation and deletion on any level pass through SinAvisos.
                    FailureHandlingOptions opc = t.GetFailureHandlingOptions();
                    opc.SetFailuresPreprocessor(new SinAvisos());
                    t.SetFailureHandlingOptions(opc);

                    if (externos)
                    {
                        // Set(1) is only attempted when the parameter exists and is writable; a
                        // link type that cannot be changed is written to the log instead of the
                        // success list.
                        foreach (RevitLinkType tp in extTipos)
                        {
                            Parameter p = tp.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
                            if (p != null && !p.IsReadOnly && p.Set(1))
                            {
                                externosNuevos.Add(tp.Name);
                            }
                            else
                            {
                                log.Add(Resources.Messages.Cbv() + tp.Name + Resources.Messages.ajT());
                            }
                        }

                        // Regenerating puts the changed link setting into effect before any room
                        // is placed against those links.
                        doc.Regenerate();
                    }

                    // Phase of the active view, if it has one; it is used for
                    // every level instead of the phase of the level's plans.
                    ElementId faseVistaId = uidoc.ActiveView?.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId();
                    // faseVista stays null when there is no active view, the view has no phase
                    // parameter or the parameter holds InvalidElementId.
                    Phase faseVista = faseVistaId != null && faseVistaId != ElementId.InvalidElementId
                        ? doc.GetElement(faseVistaId) as Phase : null;

                    foreach (Level lv in seleccion)
                    {
                        // The next level must be more than 0.01 ft higher; with levels at 0, 10,
                        // 10.005 and 20 ft, level 10 gets 20 as its upper level, and the highest
                        // level gets null.
                        Level sup = niveles.FirstOrDefault(l => l.Elevation > lv.Elevation + 0.01);

                        // A level is skipped when every plan is a template or belongs to another
                        // level, which also holds when the document has no plans at all.
                        if (new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                            .All(vp => vp.IsTemplate || vp.GenLevel?.Id != lv.Id))
                        {
                            log.Add(lv.Name + Resources.Messages.CbW());
                            continue;
                        }

                        // Room phase: that of the active view, otherwise that of
                        // a plan of the level (null if none has a phase).
                        Phase faseNivel = faseVista ?? FindLevelPhase(doc, lv);
                        // The plan phase is logged only when it replaced a missing view phase, so
                        // the user can see which phase each level used.
                        if (faseVista == null && faseNivel != null)
                        {
                            log.Add(lv.Name + Resources.Messages.Cbw() + faseNivel.Name + Resources.Messages.CbX());
                        }
                        // One subtransaction per level lets an exception discard just that level's
                        // rooms and deletions while earlier levels stay in the outer transaction.
                        using (SubTransaction st = new SubTransaction(doc))
                        {
                            st.Start();
                            try
                            {
                                RoomBuildResult r = CreateRooms(doc, lv, sup, faseNivel, borrar);
                                // Numbering runs only when the areaEnMetros answer is yes and the
                                // level kept at least one room; Nuevas holds only the rooms that
                                // survived the filters.
                                if (areaEnMetros && r.Nuevas.Count > 0)
                                {
                                    foreach (KeyValuePair<string, int> par in NumberRooms(doc, r.Nuevas, faseNivel))
                                    {
                                        // Adds this level's count for the key to the total
                                        // gathered from earlier levels.
                                        aumentarNumeros[par.Key] = CollectionExtensions.GetValueOrDefault(aumentarNumeros, par.Key) + par.Value;
                                    }
                                }

                                // Totals are added only after the commit, so a level that throws
                                // contributes nothing to the counts.
                                st.Commit();
                                aticos += r.Aticos;
                                borradas += r.Borradas;
                                creadas += r.Creadas;
                                redundantes += r.Redundantes;
                                vacias += r.Vacias;
                                log.Add(string.Format(Resources.Messages.Cbx(), lv.Name, r.Creadas, r.Redundantes, r.Vacias,
                                    r.Borradas, sup != null ? sup.Name : Resources.Messages.CbY()));
                            }
                            catch (Exception m)
                            {
                                // The status check avoids rolling back a subtransaction that
                                // already finished, for example when the exception came from the
                                // commit itself.
                                if (st.GetStatus() == TransactionStatus.Started)
                                {
                                    st.RollBack();
                                }

                                errores.Add(Resources.Messages.bLk() + lv.Name + Resources.Messages.Cby() + lv.Id.Value + Resources.Messages
                                    .CbZ() + m.Message);
                            }
                        }
                    }

                    // A failed outer commit discards every level at once, so only the error list
                    // is shown and the counters are not reported.
                    if (t.Commit() != TransactionStatus.Committed)
                    {
                        Informe.Mostrar(Resources.Messages.FA(), Resources.Messages.CaL(), errores);
                        return Result.Failed;
                    }
                }

                // The created count is always shown; the other lines appear only when their count
                // is non-zero or, for deleted rooms, when deletion was requested.
                List<string> res = new List<string> { Resources.Messages.Cbz() + creadas };
                if (aumentarNumeros.Count > 0)
                {
                    // Only the total stored under the bmg key is shown, since NumberRooms counts
                    // under that key alone.
                    res.Add(CollectionExtensions.GetValueOrDefault(aumentarNumeros, Resources.Messages.bmg()) + Resources.Messages.CCA());
                }

                if (errores.Count > 0)
                {
                    res.Add(Resources.Messages.CCa() + errores.Count + Resources.Messages.CCB());
                }

                if (externosNuevos.Count > 0)
                {
                    res.Add(Resources.Messages.CCb() + string.Join(Resources.Messages.gX(), externosNuevos));
                }

                if (borrar)
                {
                    res.Add(Resources.Messages.CCC() + borradas);
                }

                if (redundantes > 0)
                {
                    res.Add(redundantes + Resources.Messages.CCc());
                }

                if (vacias > 0)
                {
                    res.Add(Resources.Messages.CCa() + vacias + Resources.Messages.CCD());
                }

                if (aticos > 0)
                {
                    res.Add(aticos + Resources.Messages.CCd());
                }

                res.Add(Resources.Messages.CCE());

                List<string> detalle = new List<string>();
                detalle.AddRange(log);
                detalle.AddRange(errores);
                Informe.Mostrar(Resources.Messages.FA(), string.Join(Environment.NewLine, res), detalle);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Per-level counts returned by CreateRooms; Creadas always equals the number of ids in
        /// Nuevas.
        /// </summary>
        internal sealed class RoomBuildResult
        {
            public int Creadas;
            public int Redundantes;
            public int Vacias;
            public int Aticos;
            public int Borradas;
            public List<ElementId> Nuevas = new List<ElementId>();
        }

        /// <summary>Creates the rooms of a level: optionally deletes its current
        /// rooms first, then deletes the new rooms that have no area (redundant
        /// when another room lies at their point, empty otherwise) and those
        /// that sit on top of the level's elements.</summary>
        internal static RoomBuildResult CreateRooms(Document doc, Level lv, Level sup, Phase faseNivel, bool borrar)
        {
            RoomBuildResult r = new RoomBuildResult();

            if (borrar)
            {
                // With a known phase only rooms of that phase on this level are deleted; with a
                // null phase every room on the level goes, whatever its phase.
                List<ElementId> ids = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                    .Where(e => e.LevelId == lv.Id && (faseNivel == null || e.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() == faseNivel.Id))
                    .Select(e => e.Id).ToList();
                r.Borradas = ids.Count;
                if (r.Borradas > 0)
                {
                    doc.Delete(ids);
                }
            }

            // Without a phase the overload that takes only the level is used.
            ICollection<ElementId> rooms = faseNivel != null
                ? doc.Create.NewRooms2(lv, faseNivel)
                : doc.Create.NewRooms2(lv);
            // Regenerating makes the areas and locations of the new rooms readable before they are
            // tested.
            doc.Regenerate();

            List<ElementId> redundantes = new List<ElementId>();
            List<ElementId> vacias = new List<ElementId>();
            List<ElementId> aticos = new List<ElementId>();
            foreach (ElementId rid in rooms)
            {
                // Ids that do not resolve to a spatial element are skipped and counted nowhere.
                if (!(doc.GetElement(rid) is SpatialElement nuevo))
                {
                    continue;
                }

                // The room's upper limit becomes the next level with zero offset, so its height
                // reaches that level; rooms on the highest level keep their default limit.
                if (sup != null)
                {
                    Parameter b = nuevo.get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL);
                    if (b != null && !b.IsReadOnly)
                    {
                        b.Set(sup.Id);
                    }

                    Parameter off = nuevo.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET);
                    if (off != null && !off.IsReadOnly)
                    {
                        off.Set(0.0);
                    }
                }

                // An area that cannot be read counts as zero, sending the room down the redundant
                // or empty path.
                double area;
                try
                {
                    area = nuevo.Area;
                }
                catch
                {
                    area = 0.0;
                }

                // A room with area is either dropped as resting on elements or kept and remembered
                // for numbering.
                if (area > 0.0)
                {
                    if (EnTecho(doc, nuevo, lv))
                    {
                        aticos.Add(rid);
                    }
                    else
                    {
                        r.Creadas++;
                        r.Nuevas.Add(rid);
                    }

                    continue;
                }

                // Example: with the level at 10 ft the probe point is at about 13.28 ft, the same
                // X and Y as the room's location point.
                bool haytecho;
                try
                {
                    // another room is looked for at the room's point,
                    // one meter above the level.
                    haytecho = nuevo.Location is LocationPoint centro
                               && (faseNivel != null ? doc.GetRoomAtPoint(new XYZ(centro.Point.X, centro.Point.Y, lv.ProjectElevation + 1.0 / Ft), faseNivel) : doc.GetRoomAtPoint(new XYZ(centro.Point.X, centro.Point.Y, lv.ProjectElevation + 1.0 / Ft))) is Room techo
                               && techo.Id != nuevo.Id;
                }
                catch
                {
                    // A failed lookup marks the room as empty rather than redundant.
                    haytecho = false;
                }

                if (haytecho)
                {
                    redundantes.Add(rid);
                }
                else
                {
                    vacias.Add(rid);
                }
            }

            // Deletion waits until every new room has been classified, so each point lookup above
            // saw all the rooms placed on this level.
            if (redundantes.Count > 0)
            {
                doc.Delete(redundantes);
            }

            if (vacias.Count > 0)
            {
                doc.Delete(vacias);
            }

            if (aticos.Count > 0)
            {
                doc.Delete(aticos);
            }

            // The final regeneration leaves the model current for numbering and for the next
            // level's room creation.
            doc.Regenerate();
            r.Redundantes = redundantes.Count;
            r.Vacias = vacias.Count;
            r.Aticos = aticos.Count;
            return r;
        }

        /// <summary>
        /// Numbers the new rooms that still have a default number, ordered by
        /// level, row and position, with the lowest numbers not yet used by
        /// any room of the document. Returns how many rooms were numbered.
        /// </summary>
        internal static Dictionary<string, int> NumberRooms(Document doc, IEnumerable<ElementId> nuevas, Phase fase)
        {
            // Counts of numbered rooms per key; only the bmg key is ever filled here.
            Dictionary<string, int> porLetra = new Dictionary<string, int>();
            // Numbers already taken anywhere in the document, across all levels and phases, read
            // from the first group of the CCe pattern, ignoring case.
            HashSet<int> manuales = new HashSet<int>();
            foreach (Element e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
            {
                Match m = Regex.Match((e.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? Resources.Messages.bu()).Trim(), Resources.Messages.CCe(),
                    RegexOptions.IgnoreCase);
                if (m.Success && int.TryParse(m.Groups[1].Value, out int n))
                {
                    manuales.Add(n);
                }
            }

            // Candidates are ordered by level elevation, then by rows from high to low Y, then by
            // X; rows come from rounding Y/3, so Y values of 9.2 and 10.4 share row 3 while 11.2
            // falls in row 4. Rooms without a location point sort as 0.
            List<Room> ambientes = nuevas.Select(doc.GetElement).OfType<Room>().Where(r => IsDefaultRoomName(r.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString()))
                .OrderBy(r => (doc.GetElement(r.LevelId) as Level)?.Elevation ?? 0.0).ThenByDescending(r => Math.Round(((r.Location as LocationPoint)?.Point.Y ?? 0.0) / 3.0))
                .ThenBy(r => (r.Location as LocationPoint)?.Point.X ?? 0.0).ToList();
            // Numbering starts at 1 and skips taken values; with 1, 2 and 4 taken, three rooms
            // receive 3, 5 and 6.
            int siguiente = 1;
            foreach (Room r in ambientes)
            {
                while (manuales.Contains(siguiente))
                {
                    siguiente++;
                }

                try
                {
                    // When setting the number fails the room is skipped and the number stays free,
                    // so the next room receives it.
                    r.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.Set(string.Format(Resources.Messages.CCF(), Resources.Messages.bmg(), siguiente));
                }
                catch
                {
                    continue;
                }

                // Marking the number as taken keeps later rooms, and the loop above, from reusing
                // it.
                manuales.Add(siguiente);
                porLetra[Resources.Messages.bmg()] = CollectionExtensions.GetValueOrDefault(porLetra, Resources.Messages.bmg()) + 1;
            }

            // An empty dictionary means no room was numbered.
            return porLetra;
        }

        /// <summary>true if the room number is empty or a default one, so the
        /// room may be numbered.</summary>
        internal static bool IsDefaultRoomName(string numero)
        {
            // A null number is replaced by bu() and trimmed; an empty result counts as a default
            // number.
            string n = (numero ?? Resources.Messages.bu()).Trim();
            if (n.Length == 0)
            {
                return true;
            }

            // Short texts only: up to 12 characters containing BLs with accents ignored, or up to
            // 6 characters starting with CCf, or exactly bmg, ignoring case.
            if (Formulario.ContainsIgnoringAccents(n, Resources.Messages.BLs()) && n.Length <= 12)
            {
                return true;
            }

            if (n.StartsWith(Resources.Messages.CCf(), StringComparison.OrdinalIgnoreCase) && n.Length <= 6)
            {
                return true;
            }

            return n.Equals(Resources.Messages.bmg(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>text listing the counts per key, the other keys first
        /// and the largest counts first.</summary>
        internal static string SummarizeCounts(Dictionary<string, int> porLetra)
        {
            // Sorting descending on a boolean puts true before false, so keys other than bmg come
            // first; CCF receives the count as its first argument and the key as its second.
            return string.Join(Resources.Messages.gX(), porLetra.OrderByDescending(kv => kv.Key != Resources.Messages.bmg()).ThenByDescending(kv => kv.Value)
                .Select(kv => string.Format(Resources.Messages.CCF(), kv.Value, kv.Key)));
        }

        /// <summary>
        /// Room phase of a level: the phase of the first non-template plan of
        /// the level that has one, floor plans first; null if none has.
        /// </summary>
        internal static Phase FindLevelPhase(Document doc, Level lv)
        {
            // Floor plans are tried before other plan types; plans within each group keep the
            // collector's order, and plans without a valid phase are passed over.
            return new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(vp => !vp.IsTemplate && vp.GenLevel?.Id == lv.Id)
                .OrderBy(vp => vp.ViewType == ViewType.FloorPlan ? 0 : 1)
                .Select(vp =>
                {
                    ElementId pid = vp.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId();
                    return pid == null || pid == ElementId.InvalidElementId ? null : doc.GetElement(pid) as Phase;
                }).FirstOrDefault(p => p != null);
        }

        /// <summary>
        /// true if no boundary of the room comes from a link or from a wall
        /// based at the level, and no element under the room ends at the
        /// level's elevation.
        /// </summary>
        private static bool EnTecho(Document doc, SpatialElement e, Level lv)
        {
            // 50 mm expressed in feet, the internal unit of the model.
            double tol = 50.0 / 304.8;
            // A null boundary is treated as no loops, leaving the decision to the bounding-box
            // test below.
            foreach (IList<BoundarySegment> bucle in e.GetBoundarySegments(new SpatialElementBoundaryOptions()) ?? new List<IList<BoundarySegment>>())
            {
                foreach (BoundarySegment s in bucle)
                {
                    // A boundary drawn by a linked element means the room is not dropped.
                    if (s.LinkElementId != ElementId.InvalidElementId)
                    {
                        return false;
                    }

                    // A wall whose base, its level elevation plus base offset, lies within 50 mm
                    // of the level keeps the room; for example a base offset of 0.1 ft on the same
                    // level gives 0.1 < 0.164.
                    if (doc.GetElement(s.ElementId) is Wall pared && doc.GetElement(pared.LevelId) is Level lp
                        && Math.Abs(lp.ProjectElevation + ((pared.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0.0)) - lv.ProjectElevation) < tol)
                    {
                        return false;
                    }
                }
            }

            // Without a bounding box the room is kept.
            BoundingBoxXYZ bb = e.get_BoundingBox(null);
            if (bb == null)
            {
                return false;
            }

            // The room is dropped only when no collected element has its box top within 100 mm of
            // the level and its box overlapping the room's box in plan; boxes that merely touch at
            // an edge do not count.
            return
                !GeometryHelpers.CollectElements(doc, true).Any(t =>
                {
                    BoundingBoxXYZ tb = t.Caja;
                    return tb != null && Math.Abs(tb.Max.Z - lv.ProjectElevation) < 100.0 / 304.8 && tb.Max.X > bb.Min.X && tb.Min.X < bb.Max.X && tb.Max.Y > bb.Min.Y && tb.Min.Y < bb.Max.Y;
                });
        }
    }
}
