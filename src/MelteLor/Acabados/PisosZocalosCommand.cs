/*
 * Builds, for each chosen room, the screed (contrapiso) slab, the finished floor (piso) and
 * skirting walls (zócalos), first as geometry in memory and then as Revit elements. Calcular turns
 * the form's values into one RoomPlane per room: PerfilesContrapiso cuts the room outline into
 * slab profiles, TrazarZocalos traces skirting curves along the hosts that bound the room, and
 * RecortarPiso removes the skirting bands from the finished floor. The same Calcular output drives
 * both the form's 3D preview and the final drawing. Ejecutar then creates each room's elements in
 * its own transaction inside one transaction group, checks their areas and overlaps, and stamps
 * them with the room's UniqueId in extensible storage. That stamp makes later runs refuse rooms
 * already done, and the results are gathered into one report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;

namespace MelteLor.Acabados
{
    // Llena cada habitación con el contrapiso y el piso terminado y coloca los contrazócalos
    // a lo largo de los muros que la limitan.
    [Transaction(TransactionMode.Manual)]
    public partial class PisosZocalosCommand : ComandoSeguro
    {
        private const string Titulo = "Pisos y contrazócalos";
        /// <summary>
        /// Revit works in feet internally; multiplying by Ft gives metres and by Ft * Ft gives
        /// square metres, which is how every reported area and area threshold below is expressed.
        /// </summary>
        private const double Ft = 0.3048;
        private const string NombreEsquema = "MelteLorPisosHabitacion";
        private const string CampoRoom = "RoomKey";
        /// <summary>
        /// Caps how many rooms the preview recomputes on each refresh, so a large selection keeps
        /// the preview responsive; the final drawing always uses every room.
        /// </summary>
        private const int MaxVista = 12;

        /// <summary>
        /// Schema GUID written on every created element. TagAnterior is only read, in
        /// HabitacionesProcesadas, so elements stamped under either schema count as already
        /// processed.
        /// </summary>
        internal static readonly Guid Tag = new Guid(Resources.Messages.avd());
        internal static readonly Guid TagAnterior = new Guid(Resources.Messages.avE());

        /// <summary>
        /// Per-room key: the element id as an invariant-culture string. The form's per-room fields,
        /// LeerCapas, TieneValoresPropios and the preview ordering all match on this exact text, so
        /// its format must not change in one place only.
        /// </summary>
        private static string RoomKey(Room room)
        {
            return room.Id.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the three types and the skirting height, from the shared fields when hab is null
        /// or from that room's values otherwise, and validates them together. It returns null with
        /// a message when a type is missing, when the screed and floor types are the same, when the
        /// skirting type is not a basic wall, or when the height or skirting width is too small. A
        /// FloorType whose thickness Espesor rejects also ends here as an error rather than an
        /// exception.
        /// </summary>
        private static LayerSpec? LeerCapas(Formulario f, Document d, string? hab, out string error)
        {
            // An out parameter must be assigned on every path, so error gets its starting value
            // before any read that can fail.
            error = Resources.Messages.bu();
            var contrapiso = hab == null ? f.LeerTipo<FloorType>(Resources.Messages.acS()) : f.LeerTipo<FloorType>(Resources.Messages.acS(), hab);
            var piso = hab == null ? f.LeerTipo<FloorType>(Resources.Messages.acw()) : f.LeerTipo<FloorType>(Resources.Messages.acw(), hab);
            var zocalo = hab == null ? f.LeerTipo<WallType>(Resources.Messages.aDA()) : f.LeerTipo<WallType>(Resources.Messages.aDA(), hab);
            // The height comes back in Revit internal units, so it can be compared directly with
            // ShortCurveTolerance and later becomes LayerSpec.Altura.
            double e = hab == null ? f.LeerCmEnPies(Resources.Messages.bvQ()) : f.LeerCmEnPies(Resources.Messages.bvQ(), hab);
            if (contrapiso == null || piso == null || zocalo == null) { error = Resources.Messages.CCS(); return null; }
            if (contrapiso.Id == piso.Id) { error = Resources.Messages.CCs(); return null; }
            if (zocalo.Kind != WallKind.Basic) { error = Resources.Messages.CCT(); return null; }
            if (e <= d.Application.ShortCurveTolerance || zocalo.Width <= 0) { error = Resources.Messages.CCt(); return null; }
            // Both thicknesses are measured once here from the types' compound structures and
            // carried in LayerSpec, so every later step uses the same values.
            try { return new LayerSpec(contrapiso, piso, zocalo, Espesor(contrapiso), Espesor(piso), e); }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        // Una sola lectura por habitación: el dibujo final y la vista 3D usan el mismo cálculo.
        private static PlaneSet? Calcular(Formulario form, Document doc, IList<Room> rooms, List<string> errores, List<string> avisos, out string error)
        {
            // The shared fields are validated first; if they fail, no room is computed and the
            // caller receives null together with the message.
            if (LeerCapas(form, doc, null, out error) == null) return null;
            // UniqueIds of rooms whose elements already carry a stamp; such rooms are rejected one
            // by one below.
            var procesadas = HabitacionesProcesadas(doc);
            // All host walls, used as obstacles for the skirting offset; the simple-type subset
            // (acabados) is also subtracted from the screed and used to trim skirting ends.
            var muros = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();
            var acabados = muros.Where(w => GeometryHelpers.IsSimpleWallType(w.WallType)).ToList();
            var candidatos = GeometryHelpers.CollectCandidateElements(doc, true);
            // Structure comes from the host and its links through FiltrarEstructura, minus
            // simple-type walls, so that finish walls trim skirtings only through
            // RecortarPorAcabados and never split them as structure.
            var estructura = GeometryHelpers.CollectWithLinkedElements(doc, FiltrarEstructura, false)
                .Where(e => !(e.E is Wall w) || !GeometryHelpers.IsSimpleWallType(w.WallType)).ToList();
            // The link list is added to the warnings once per computation, not once per room.
            string vinculos = GeometryHelpers.BuildLinkListText(doc);
            if (vinculos != null) avisos.Add(vinculos);

            var planes = new List<RoomPlane>();
            // Each room runs in its own try, so one failing room adds an error or warning and the
            // rest still get computed.
            foreach (Room room in rooms)
            {
                string prefijo = Resources.Messages.CBp() + room.Number + Resources.Messages.Cby() + room.Id.Value.ToString() + Resources.Messages.Sc();
                try
                {
                    // A room with no positive area or no location point has no usable boundary and
                    // is rejected before any geometry work.
                    if (room.Area <= 0 || room.Location == null) throw new InvalidOperationException(Resources.Messages.CCU());
                    var nivel = doc.GetElement(room.LevelId) as Level;
                    if (nivel == null) throw new InvalidOperationException(Resources.Messages.CCu());
                    // A room already stamped by an earlier run is refused, so a second run never
                    // doubles its floors and skirtings.
                    if (procesadas.Contains(room.UniqueId)) throw new InvalidOperationException(Resources.Messages.CCV());
                    // A null from LeerCapas becomes an exception carrying its message, which the
                    // catch below turns into this room's error line.
                    var capas = LeerCapas(form, doc, RoomKey(room), out string errorCapas) ?? throw new InvalidOperationException(errorCapas);
                    double zNivel = nivel.ProjectElevation;
                    // The screed base may differ from the level elevation; any difference is
                    // reported in metres, e.g. a base 0.5 ft above the level gives a warning
                    // showing 0.1524.
                    double zBase = GeometryHelpers.GetSnappedCeilingHeight(doc, room, zNivel);
                    if (Math.Abs(zBase - zNivel) > 1e-9)
                        avisos.Add(prefijo + string.Format(Resources.Messages.CCv(), (zBase - zNivel) * Ft));
                    // zTop is the top of the screed; skirtings start here and the finished floor
                    // sits on top of it.
                    double zTop = zBase + capas.UnderlayThickness;
                    var (contrapiso, contorno, bruta, neta, vacio) = PerfilesContrapiso(room, candidatos, acabados, zBase, zTop, prefijo, avisos);
                    // vacio is the plan area (sq ft) that the viga solid removed from the slab; it
                    // is reported only when it exceeds 0.05 m².
                    if (vacio * Ft * Ft > 0.05)
                        avisos.Add(prefijo + string.Format(Resources.Messages.CCW(), vacio * Ft * Ft));
                    var tramos = GeometryHelpers.BuildBoundaryCurves(doc, contorno);
                    var caras = GeometryHelpers.ExtractFaceLoops(tramos, candidatos);
                    // Face loops are used when ExtractFaceLoops returns them, otherwise the raw
                    // boundary pieces, and desdeCaras tells TrazarZocalos which side test to
                    // apply. The skirting height is floor thickness plus Altura because the
                    // skirting starts on the screed, below the finished floor.
                    var curvas = TrazarZocalos(doc, room, caras ?? tramos, caras != null, zTop, capas.FloorThickness + capas.Altura, capas.Zocalo.Width, muros, estructura, avisos);
                    // The same 0.05 m² test as above: only when the viga solid really cut the slab
                    // are the skirting curves clipped to it. That solid is fetched between 0.3 m
                    // below and 0.1 m above zBase, and the curves are tested 0.1 m below zBase.
                    if (vacio * Ft * Ft > 0.05)
                    {
                        var viga = GeometryHelpers.GetBeamSolid(doc, room, zBase, zBase - 0.9842519685039369, zBase + 0.32808398950131235);
                        if (viga != null) curvas = RecortarConSolido(curvas, viga, zBase - 0.32808398950131235);
                    }
                    // The finished floor is the screed profiles with the skirting bands removed,
                    // so the floor stops against the skirting rather than running under it.
                    var (piso, netaPiso) = RecortarPiso(contrapiso, curvas, capas.Zocalo.Width, zTop, capas.FloorThickness);
                    // ElevationOffset (zBase minus the level elevation) is stored so that both the
                    // preview and the created floors can be placed from the level.
                    planes.Add(new RoomPlane(room, nivel, capas, contrapiso, piso, curvas, bruta, neta, netaPiso, zBase - zNivel));
                }
                catch (ProfileTooSmallException)
                {
                    avisos.Add(prefijo + (GeometryHelpers.IsOpenToSky(doc, room, null) ? Resources.Messages.CCX() : Resources.Messages.CCw()));
                }
                catch (Exception ex)
                {
                    errores.Add(prefijo + Resources.Messages.gH() + ex.Message);
                }
            }
            return new PlaneSet(planes);
        }

        /// <summary>
        /// Entry point. It selects the rooms, shows the form with a live preview, computes every
        /// room, creates the elements room by room, and ends with the report. An exception that
        /// escapes becomes Failed with its message, and a Revit OperationCanceledException becomes
        /// Cancelled.
        /// </summary>
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Stops before any prompt or change when LicenseGate refuses this command type.
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;
            UIApplication uiApp = commandData.Application;
            UIDocument uidoc = uiApp.ActiveUIDocument;
            if (uidoc == null) { message = Resources.Messages.axC(); return Result.Failed; }
            Document doc = uidoc.Document;
            // Family documents have no rooms to work on, so the command fails with a message
            // instead.
            if (doc.IsFamilyDocument) { message = Resources.Messages.anU(); return Result.Failed; }

            try
            {
                // Seleccion.Rooms returns the picked elements; a Revit OperationCanceledException
                // raised while picking reaches the outer catch and ends as Cancelled.
                IList<Element> seleccion = Seleccion.Rooms(uidoc, Resources.Messages.CCx());
                var errores = new List<string>();
                var avisos = new List<string>();
                var rooms = new List<Room>();
                var vistos = new HashSet<string>();
                int noHabitaciones = 0;
                // Elements that are not rooms are only counted for a warning, and a room picked
                // twice is kept once, by UniqueId.
                foreach (Element e in seleccion)
                {
                    if (!(e is Room room)) noHabitaciones++;
                    else if (vistos.Add(room.UniqueId)) rooms.Add(room);
                }
                if (noHabitaciones > 0)
                    avisos.Add(Resources.Messages.CCY() + noHabitaciones.ToString() + Resources.Messages.CCy());
                // With no room left there is nothing to build, so a notice is shown and nothing is
                // changed.
                if (rooms.Count == 0)
                {
                    Aviso.Mostrar(Resources.Messages.CCZ(), Resources.Messages.CCz());
                    return Result.Cancelled;
                }

                // Two floor layer types are built from (name, key, number, colour) specs; the
                // returned names are used in spec order, index 0 as the default screed type and
                // index 1 as the default finished-floor type.
                string[] tiposPiso = GeometryHelpers.CreateFloorLayerTypes(doc, new[]
                {
                    (Resources.Messages.CcA(), Resources.Messages.acS(), 3.5, new Color(190, 190, 184)),
                    (Resources.Messages.Cca(), Resources.Messages.CcB(), 1.5, new Color(226, 214, 196))
                });
                string[] tiposZocalo = GeometryHelpers.CreateWallLayerTypes(doc, new[]
                {
                    (Resources.Messages.Ccb(), Resources.Messages.aDA(), 1d, new Color(205, 192, 172))
                });

                var form = new Formulario(Resources.Messages.CCZ(), Resources.Messages.CcC());
                form.BotonAceptar = Resources.Messages.Ccc();
                // Per-room overrides are offered only when more than one room is chosen. The four
                // keys listed must match the keys LeerCapas reads for a room.
                if (rooms.Count > 1)
                    form.PorHabitacion(rooms.Select(r => (RoomKey(r), GeometryHelpers.BuildRoomLabel(r))).ToList(),
                        new[] { Resources.Messages.acS(), Resources.Messages.acw(), Resources.Messages.aDA(), Resources.Messages.bvQ() });
                form.Tipo<FloorType>(Resources.Messages.acS(), Resources.Messages.CcD(), doc, null, tiposPiso[0]);
                form.Tipo<FloorType>(Resources.Messages.acw(), Resources.Messages.Ccd(), doc, null, tiposPiso[1]);
                // The filter offers only basic wall types, the same rule LeerCapas enforces, so
                // the default skirting type also passes validation.
                form.Tipo<WallType>(Resources.Messages.aDA(), Resources.Messages.bHr(), doc, t => t.Kind == WallKind.Basic, tiposZocalo[0]);
                // The skirting-height field starts at 10, in the units named by its label.
                form.Numero(Resources.Messages.bvQ(), Resources.Messages.CcE(), 10d, Resources.Messages.hX());
                form.Nota(Resources.Messages.Cce());
                string vinculos = GeometryHelpers.BuildLinkListText(doc);
                if (vinculos != null) form.Nota(vinculos);

                // The preview scene is built relative to the first room's location point, or the
                // origin when that room has none.
                var origen = rooms[0].Location is LocationPoint lpr ? lpr.Point : XYZ.Zero;
                // The preview callback reruns Calcular with the current form values on a sample of
                // rooms. Its warnings are thrown away and only its first error is shown.
                form.Vista3D(f =>
                {
                    // OrderBy is stable, so the chosen room comes first and the rest keep their
                    // selection order before Take applies the cap. For example, with 20 rooms and
                    // the 15th chosen, the sample is the 15th followed by the 1st to the 11th.
                    var muestra = rooms.OrderBy(r => RoomKey(r) == f.HabitacionElegida ? 0 : 1).Take(MaxVista).ToList();
                    var erroresVista = new List<string>();
                    var vista = Calcular(f, doc, muestra, erroresVista, new List<string>(), out string errorVista);
                    // When the shared inputs are invalid, an empty scene is shown together with
                    // the reason.
                    if (vista == null) return (new Visor3DEscena(), errorVista);

                    var visor = new PrismSceneBuilder(origen);
                    int barras = 0;
                    foreach (var h in vista.Planes)
                    {
                        // Level elevation plus offset is the screed base (zBase in Calcular), so
                        // the prisms here use the same heights as the elements created later:
                        // screed, then floor, then skirting from the screed top up through the
                        // floor thickness plus Altura.
                        double zTop = h.Nivel.ProjectElevation + h.ElevationOffset;
                        var c = h.Capas;
                        // Only the outer loop of each profile is drawn, so holes in a slab do not
                        // show in the preview.
                        foreach (var pieza in h.Contrapiso)
                            visor.AddLoopPrism(pieza[0], zTop, zTop + c.UnderlayThickness, PrismSceneBuilder.Contrapiso, Visor3DCapa.Concreto, 1d);
                        foreach (var pieza in h.Piso)
                            visor.AddLoopPrism(pieza[0], zTop + c.UnderlayThickness, zTop + c.UnderlayThickness + c.FloorThickness, PrismSceneBuilder.Piso, Visor3DCapa.Apoyos, 1d);
                        foreach (var barra in h.Curvas)
                        {
                            // A line is drawn as one segment and any other curve as chords between
                            // its tessellation points; barras counts curves, not segments.
                            IList<XYZ> segmentos = barra is Line ? new[] { barra.GetEndPoint(0), barra.GetEndPoint(1) } : barra.Tessellate();
                            for (int i = 0; i < segmentos.Count - 1; i++)
                                visor.AddWallSegment(segmentos[i], segmentos[i + 1],
                                    zTop + c.UnderlayThickness, zTop + c.UnderlayThickness + c.FloorThickness + c.Altura,
                                    c.Zocalo.Width, PrismSceneBuilder.Zocalo, Visor3DCapa.Barras, 1d);
                            barras++;
                        }
                    }
                    // The status text gives the counts, says when the preview was cut to MaxVista
                    // rooms, and adds the first preview error if there is one.
                    string texto = string.Format(Resources.Messages.Chb(), vista.Planes.Count, barras) +
                        (rooms.Count > MaxVista ? string.Format(Resources.Messages.CHq(), MaxVista, rooms.Count) : Resources.Messages.bu()) +
                        (erroresVista.Count > 0 ? Resources.Messages.Hm() + erroresVista[0] : Resources.Messages.bu());
                    return (visor.BuildScene(), texto);
                }, Resources.Messages.hV(), new[] { Resources.Messages.CcD(), Resources.Messages.Ccd(), Resources.Messages.bHr(), null }, Resources.Messages.CcF());

                // Closing the form without accepting ends the command before any computation or
                // change.
                if (!form.Mostrar(uiApp)) return Result.Cancelled;

                // The final computation covers all rooms with the accepted values; its errors and
                // warnings feed the report.
                var dibujo = Calcular(form, doc, rooms, errores, avisos, out string aviso);
                if (dibujo == null) { Aviso.Mostrar(Resources.Messages.CCZ(), aviso); return Result.Cancelled; }
                var planes = dibujo.Planes;

                // Existing floors are gathered before anything is created, so the overlap test
                // later compares new floors only with floors that were there before the run.
                var pisosExistentes = new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().ToList();
                var estructura = GeometryHelpers.CollectElements(doc, false);
                // Skirtings committed for earlier rooms in this run, so skirtings of neighbouring
                // rooms also get joined to each other.
                var zocalosPrevios = new List<Wall>();
                var resumenes = new List<string>();
                int totalLosas = 0, totalZoc = 0, hechas = 0;

                // Each room gets its own transaction; Assimilate merges the committed ones into a
                // single undo step, and a rolled-back room leaves nothing behind.
                using (var tg = new TransactionGroup(doc, Resources.Messages.Ccf()))
                {
                    tg.Start();
                    foreach (var plano in planes)
                    {
                        var h = plano.Room;
                        var nivel = plano.Nivel;
                        string arranque = Resources.Messages.CBp() + h.Number + Resources.Messages.Cby() + h.Id.Value.ToString() + Resources.Messages.Sc();
                        // LayerSpec is deconstructed by position, so cota first receives the
                        // screed thickness and only then has the elevation offset added. For
                        // example, a 0.1 ft screed with a 0.2 ft offset gives cota 0.3 ft.
                        // Reordering the record's members would silently swap these values.
                        var (tipoContrapiso, tipoPiso, tipoZocalo, cota, espesorPiso, altura) = plano.Capas;
                        cota += plano.ElevationOffset;
                        using (var tx = new Transaction(doc, Resources.Messages.Ccf()))
                        {
                            tx.Start();
                            // SinAvisos is installed as the failures preprocessor for this room's
                            // transaction only.
                            var sf = tx.GetFailureHandlingOptions();
                            sf.SetFailuresPreprocessor(new SinAvisos());
                            tx.SetFailureHandlingOptions(sf);
                            try
                            {
                                var creadosContra = new List<Floor>();
                                var creadosPiso = new List<Floor>();
                                var zocalosCreados = new List<Wall>();
                                // One floor per profile; a profile holds its outer loop followed
                                // by any hole loops kept by LazosDeCara.
                                foreach (var pieza in plano.Contrapiso)
                                {
                                    var losa = Floor.Create(doc, pieza, tipoContrapiso.Id, nivel.Id);
                                    // The level height parameter is set to cota, which puts the
                                    // screed at the height the geometry was computed for.
                                    Fijar(losa, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, cota);
                                    creadosContra.Add(losa);
                                }

                                // Si Revit rechaza el perfil recortado del piso, se usa el del contrapiso.
                                bool llevado = false;
                                try
                                {
                                    // If Revit rejects any finished-floor profile, the floors
                                    // already made from it are deleted and the screed profiles are
                                    // used instead. llevado records this so the area check
                                    // compares against the screed's net area.
                                    foreach (var pieza in plano.Piso)
                                        creadosPiso.Add(Floor.Create(doc, pieza, tipoPiso.Id, nivel.Id));
                                }
                                catch (Autodesk.Revit.Exceptions.ApplicationException)
                                {
                                    llevado = true;
                                    if (creadosPiso.Count > 0)
                                        doc.Delete(creadosPiso.Select(l => l.Id).ToList());
                                    creadosPiso.Clear();
                                    foreach (var pieza in plano.Contrapiso)
                                        creadosPiso.Add(Floor.Create(doc, pieza, tipoPiso.Id, nivel.Id));
                                    resumenes.Add(arranque + Resources.Messages.CcG());
                                }
                                // The finished floors sit one floor thickness above the screed's
                                // setting.
                                foreach (var losa in creadosPiso)
                                    Fijar(losa, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, cota + espesorPiso);

                                foreach (var barra in plano.Curvas)
                                {
                                    // Each skirting is a wall on the curve at base offset cota and
                                    // height floor thickness plus Altura, not flipped and not
                                    // structural, matching the preview heights.
                                    var zocalo = Wall.Create(doc, barra, tipoZocalo.Id, nivel.Id, espesorPiso + altura, cota, false, false);
                                    // Room bounding is switched off so the new walls do not redraw
                                    // room boundaries; if that cannot be done, the whole room
                                    // rolls back.
                                    var limite = zocalo.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
                                    if (limite == null || limite.IsReadOnly || !limite.Set(0))
                                        throw new InvalidOperationException(Resources.Messages.Ccg() + zocalo.Id.Value.ToString() + Resources.Messages.ge());
                                    // Automatic joins at both ends are blocked; joins between
                                    // skirtings are made explicitly below instead.
                                    WallUtils.DisallowWallJoinAtEnd(zocalo, 0);
                                    WallUtils.DisallowWallJoinAtEnd(zocalo, 1);
                                    zocalosCreados.Add(zocalo);
                                }
                                // Regeneration gives the new walls current geometry and bounding
                                // boxes, which Unir's overlap tests need.
                                doc.Regenerate();

                                // Every pair among earlier and new skirtings is passed to Unir, so
                                // a skirting that overlaps one from a previous room is joined to
                                // it as well. Unir leaves non-overlapping pairs alone.
                                var elemsUnir = new List<Wall>(zocalosPrevios);
                                elemsUnir.AddRange(zocalosCreados);
                                for (int ai = 0; ai < elemsUnir.Count; ai++)
                                    for (int aj = ai + 1; aj < elemsUnir.Count; aj++)
                                        Unir(doc, elemsUnir[ai], elemsUnir[aj]);
                                doc.Regenerate();
                                // After regenerating, any join on a new skirting whose partner's
                                // bounding box does not overlap it is undone, including joins
                                // Revit made on its own.
                                foreach (var z in zocalosCreados)
                                {
                                    foreach (var jid in JoinGeometryUtils.GetJoinedElements(doc, z).ToList())
                                    {
                                        var el = doc.GetElement(jid);
                                        if (el != null && !Incrustado(z, el, 1e-7))
                                            JoinGeometryUtils.UnjoinGeometry(doc, z, el);
                                    }
                                }

                                // Revit's computed area for each set of floors must be positive
                                // and must not exceed the computed net area by more than the
                                // larger of 1e-5 sq ft and 0.1%. For example, a theoretical 200 sq
                                // ft allows up to 200.2. A failure throws and rolls back the room.
                                var netaRevit = new List<double>();
                                foreach (var (losas, teorico) in new[] {
                                    (creadosContra, plano.NetaContrapiso),
                                    (creadosPiso, llevado ? plano.NetaContrapiso : plano.NetaPiso) })
                                {
                                    double suma = 0;
                                    foreach (var losa in losas)
                                    {
                                        var np = losa.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                                        suma += np != null ? np.AsDouble() : 0;
                                    }
                                    if (suma <= 0 || suma > teorico + Math.Max(1e-5, teorico * 0.001))
                                        throw new InvalidOperationException(Resources.Messages.CcH());
                                    netaRevit.Add(suma * Ft * Ft);
                                }

                                // Each new floor is tested against the existing floors and the
                                // collected structure: a real intersection volume above 1e-8
                                // aborts the room, unless the two are already joined (existing
                                // floors only). MesaSegura counts a failed boolean as no overlap.
                                foreach (var nuevo in creadosContra.Concat(creadosPiso))
                                {
                                    foreach (var viejo in pisosExistentes)
                                    {
                                        if (!UnirAlDiferido(doc, nuevo, viejo))
                                            throw new InvalidOperationException(Resources.Messages.Cch() + viejo.Name + Resources.Messages.CcI() + viejo.Id.Value.ToString() + Resources.Messages.Cci());
                                    }
                                    foreach (var elem in estructura)
                                    {
                                        if (CajasSolapadas(nuevo.get_BoundingBox(null), elem.Caja, 1e-7) && MesaSegura(Solidos(nuevo), elem.Solidos) > 1e-8)
                                            throw new InvalidOperationException(Resources.Messages.CcJ() + elem.E.Name + Resources.Messages.Ccj() + elem.E.Id.Value.ToString() + Resources.Messages.CcK());
                                    }
                                }

                                // Every created element is stamped with the room's UniqueId, which
                                // is what HabitacionesProcesadas reads on later runs.
                                var esquema = Esquema();
                                var anotados = new List<Element>();
                                anotados.AddRange(creadosContra);
                                anotados.AddRange(creadosPiso);
                                anotados.AddRange(zocalosCreados);
                                foreach (var elem in anotados)
                                    AnotarOrigen(elem, esquema, h);
                                // Skirting volume in m³ and drawn length in m are measured before
                                // commit, while the new walls are certain to exist.
                                double m3 = zocalosCreados.Sum(w => Solidos(w).Sum(s => s.Volume)) * Ft * Ft * Ft;
                                double dibujado = plano.Curvas.Sum(a => a.Length) * Ft;
                                // If the commit does not go through, the room gets an error and
                                // none of the counters or lists change.
                                if (tx.Commit() != TransactionStatus.Committed)
                                {
                                    errores.Add(arranque + Resources.Messages.Cck());
                                    continue;
                                }
                                // Only committed skirtings join zocalosPrevios, so later rooms
                                // never join to walls that were rolled back.
                                zocalosPrevios.AddRange(zocalosCreados);
                                hechas++;
                                totalLosas += creadosContra.Count + creadosPiso.Count;
                                totalZoc += zocalosCreados.Count;
                                // The summary line gives gross area, net screed area, their
                                // difference (never negative), Revit's two areas, length, volume
                                // and counts. The types and the height in centimetres are appended
                                // only when the room had its own values.
                                resumenes.Add(string.Format(Resources.Messages.CcL(), arranque, plano.Bruta * Ft * Ft, plano.NetaContrapiso * Ft * Ft,
                                        Math.Max(0d, plano.Bruta - plano.NetaContrapiso) * Ft * Ft, netaRevit[0], netaRevit[1], dibujado, m3,
                                        creadosContra.Count + creadosPiso.Count, zocalosCreados.Count)
                                    + (form.TieneValoresPropios(RoomKey(h))
                                        ? string.Format(Resources.Messages.Ccl(), tipoContrapiso.Name, tipoPiso.Name, tipoZocalo.Name, altura * Ft * 100d)
                                        : Resources.Messages.bu()));
                            }
                            catch (Exception ex)
                            {
                                // Rolls back only a transaction that is still open, so an
                                // exception raised after a failed commit does not try to roll back
                                // a second time.
                                if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                                errores.Add(arranque + Resources.Messages.gH() + ex.Message);
                            }
                        }
                    }
                    tg.Assimilate();
                }

                // Overall lines: rooms done out of rooms chosen, slab and skirting totals, and
                // either the error count or the message for no errors.
                string resumen = string.Join(Environment.NewLine, new[]
                {
                    Resources.Messages.CcM() + hechas.ToString() + Resources.Messages.anF() + rooms.Count.ToString(),
                    Resources.Messages.Ccm() + totalLosas.ToString(),
                    Resources.Messages.CcN() + totalZoc.ToString(),
                    errores.Count <= 0 ? Resources.Messages.Cas() : Resources.Messages.Ccn() + errores.Count.ToString()
                });
                // Details appear in a fixed order: per-room summaries, then errors, then warnings.
                var detalle = new List<string>();
                detalle.AddRange(resumenes);
                detalle.AddRange(errores);
                detalle.AddRange(avisos);
                Informe.Mostrar(Resources.Messages.CCZ(), resumen, detalle);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }

        /// <summary>
        /// Moves each curve vertically by z minus its own start height, so a horizontal loop lands
        /// at height z; a curve whose ends differ in Z keeps its slope, with its start at z.
        /// </summary>
        private static CurveLoop ProyectarEnZ(CurveLoop origen, double z)
        {
            var recta = new CurveLoop();
            foreach (Curve c in origen)
            {
                recta.Append(c.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, z - c.GetEndPoint(0).Z))));
            }
            return recta;
        }

        /// <summary>
        /// Solids come from Fine detail geometry; RecolectarSolidos walks nested instances and
        /// keeps only solids with volume above 1e-9 and at least one face.
        /// </summary>
        private static List<Solid> Solidos(Element elemento)
        {
            var opciones = new Options { DetailLevel = ViewDetailLevel.Fine };
            var solidos = new List<Solid>();
            RecolectarSolidos(elemento.get_Geometry(opciones), solidos);
            return solidos;
        }

        private static void RecolectarSolidos(GeometryElement? geometry, List<Solid> solidos)
        {
            if (geometry == null) return;
            foreach (GeometryObject obj in geometry)
            {
                if (obj is Solid solido && solido.Volume > 1e-9 && solido.Faces.Size > 0)
                    solidos.Add(solido);
                else if (obj is GeometryInstance instancia)
                    RecolectarSolidos(instancia.GetInstanceGeometry(), solidos);
            }
        }

        /// <summary>
        /// Sets a parameter or throws naming the parameter and the element; inside a room's
        /// transaction that throw rolls the room back.
        /// </summary>
        private static void Fijar(Element e, BuiltInParameter bip, double valor)
        {
            var p = e.get_Parameter(bip);
            if (p == null || p.IsReadOnly || !p.Set(valor))
                throw new InvalidOperationException(Resources.Messages.CcO() + bip.ToString() + Resources.Messages.atF() + e.Id.Value.ToString() + Resources.Messages.ge());
        }

        /// <summary>
        /// Checks only whether the bounding boxes overlap, not the solids; callers test the real
        /// volume separately where it matters.
        /// </summary>
        private static bool Incrustado(Element r, Element y, double tolerancia = 1e-7)
        {
            return CajasSolapadas(r.get_BoundingBox(null), y.get_BoundingBox(null), tolerancia);
        }

        /// <summary>
        /// True only when the boxes overlap by more than k on all three axes; touching boxes and a
        /// null box both give false. For example, with a.Max.X = 5 and b.Min.X = 5 the X test 5
        /// &gt; 5 + 1e-7 fails.
        /// </summary>
        private static bool CajasSolapadas(BoundingBoxXYZ? a, BoundingBoxXYZ? b, double k = 1e-7)
        {
            if (a == null || b == null) return false;
            return a.Max.X > b.Min.X + k && b.Max.X > a.Min.X + k && a.Max.Y > b.Min.Y + k && b.Max.Y > a.Min.Y + k && a.Max.Z > b.Min.Z + k && b.Max.Z > a.Min.Z + k;
        }

        /// <summary>
        /// Pinned elements, elements in a group, and, in workshared files, elements owned by
        /// another user are not offered for joining.
        /// </summary>
        private static bool AptoParaUnir(Element e)
        {
            if (e.Pinned || e.GroupId != ElementId.InvalidElementId) return false;
            var d = e.Document;
            return !d.IsWorkshared || WorksharingUtils.GetCheckoutStatus(d, e.Id) != CheckoutStatus.OwnedByOtherUser;
        }

        // Volumen de la intersección booleana entre los sólidos de ambos elementos.
        private static double Mesa(Element r, Element y)
        {
            return Mesa(Solidos(r), Solidos(y));
        }

        /// <summary>
        /// Any failure of the boolean operations is read as zero overlap.
        /// </summary>
        private static double MesaSegura(List<Solid> a, List<Solid> b)
        {
            try { return Mesa(a, b); }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Sums the intersection volume over every pair of solids from the two lists.
        /// </summary>
        private static double Mesa(List<Solid> a, List<Solid> b)
        {
            double s = 0;
            foreach (var sa in a)
                foreach (var sb in b)
                {
                    var x = BooleanOperationsUtils.ExecuteBooleanOperation(sa, sb, BooleanOperationsType.Intersect);
                    s += x.Volume;
                }
            return s;
        }

        // Une dos zócalos que se solapan para que el primero corte al segundo; los arcos se dejan sin unir.
        private static void Unir(Document d, Element r, Element y)
        {
            if (!Incrustado(r, y, 1e-7)) return;
            if (r.Location is LocationCurve p1 && p1.Curve is Arc) return;
            if (y.Location is LocationCurve p2 && p2.Curve is Arc) return;
            if (!AptoParaUnir(r) || !AptoParaUnir(y))
                throw new InvalidOperationException(Resources.Messages.Cco() + r.Id.Value.ToString() + Resources.Messages.Hj() + y.Id.Value.ToString() + Resources.Messages.ge());

            using (var st = new SubTransaction(d))
            {
                st.Start();
                try
                {
                    if (!JoinGeometryUtils.AreElementsJoined(d, r, y)) JoinGeometryUtils.JoinGeometry(d, r, y);
                    // After joining, the order is switched if needed so that r is the cutting
                    // element.
                    if (!JoinGeometryUtils.IsCuttingElementInJoin(d, r, y)) JoinGeometryUtils.SwitchJoinOrder(d, r, y);
                    st.Commit();
                }
                catch (Exception e)
                {
                    if (st.GetStatus() == TransactionStatus.Started) st.RollBack();
                    if (Mesa(r, y) > 1e-8)
                        throw new InvalidOperationException(Resources.Messages.CcP() + r.Id.Value.ToString() + Resources.Messages.nO() + y.Id.Value.ToString() + Resources.Messages.gH() + e.Message);
                }
            }
        }

        /// <summary>
        /// A pair counts as acceptable when the boxes do not overlap, when the elements are already
        /// joined, or when the solids share at most 1e-8 of volume; the caller throws on false.
        /// </summary>
        private static bool UnirAlDiferido(Document diferido, Element r, Element y)
        {
            if (!Incrustado(r, y, 1e-7)) return true;
            if (JoinGeometryUtils.AreElementsJoined(diferido, r, y)) return true;
            return Mesa(r, y) <= 1e-8;
        }

        /// <summary>
        /// Returns the total thickness of a floor type. It throws when there is no compound
        /// structure, when the structure is vertically compound or has a variable layer, or when
        /// the width is not positive.
        /// </summary>
        private static double Espesor(FloorType tipo)
        {
            var estructura = tipo.GetCompoundStructure();
            if (estructura == null || estructura.IsVerticallyCompound || estructura.VariableLayerIndex >= 0)
                throw new InvalidOperationException(Resources.Messages.Ccp() + tipo.Name + Resources.Messages.CcQ());
            double ancho = estructura.GetWidth();
            if (ancho <= 0)
                throw new InvalidOperationException(Resources.Messages.Ccq() + tipo.Name + Resources.Messages.CcR());
            return ancho;
        }

        /// <summary>
        /// Reuses the schema when it is already registered, otherwise builds it with a single
        /// string field. The field name from CcS must stay the same as the one AnotarOrigen writes
        /// and HabitacionesProcesadas reads.
        /// </summary>
        private static Schema Esquema()
        {
            var esquema = Schema.Lookup(Tag);
            if (esquema == null)
            {
                var sb = new SchemaBuilder(Tag);
                sb.SetSchemaName(Resources.Messages.Ccr());
                sb.AddSimpleField(Resources.Messages.CcS(), typeof(string));
                esquema = sb.Finish();
            }
            return esquema;
        }

        /// <summary>
        /// Writes a new entity holding the room's UniqueId onto the element.
        /// </summary>
        private static void AnotarOrigen(Element elem, Schema esquema, Room room)
        {
            var entidad = new Entity(esquema);
            entidad.Set<string>(esquema.GetField(Resources.Messages.CcS()), room.UniqueId);
            elem.SetEntity(entidad);
        }

        /// <summary>
        /// Scans every floor and wall for an entity of either schema and gathers the non-empty room
        /// UniqueIds stored in it.
        /// </summary>
        private static HashSet<string> HabitacionesProcesadas(Document doc)
        {
            var claves = new HashSet<string>();
            foreach (Guid guid in new[] { Tag, TagAnterior })
            {
                var esquema = Schema.Lookup(guid);
                if (esquema == null) continue;
                var campo = esquema.GetField(Resources.Messages.CcS());
                foreach (Type tipo in new[] { typeof(Floor), typeof(Wall) })
                {
                    foreach (Element elem in new FilteredElementCollector(doc).OfClass(tipo))
                    {
                        var entidad = elem.GetEntity(esquema);
                        if (!entidad.IsValid()) continue;
                        string clave = entidad.Get<string>(campo);
                        if (!string.IsNullOrEmpty(clave)) claves.Add(clave);
                    }
                }
            }
            return claves;
        }

        /// <summary>
        /// Builds the screed profiles. It extrudes the room's finish boundary by the screed
        /// thickness, intersects it with the viga solid when there is one, subtracts nearby
        /// candidate solids and then bands for finish walls, and reads the top faces back as loops.
        /// It returns the profiles, the boundary, the gross area, the net area including small
        /// filled holes, and the area lost to the viga intersection.
        /// </summary>
        private static (List<List<CurveLoop>> Perfiles, IList<IList<BoundarySegment>> Contorno, double Bruta, double Neta, double Vacio) PerfilesContrapiso(
            Room room, List<BoxElement> candidatos, List<Wall> acabados, double baseZ, double top, string prefijo, List<string> avisos)
        {
            List<List<CurveLoop>> profiles;
            double area, rellenos;
            double vacio = 0;
            // The boundary is taken at the finish faces, and the skirting tracing later uses this
            // same boundary.
            var opciones = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
            var contorno = room.GetBoundarySegments(opciones);
            if (contorno == null || contorno.Count == 0)
                throw new InvalidOperationException(Resources.Messages.Ccs());

            var lazos = new List<CurveLoop>();
            // Only horizontal lines and arcs are accepted; any other segment aborts the room,
            // because the loops must extrude cleanly from baseZ.
            foreach (var segmentos in contorno)
            {
                var lazo = new CurveLoop();
                foreach (var segmento in segmentos)
                {
                    var curva = segmento.GetCurve();
                    if (!(curva is Line) && !(curva is Arc))
                        throw new InvalidOperationException(Resources.Messages.CcT());
                    if (Math.Abs(curva.GetEndPoint(0).Z - curva.GetEndPoint(1).Z) > 1e-7)
                        throw new InvalidOperationException(Resources.Messages.Cct());
                    lazo.Append(curva);
                }
                lazos.Add(ProyectarEnZ(lazo, baseZ));
            }

            double espesor = top - baseZ;
            var solido = GeometryCreationUtilities.CreateExtrusionGeometry(lazos, XYZ.BasisZ, espesor);
            // Intersecting with the viga solid keeps only the part of the slab inside it. If less
            // than 15% of the volume remains, ProfileTooSmallException is thrown. vacio is the
            // lost volume divided by the thickness, e.g. 30 ft³ reduced to 27 ft³ at 0.3 ft gives
            // 10 sq ft.
            var viga = GeometryHelpers.GetBeamSolid(room.Document, room, baseZ, baseZ - 0.32808398950131235, top + 0.32808398950131235);
            if (viga != null)
            {
                double volumen = solido.Volume;
                solido = BooleanOperationsUtils.ExecuteBooleanOperation(solido, viga, BooleanOperationsType.Intersect);
                if (solido.Volume < volumen * 0.15) throw new ProfileTooSmallException();
                vacio = (volumen - solido.Volume) / espesor;
            }
            // Gross area is measured after the viga step but before any subtraction.
            double bruta = solido.Volume / espesor;

            var caja = room.get_BoundingBox(null);
            if (caja == null) throw new InvalidOperationException(Resources.Messages.CcU());
            // A candidate is subtracted only when its box overlaps the room's plan box and the
            // slab's height range.
            foreach (var candidato in candidatos)
            {
                var c = candidato.Caja;
                if (c != null && !(c.Max.X < caja.Min.X) && !(c.Min.X > caja.Max.X) && !(c.Max.Y < caja.Min.Y) && !(c.Min.Y > caja.Max.Y) && !(c.Max.Z < baseZ) && !(c.Min.Z > top))
                {
                    foreach (var s in candidato.Solidos)
                        solido = BooleanOperationsUtils.ExecuteBooleanOperation(solido, s, BooleanOperationsType.Difference);
                }
            }

            int fallidos = 0;
            // The slab is kept before the finish walls are subtracted, so it can be restored if
            // those subtractions spoil the profiles.
            var sinAcabados = solido;
            foreach (var muro in acabados)
            {
                var c = muro.get_BoundingBox(null);
                if (c == null || c.Max.X < caja.Min.X || c.Min.X > caja.Max.X || c.Max.Y < caja.Min.Y || c.Min.Y > caja.Max.Y || c.Max.Z < baseZ + 0.0001 || c.Min.Z > top - 0.0001)
                    continue;
                if (!(muro.Location is LocationCurve ubicacion) || !(ubicacion.Curve is Line || ubicacion.Curve is Arc) || muro.Width <= 0)
                    continue;
                // For straight walls, location-line codes 2 and 4 shift the band by minus half the
                // width along Orientation, codes 3 and 5 by plus half, and any other code not at
                // all. Arcs are never shifted.
                int lineaUbicacion = muro.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM)?.AsInteger() ?? 0;
                double desfase;
                if (!(ubicacion.Curve is Line)) desfase = 0;
                else if (lineaUbicacion == 2 || lineaUbicacion == 4) desfase = -muro.Width / 2;
                else desfase = lineaUbicacion == 3 || lineaUbicacion == 5 ? muro.Width / 2 : 0;
                // The band is moved so that it starts 1 cm below baseZ and is extruded 2 cm more
                // than the slab thickness, so the cut goes fully through the slab.
                var traslado = new XYZ(muro.Orientation.X * desfase, muro.Orientation.Y * desfase, baseZ - 0.03280839895013123 - ubicacion.Curve.GetEndPoint(0).Z);
                bool restado = false;
                // A band that fails is retried 1 mm wider; a wall that fails both tries is only
                // counted for a warning.
                foreach (double extra in new[] { 0d, 0.0032808398950131233 })
                {
                    try
                    {
                        var banda = CurveLoop.CreateViaThicken(ubicacion.Curve.CreateTransformed(Transform.CreateTranslation(traslado)), muro.Width + extra, XYZ.BasisZ);
                        var prisma = GeometryCreationUtilities.CreateExtrusionGeometry(new[] { banda }, XYZ.BasisZ, top - baseZ + 0.06561679790026247);
                        solido = BooleanOperationsUtils.ExecuteBooleanOperation(solido, prisma, BooleanOperationsType.Difference);
                        restado = true;
                        break;
                    }
                    catch (Exception)
                    {
                    }
                }
                if (!restado) fallidos++;
            }

            profiles = new List<List<CurveLoop>>();
            area = 0;
            rellenos = 0;
            LeerPerfiles(solido);
            // If any profile read after the finish-wall cuts will not extrude, the slab from
            // before those cuts is used instead, with a warning; otherwise only the failed-wall
            // count is reported.
            if (!profiles.All(PerfilValido))
            {
                solido = sinAcabados;
                LeerPerfiles(solido);
                avisos.Add(prefijo + Resources.Messages.Ccu());
            }
            else if (fallidos > 0)
            {
                avisos.Add(prefijo + string.Format(Resources.Messages.CcV(), fallidos));
            }
            // The profiles must account for the whole volume: slab volume and top area times
            // thickness must agree within the larger of 1e-6 and 0.1%.
            if (profiles.Count == 0 || Math.Abs(solido.Volume - area * espesor) > Math.Max(1e-6, solido.Volume * 0.001))
                throw new InvalidOperationException(Resources.Messages.Ccv());
            return (profiles, contorno, bruta, area + rellenos, vacio);

            // Collects every upward face at the slab top as one profile, adding its area to area
            // and its dropped small holes to rellenos; it clears both first, so calling it again
            // starts over.
            void LeerPerfiles(Solid s)
            {
                profiles.Clear();
                area = rellenos = 0;
                foreach (Face cara in s.Faces)
                {
                    if (cara is PlanarFace plana && plana.FaceNormal.Z > 0.999999 && Math.Abs(plana.Origin.Z - top) < 1e-6)
                    {
                        profiles.Add(LazosDeCara(plana, out double relleno));
                        area = area + plana.Area;
                        rellenos = rellenos + relleno;
                    }
                }
            }
        }

        // Quita las aristas de menos de 1 mm y vuelve a cerrar el lazo con las restantes.
        private static CurveLoop LimpiarLazo(CurveLoop lazo)
        {
            double minimo = 0.0032808398950131233;
            var largas = lazo.Where(c => c.Length >= minimo).ToList();
            // The original loop is returned when no edge is short or when fewer than three edges
            // would remain.
            if (largas.Count == lazo.NumberOfCurves() || largas.Count < 3) return lazo;
            try
            {
                var limpio = new CurveLoop();
                // Chaining starts from the end of the last kept curve, so each rebuilt curve runs
                // from its predecessor's end and the loop closes on its own. Arcs are rebuilt
                // through their old midpoint, and any failure returns the original loop.
                XYZ anterior = largas[largas.Count - 1].GetEndPoint(1);
                foreach (var curva in largas)
                {
                    XYZ fin = curva.GetEndPoint(1);
                    limpio.Append(curva is Arc ? (Curve)Arc.Create(anterior, fin, curva.Evaluate(0.5, true)) : Line.CreateBound(anterior, fin));
                    anterior = fin;
                }
                return limpio;
            }
            catch (Exception)
            {
                return lazo;
            }
        }

        private static bool PerfilValido(List<CurveLoop> perfil)
        {
            try
            {
                // A profile is valid only if a 1 cm extrusion of it succeeds with positive volume.
                return GeometryCreationUtilities.CreateExtrusionGeometry(perfil, XYZ.BasisZ, 0.03280839895013123).Volume > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // El lazo mayor es el contorno; los huecos de menos de 1 cm² se descartan y su área se devuelve aparte.
        private static List<CurveLoop> LazosDeCara(PlanarFace cara, out double relleno)
        {
            // Loops are flattened to Z 0 and cleaned, but sorted by the area of the uncleaned
            // loop; the largest is taken as the outline whatever its orientation.
            var lazos = cara.GetEdgesAsCurveLoops()
                .Select(l => (Lazo: LimpiarLazo(ProyectarEnZ(l, 0)), Area: LoopArea(l)))
                .OrderByDescending(x => x.Area)
                .ToList();
            // The threshold is 1 cm² in square feet; holes below it are dropped from the profile
            // and their area is returned in relleno, so the slab fills them.
            double minimo = 0.0010763910416709721;
            relleno = lazos.Skip(1).Where(x => x.Area < minimo).Sum(x => x.Area);
            return lazos.Take(1).Concat(lazos.Skip(1).Where(x => x.Area >= minimo)).Select(x => x.Lazo).ToList();
        }

        /// <summary>
        /// For each screed profile, a floor-thick solid is built at z and a skirting-wide band is
        /// removed along every skirting curve (retrying 1 mm wider; a curve failing both tries is
        /// skipped). The top faces are read back as profiles, and the area includes the small holes
        /// that are filled.
        /// </summary>
        private static (List<List<CurveLoop>> Piso, double Area) RecortarPiso(List<List<CurveLoop>> contrapiso, List<Curve> curvas, double ancho, double z, double espesor)
        {
            var piso = new List<List<CurveLoop>>();
            double area = 0;
            foreach (var perfil in contrapiso)
            {
                var solido = GeometryCreationUtilities.CreateExtrusionGeometry(perfil.Select(l => ProyectarEnZ(l, z)).ToList(), XYZ.BasisZ, espesor);
                foreach (var curva in curvas)
                {
                    foreach (double extra in new[] { 0d, 0.0032808398950131233 })
                    {
                        try
                        {
                            var banda = CurveLoop.CreateViaThicken(curva.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, z - 0.03280839895013123 - curva.GetEndPoint(0).Z))), ancho + extra, XYZ.BasisZ);
                            var prisma = GeometryCreationUtilities.CreateExtrusionGeometry(new[] { banda }, XYZ.BasisZ, espesor + 0.06561679790026247);
                            solido = BooleanOperationsUtils.ExecuteBooleanOperation(solido, prisma, BooleanOperationsType.Difference);
                            break;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                foreach (Face cara in solido.Faces)
                {
                    if (cara is PlanarFace plana && plana.FaceNormal.Z > 0.999999 && Math.Abs(plana.Origin.Z - (z + espesor)) < 1e-6)
                    {
                        piso.Add(LazosDeCara(plana, out double relleno));
                        area += plana.Area + relleno;
                    }
                }
            }
            return (piso, area);
        }

        /// <summary>Structure that can cut a skirting: walls and columns (structural or not), no types.</summary>
        private static IEnumerable<Element> FiltrarEstructura(FilteredElementCollector c) =>
            c.WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                { BuiltInCategory.OST_Walls, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns }))
             .WhereElementIsNotElementType();

        private static List<Curve> TrazarZocalos(Document doc, Room room, List<List<BoundaryCurve>> tramos, bool desdeCaras, double baseZ, double height, double ancho,
            List<Wall> muros, List<BoxElement> estructuraVinculada, List<string> avisos)
        {
            var curvas = new List<Curve>();
            // eps is 2 mm, used both as the probing offset and as the merge tolerance.
            double eps = 0.006561679790026247;
            int omitidos = 0;
            int noRectos = 0;
            var caja = room.get_BoundingBox(null);
            if (caja == null) throw new InvalidOperationException(Resources.Messages.CcU());
            var nivel = doc.GetElement(room.LevelId) as Level;
            double zNivel = nivel != null ? nivel.ProjectElevation : baseZ;
            // Room membership is tested at no less than the skirting top and 1 m above the level,
            // but just under the room box top. For example, with the level at 0, a 0.8 ft top and
            // a 3.0 ft box top, this gives 2.99.
            double zPrueba = Math.Min(caja.Max.Z - 0.01, Math.Max(baseZ + height, zNivel + 3.280839895013123));

            foreach (var lazo in tramos)
            {
                foreach (var tramo in lazo)
                {
                    var anfitrion = tramo.Anf;
                    Element? elemento = anfitrion?.E;
                    Curve curva = tramo.C;
                    var categoria = elemento?.Category?.BuiltInCategory;
                    bool esColumna = categoria == BuiltInCategory.OST_StructuralColumns || categoria == BuiltInCategory.OST_Columns;
                    // A piece with no host is drawn only when it is shorter than 0.3 m. Hosts must
                    // be walls or columns, non-straight pieces only count on walls, and walls that
                    // IsWallSkipped flags are left out; every rejected piece is counted.
                    bool corto = elemento == null && curva.Length < 0.9842519685039369;
                    bool procesar = (elemento != null || corto)
                        && (elemento == null || elemento is Wall || esColumna)
                        && (curva is Line || elemento is Wall)
                        && !(elemento is Wall muroTramo && GeometryHelpers.IsWallSkipped(muroTramo));
                    if (!procesar)
                    {
                        omitidos++;
                        continue;
                    }
                    // Arcs on walls go to ZocalosEnArco; any remaining non-line is counted for a
                    // warning.
                    if (curva is Arc arco && elemento is Wall muroArco)
                    {
                        curvas.AddRange(ZocalosEnArco(room, arco, muroArco, anfitrion.Transform, baseZ, height, ancho, zPrueba, muros, eps));
                        continue;
                    }
                    if (!(curva is Line))
                    {
                        noRectos++;
                        continue;
                    }

                    XYZ p0 = curva.GetEndPoint(0);
                    XYZ p1 = curva.GetEndPoint(1);
                    XYZ dir = (p1 - p0).Normalize();
                    // normal is dir turned 90° anticlockwise in plan.
                    XYZ normal = new XYZ(-dir.Y, dir.X, 0);
                    XYZ medio = (p0 + p1) * 0.5;
                    var lados = new List<XYZ>();
                    // From face loops the left-hand normal is taken as the room side without
                    // testing. Otherwise both sides are probed half a width plus eps from the
                    // midpoint, and exactly one of them must be inside the room.
                    if (desdeCaras)
                    {
                        lados.Add(normal);
                    }
                    else
                    {
                        foreach (double signo in new[] { 1d, -1d })
                        {
                            XYZ lado = normal * signo;
                            XYZ punto = medio + lado * (ancho * 0.5 + eps);
                            if (room.IsPointInRoom(new XYZ(punto.X, punto.Y, zPrueba))) lados.Add(lado);
                        }
                    }
                    string nombre = anfitrion == null
                        ? Resources.Messages.CcX()
                        : (esColumna ? Resources.Messages.Ccw() : Resources.Messages.CcW()) + anfitrion.Id;
                    if (lados.Count != 1)
                        throw new InvalidOperationException(Resources.Messages.Ccx() + nombre + Resources.Messages.ge());
                    XYZ hacia = lados[0];
                    var solidos = anfitrion != null ? anfitrion.Solidos : new List<Solid>();

                    // El tramo se muestrea a tres alturas; los tres cortes deben coincidir.
                    var cortes = new List<List<(double, double)>>();
                    // Sampling starts at the level elevation when the base sits more than eps
                    // below it.
                    double desde = baseZ < zNivel - eps ? zNivel : baseZ;
                    if (elemento == null)
                    {
                        // A piece with no host is taken as fully covered along its length at all
                        // three heights.
                        cortes.AddRange(Enumerable.Repeat(new List<(double, double)> { (0d, curva.Length) }, 3));
                    }
                    else
                    {
                        // The host is sampled near the bottom, at the middle and near the top,
                        // each inset by min(eps, 10% of the height). A line shifted eps into the
                        // host is cut by the host's solids, and each hit is turned into an
                        // interval along dir clamped to [0, length].
                        foreach (double zMuestra in new[] { desde + Math.Min(eps, height * 0.1), desde + height * 0.5, desde + height - Math.Min(eps, height * 0.1) })
                        {
                            XYZ a = new XYZ(p0.X, p0.Y, zMuestra) - hacia * eps;
                            XYZ b = new XYZ(p1.X, p1.Y, zMuestra) - hacia * eps;
                            var linea = Line.CreateBound(a, b);
                            var tramosSolido = new List<(double, double)>();
                            foreach (var s in solidos)
                            {
                                var interseccion = s.IntersectWithCurve(linea, new SolidCurveIntersectionOptions());
                                for (int n = 0; n < interseccion.SegmentCount; n++)
                                {
                                    var segmento = interseccion.GetCurveSegment(n);
                                    double t0 = (segmento.GetEndPoint(0) - a).DotProduct(dir);
                                    double t1 = (segmento.GetEndPoint(1) - a).DotProduct(dir);
                                    tramosSolido.Add((Math.Max(0d, Math.Min(t0, t1)), Math.Min(curva.Length, Math.Max(t0, t1))));
                                }
                            }
                            // Sorted intervals are merged when they touch within 1e-6, e.g. (0,1),
                            // (0.9,2), (3,4) become (0,2), (3,4).
                            var unidos = new List<(double, double)>();
                            foreach (var t in tramosSolido.OrderBy(x => x.Item1).ThenBy(x => x.Item2))
                            {
                                int ultimo = unidos.Count - 1;
                                if (ultimo >= 0 && t.Item1 <= unidos[ultimo].Item2 + 1e-6)
                                    unidos[ultimo] = (unidos[ultimo].Item1, Math.Max(t.Item2, unidos[ultimo].Item2));
                                else
                                    unidos.Add(t);
                            }
                            cortes.Add(unidos);
                        }
                    }

                    // All three samples must match the middle one within 1e-5; a host whose
                    // covered length changes with height aborts the room.
                    var corteMedio = cortes[1];
                    foreach (var corte in cortes)
                    {
                        bool distinto = corte.Count != corteMedio.Count;
                        for (int n = 0; !distinto && n < corteMedio.Count; n++)
                        {
                            if (Math.Abs(corteMedio[n].Item1 - corte[n].Item1) > 1e-5 || Math.Abs(corteMedio[n].Item2 - corte[n].Item2) > 1e-5)
                                distinto = true;
                        }
                        if (distinto)
                            throw new InvalidOperationException(Resources.Messages.CcY() + nombre + Resources.Messages.ge());
                    }

                    // Each covered interval longer than ShortCurveTolerance becomes a line at
                    // baseZ, pushed into the room by half the skirting width plus the Holgura
                    // found at the interval's midpoint and mid-height.
                    foreach (var (ini, fin) in corteMedio)
                    {
                        if (fin - ini <= doc.Application.ShortCurveTolerance) continue;
                        double holgura = Holgura(new XYZ(p0.X, p0.Y, baseZ + height * 0.5) + dir * ((ini + fin) * 0.5), hacia, muros, eps);
                        XYZ q0 = new XYZ(p0.X, p0.Y, baseZ) + dir * ini + hacia * (ancho * 0.5 + holgura);
                        XYZ q1 = new XYZ(p0.X, p0.Y, baseZ) + dir * fin + hacia * (ancho * 0.5 + holgura);
                        curvas.Add(Line.CreateBound(q0, q1));
                    }
                }
            }

            if (omitidos > 0)
                avisos.Add(Resources.Messages.CBp() + room.Number + Resources.Messages.gH() + omitidos.ToString() + Resources.Messages.Ccy());
            if (noRectos > 0)
                avisos.Add(Resources.Messages.CBp() + room.Number + Resources.Messages.gH() + noRectos.ToString() + Resources.Messages.CcZ());

            // Finished curves are first shortened where their ends run into finish walls, then
            // split where structure crosses them.
            var acabados = muros.Where(w => GeometryHelpers.IsSimpleWallType(w.WallType)).ToList();
            return curvas
                .SelectMany(c => RecortarPorAcabados(c, baseZ + height * 0.5, acabados))
                .SelectMany(c => RecortarPorEstructura(c, baseZ + height * 0.5, estructuraVinculada))
                .ToList();
        }

        // Parte la barra donde la atraviesa la estructura y deja solo los tramos libres de 2 cm o más.
        private static IEnumerable<Curve> RecortarPorEstructura(Curve c, double zMedio, List<BoxElement> estructura)
        {
            // The bar is tested at mid-height, and its plan extent from tessellation selects only
            // structure whose box overlaps it and spans that height.
            double dz = zMedio - c.GetEndPoint(0).Z;
            Curve movida = c.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, dz)));
            var puntos = movida.Tessellate();
            double minX = puntos.Min(p => p.X);
            double maxX = puntos.Max(p => p.X);
            double minY = puntos.Min(p => p.Y);
            double maxY = puntos.Max(p => p.Y);
            var libres = new List<Curve> { movida };
            bool cortada = false;
            foreach (var elemento in estructura)
            {
                var caja = elemento.Caja;
                if (caja != null && !(caja.Max.X < minX) && !(caja.Min.X > maxX) && !(caja.Max.Y < minY) && !(caja.Min.Y > maxY) && !(caja.Max.Z < zMedio) && !(caja.Min.Z > zMedio))
                {
                    foreach (var solido in elemento.Solidos)
                    {
                        var siguientes = new List<Curve>();
                        // Free pieces are split solid by solid: a hit piece is replaced by its
                        // parts outside the solid.
                        foreach (var tramo in libres)
                        {
                            if (solido.IntersectWithCurve(tramo, new SolidCurveIntersectionOptions()).SegmentCount == 0)
                            {
                                siguientes.Add(tramo);
                            }
                            else
                            {
                                var fuera = solido.IntersectWithCurve(tramo, new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsOutside });
                                for (int n = 0; n < fuera.SegmentCount; n++)
                                    siguientes.Add(fuera.GetCurveSegment(n));
                                cortada = true;
                            }
                        }
                        libres = siguientes;
                    }
                }
            }
            // An uncut bar is returned exactly as given; cut pieces shorter than 2 cm are dropped
            // and the rest are moved back to the bar's height.
            if (!cortada)
            {
                yield return c;
                yield break;
            }
            foreach (var tramo in libres)
            {
                if (tramo.Length >= 0.06561679790026247)
                    yield return tramo.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, -dz)));
            }
        }

        // Acorta los extremos de la barra que se meten en muros de acabado existentes (cortes de hasta 5 cm).
        private static IEnumerable<Curve> RecortarPorAcabados(Curve c, double zMedio, List<Wall> acabados)
        {
            Curve movida = c.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, zMedio - c.GetEndPoint(0).Z)));
            double inicio = movida.GetEndParameter(0);
            double final = movida.GetEndParameter(1);
            // escala converts length into curve parameter, so the 5 cm cut limit and the 0.0001
            // tolerance are measured in parameter units.
            double escala = (final - inicio) / movida.Length;
            double maxCorte = 0.16404199475065617 * escala;
            double tolerancia = 0.0001 * escala;
            var puntos = movida.Tessellate();
            // Walls are searched in a plan box 0.1 ft larger than the bar.
            double minX = puntos.Min(p => p.X) - 0.1;
            double maxX = puntos.Max(p => p.X) + 0.1;
            double minY = puntos.Min(p => p.Y) - 0.1;
            double maxY = puntos.Max(p => p.Y) + 0.1;
            double desde = inicio;
            double hasta = final;
            foreach (var muro in acabados)
            {
                var caja = muro.get_BoundingBox(null);
                if (caja != null && !(caja.Max.X < minX) && !(caja.Min.X > maxX) && !(caja.Max.Y < minY) && !(caja.Min.Y > maxY) && !(caja.Max.Z < zMedio) && !(caja.Min.Z > zMedio))
                {
                    foreach (var solido in Solidos(muro))
                    {
                        var interseccion = solido.IntersectWithCurve(movida, new SolidCurveIntersectionOptions());
                        for (int n = 0; n < interseccion.SegmentCount; n++)
                        {
                            var extension = interseccion.GetCurveSegmentExtents(n);
                            double a = Math.Min(extension.StartParameter, extension.EndParameter);
                            double b = Math.Max(extension.StartParameter, extension.EndParameter);
                            // Hits longer than 5 cm are ignored. A hit touching the start moves
                            // desde forward and one touching the end moves hasta back; hits in the
                            // middle change nothing. For example, a wall covering the first 2 cm
                            // of a 3 m bar starts it 2 cm later.
                            if (b - a > maxCorte) continue;
                            if (a <= inicio + tolerancia) desde = Math.Max(desde, b);
                            else if (b >= final - tolerancia) hasta = Math.Min(hasta, a);
                        }
                    }
                }
            }
            if (desde <= inicio + tolerancia && hasta >= final - tolerancia)
            {
                yield return c;
                yield break;
            }
            // A bar that would be shorter than 2 cm after trimming is dropped.
            if ((hasta - desde) / escala < 0.06561679790026247) yield break;
            var recortada = c.Clone();
            recortada.MakeBound(desde, hasta);
            yield return recortada;
        }

        // Distancia que hay que separar la barra del paramento por los acabados ya existentes.
        private static double Holgura(XYZ punto, XYZ dir, List<Wall> muros, double eps)
        {
            double alcance = 0;
            var tramos = new List<(double, double)>();
            // A probe runs from eps behind the point to 5 cm in front of it, and only walls within
            // 6 cm in plan whose box contains the point's height are tested.
            var linea = Line.CreateBound(punto - dir * eps, punto + dir * 0.16404199475065617);
            double margen = 0.19685039370078738;
            foreach (var muro in muros)
            {
                var caja = muro.get_BoundingBox(null);
                if (caja != null && !(punto.X < caja.Min.X - margen) && !(punto.X > caja.Max.X + margen) && !(punto.Y < caja.Min.Y - margen) && !(punto.Y > caja.Max.Y + margen) && !(punto.Z < caja.Min.Z) && !(punto.Z > caja.Max.Z))
                {
                    foreach (var solido in Solidos(muro))
                    {
                        var interseccion = solido.IntersectWithCurve(linea, new SolidCurveIntersectionOptions());
                        for (int n = 0; n < interseccion.SegmentCount; n++)
                        {
                            var segmento = interseccion.GetCurveSegment(n);
                            double t0 = (segmento.GetEndPoint(0) - punto).DotProduct(dir);
                            double t1 = (segmento.GetEndPoint(1) - punto).DotProduct(dir);
                            double a = Math.Min(t0, t1);
                            double b = Math.Max(t0, t1);
                            if (b < 0.16404099475065617) tramos.Add((a, b));
                        }
                    }
                }
            }
            // Reach grows from 0 through sorted hits that start within eps of it. For example,
            // hits (-0.002, 0.03) and (0.031, 0.05) give 0.05, while a hit starting at 0.04 with
            // reach 0 would be skipped.
            foreach (var (a, b) in tramos.OrderBy(x => x.Item1).ThenBy(x => x.Item2))
            {
                if (a <= alcance + eps) alcance = Math.Max(alcance, b);
            }
            return alcance;
        }

        private static List<Curve> ZocalosEnArco(Room room, Arc arco, Wall muro, Transform? vinculo, double baseZ, double height, double ancho, double zPrueba,
            List<Wall> existingWalls, double eps)
        {
            var resultado = new List<Curve>();
            // The centre is flattened to Z 0 so that radial directions stay horizontal.
            XYZ c = new XYZ(arco.Center.X, arco.Center.Y, 0);
            XYZ medio = arco.Evaluate(0.5, true);
            XYZ radial = (new XYZ(medio.X, medio.Y, 0) - c).Normalize();
            // The room side is found by probing radially outward and inward from the arc midpoint;
            // if both or neither are inside, the room is aborted.
            bool haciaFuera = room.IsPointInRoom(new XYZ(medio.X, medio.Y, zPrueba) + radial * (ancho * 0.5 + eps));
            bool haciaDentro = room.IsPointInRoom(new XYZ(medio.X, medio.Y, zPrueba) - radial * (ancho * 0.5 + eps));
            if (haciaFuera == haciaDentro)
                throw new InvalidOperationException(Resources.Messages.Ccz() + muro.Id.Value.ToString() + Resources.Messages.ge());
            double lado = haciaFuera ? 1d : -1d;
            // The clearance used is the largest found at 30%, 50% and 70% along the arc.
            double holgura = new[] { 0.3, 0.5, 0.7 }.Max(u =>
            {
                XYZ p = arco.Evaluate(u, true);
                XYZ hacia = (new XYZ(p.X, p.Y, 0) - c).Normalize() * lado;
                return Holgura(new XYZ(p.X, p.Y, baseZ + height * 0.5), hacia, existingWalls, eps);
            });
            // The skirting arc's radius is the wall arc's radius shifted by half the width plus
            // the clearance, towards the room. For example, radius 2 ft on the inner side with
            // width 0.05 ft and no clearance gives 1.975 ft. A radius of 5 cm or less yields no
            // skirting.
            double radio = arco.Radius + lado * (ancho * 0.5 + holgura);
            if (radio <= 0.16404199475065617) return resultado;

            var huecos = new List<(double, double)>();
            // Each insert standing on the wall whose sill is not above the skirting height leaves
            // a gap. Its width comes from the symbol's width parameter, or else from the larger
            // plan extent of its box.
            foreach (ElementId id in muro.FindInserts(true, false, true, true))
            {
                if (!(muro.Document.GetElement(id) is FamilyInstance inserto)) continue;
                if (!(inserto.Location is LocationPoint ubicacion)) continue;
                if ((inserto.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)?.AsDouble() ?? 0d) > height) continue;
                double anchoHueco = inserto.Symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)?.AsDouble() ?? 0d;
                if (anchoHueco <= 0)
                    anchoHueco = inserto.Symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)?.AsDouble() ?? 0d;
                if (anchoHueco <= 0)
                {
                    var cajaInserto = inserto.get_BoundingBox(null);
                    if (cajaInserto != null)
                        anchoHueco = Math.Max(cajaInserto.Max.X - cajaInserto.Min.X, cajaInserto.Max.Y - cajaInserto.Min.Y);
                }
                // A linked host's transform brings the insert point into host coordinates before
                // it is projected onto the arc; the gap's half width is converted to a fraction of
                // the arc length.
                XYZ posicion = vinculo?.OfPoint(ubicacion.Point) ?? ubicacion.Point;
                var proyeccion = arco.Project(new XYZ(posicion.X, posicion.Y, arco.GetEndPoint(0).Z));
                if (proyeccion == null) continue;
                double parametro = arco.ComputeNormalizedParameter(proyeccion.Parameter);
                double mitad = anchoHueco / 2 / arco.Length;
                huecos.Add((parametro - mitad, parametro + mitad));
            }

            var libres = new List<(double, double)>();
            // The free spans are the complement of the gaps over [0, 1]; for example, gaps (0.2,
            // 0.3) and (0.25, 0.5) leave (0, 0.2) and (0.5, 1).
            double cursor = 0;
            foreach (var (ini, fin) in huecos.OrderBy(hueco => hueco.Item1))
            {
                if (ini > cursor) libres.Add((cursor, Math.Min(ini, 1)));
                cursor = Math.Max(cursor, fin);
            }
            if (cursor < 1) libres.Add((cursor, 1d));

            foreach (var (ini, fin) in libres)
            {
                // Spans shorter than 5 cm of the wall arc are skipped; each remaining span becomes
                // an arc through three offset points.
                if ((fin - ini) * arco.Length < 0.16404199475065617) continue;
                resultado.Add(Arc.Create(PuntoArco(ini), PuntoArco(fin), PuntoArco((ini + fin) / 2)));
            }
            return resultado;

            XYZ PuntoArco(double fraccion)
            {
                // Maps a fraction of the wall arc to the point on the offset radius at baseZ.
                XYZ p = arco.Evaluate(fraccion, true);
                XYZ d = (new XYZ(p.X, p.Y, 0) - c).Normalize();
                return new XYZ(c.X + d.X * radio, c.Y + d.Y * radio, baseZ);
            }
        }

        // Deja solo las partes de las barras que quedan dentro del sólido, de 5 cm o más.
        private static List<Curve> RecortarConSolido(List<Curve> curvas, Solid solido, double z)
        {
            var resultado = new List<Curve>();
            var opciones = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
            foreach (var curva in curvas)
            {
                // Each curve is moved to z for the test and its inside pieces of at least 5 cm are
                // moved back; a curve whose test throws is kept whole.
                var mover = Transform.CreateTranslation(new XYZ(0, 0, z - curva.GetEndPoint(0).Z));
                SolidCurveIntersection interseccion;
                try
                {
                    interseccion = solido.IntersectWithCurve(curva.CreateTransformed(mover), opciones);
                }
                catch (Exception)
                {
                    resultado.Add(curva);
                    continue;
                }
                for (int n = 0; n < interseccion.SegmentCount; n++)
                {
                    var segmento = interseccion.GetCurveSegment(n);
                    if (segmento.Length >= 0.16404199475065617)
                        resultado.Add(segmento.CreateTransformed(mover.Inverse));
                }
            }
            return resultado;
        }

        internal static double LoopArea(CurveLoop lazo)
        {
            // Shoelace area over tessellated points; each curve's last point is dropped because it
            // repeats the next curve's start. Arcs are measured through their chords, and the
            // absolute value ignores orientation. A 2 by 3 rectangle gives 6.
            var puntos = lazo.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();
            double suma = 0;
            for (int i = 0; i < puntos.Count; i++)
            {
                suma += puntos[i].X * puntos[(i + 1) % puntos.Count].Y - puntos[(i + 1) % puntos.Count].X * puntos[i].Y;
            }
            return Math.Abs(suma) / 2;
        }

        /// <summary>
        /// One room's computed result: the profiles, the skirting curves and the areas in square
        /// feet, with ElevationOffset measured from the level.
        /// </summary>
        private sealed record RoomPlane(
            Room Room,
            Level Nivel,
            LayerSpec Capas,
            List<List<CurveLoop>> Contrapiso,
            List<List<CurveLoop>> Piso,
            List<Curve> Curvas,
            double Bruta,
            double NetaContrapiso,
            double NetaPiso,
            double ElevationOffset = 0d);

        /// <summary>
        /// The member order is relied on by the positional deconstruction in Ejecutar.
        /// </summary>
        private sealed record LayerSpec(
            FloorType Contrapiso,
            FloorType Piso,
            WallType Zocalo,
            double UnderlayThickness,
            double FloorThickness,
            double Altura);

        private sealed record PlaneSet(List<RoomPlane> Planes);

        /// <summary>
        /// Thrown when the viga intersection leaves under 15% of the slab; Calcular catches it
        /// separately and reports a warning instead of an error.
        /// </summary>
        private sealed class ProfileTooSmallException : InvalidOperationException
        {
            public ProfileTooSmallException() : base(Resources.Messages.ChB()) { }
        }
    }
}
