/*
 * Creates Revit ceilings for the rooms the user picks, either at a fixed height above the level or
 * under the free limit computed from each room's solid, and sloped where slab or roof outlines
 * cover the room. The command first shows a form whose 3D preview calls BuildPreview, which runs
 * the same BuildPatches on at most MaxVista rooms. After confirmation, BuildPatches runs again on
 * all rooms with the final form values and turns each room into one or more CeilingPatch records.
 * The command then creates each patch inside one outer transaction, each in its own
 * subtransaction. LoopArea converts every plan area to m² for the reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Icons;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Geometry;
using MelteLor.Comun;

namespace MelteLor.Acabados
{
    // ==================================================================
    // Cielo raso de los ambientes seleccionados: bajo la viga más baja o a una
    // altura fija sobre el nivel. Bajo techos inclinados se crean paños con la
    // pendiente de cada techo. Si se respetan los techos existentes, los ambientes ya
    // cubiertos por un cielo no se tocan.
    // ==================================================================
    [Transaction(TransactionMode.Manual)]
    public class CieloRasoCommand : ComandoSeguro
    {
        /// <summary>
        /// Ft is metres per foot, so multiplying a Revit length in feet by Ft gives metres and a
        /// squared value gives m².
        /// </summary>
        private const string Titulo = "Cielo raso";
        private const double Ft = 0.3048;
        /// <summary>
        /// Caps how many rooms BuildPreview evaluates and draws, so the preview stays light when
        /// many rooms are selected.
        /// </summary>
        private const int MaxVista = 12;

        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license check runs before the document is touched; a refusal returns Cancelled,
            // not Failed.
            if (!LicenseGate.IsCommandAllowed(commandData.Application, GetType(), true)) return Result.Cancelled;

            var app = commandData.Application; var uidoc = app.ActiveUIDocument;
            if (uidoc == null) { message = "No hay documento activo."; return Result.Failed; }
            var doc = uidoc.Document;
            // Family documents have no rooms, so nothing can be built there.
            if (doc.IsFamilyDocument) { message = "Abra un proyecto: los cielos se crean según los ambientes de la zona hidráulica."; return Result.Failed; }

            try
            {
                // ---- Selección ---------------------------------------
                var rooms = Seleccion.Rooms(uidoc, "Seleccione los ambientes de la zona húmeda")
                    .OfType<Autodesk.Revit.DB.Architecture.Room>().ToList();
                // An empty selection is treated as a cancellation, not as an error.
                if (rooms.Count == 0) { Aviso.Mostrar(Titulo, "No seleccionó ningún ambiente."); return Result.Cancelled; }

                // Makes sure a default ceiling type exists; its first returned name becomes the
                // preselected type in the form.
                string[] defaultsCieloTipo = GeometryHelpers.CreateCeilingLayerTypes(doc,
                    new[] { ("Cielo raso", "Panel", 1.0, new Autodesk.Revit.DB.Color(0xE8, 0xEC, 0xF0)) });
                var f = new Formulario(Titulo,
                    "Se crea o renueva el cielo raso de "
                    + Formulario.Pluralize(rooms.Count, "ambiente seleccionado", "ambientes seleccionados")
                    + ", del nivel de la zona hidráulica al cielo del ambiente. Zonas ya cubiertas por elementos que no "
                    + "sean generados se informan y no se tocan.")
                { BotonAceptar = "Ejecutar" };
                // Option index 0 means under the computed free limit and index 1 means a fixed
                // height; BuildPatches treats value 1 as the fixed-height case.
                f.Opcion("Recorte del cielo", "Cómo termina el cielo ALREDEDOR de las puertas; bajo la propia "
                    + "puerta el cielo corre continuo (pasa).",
                    new[] {
                        "a cm sobre la FALDA de muro más baja (a ras de sotecho)",
                        "a una altura fija sobre el nivel"}, 0, true);
                f.Tipo<CeilingType>("Tipo de cielo raso", "Cielo raso", doc, null, defaultsCieloTipo[0]);
                f.Numero("Altura", "Solo para la opción de altura fija: cm sobre el nivel.",
                    240, "cm");
                // The height field is visible only for option 1, and the respect-existing switch
                // only for option 0, but BuildPatches reads both values whatever the option.
                f.MostrarSi("Altura", "Recorte del cielo", new[] { 1 });
                f.SiNo("Respetar techos existentes",
                    "Si un ambiente ya está cubierto por un techo que NO se generó con este comando, "
                    + "se informa y no se toca (ej.: techo en otro nivel separado por la cámara).", true);
                f.MostrarSi("Respetar techos existentes", "Recorte del cielo", new[] { 0 });
                f.Nota("Los ambientes que coincidan con los de otro cielo regenerable anterior se actualizan.");

                var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level))
                    .Cast<Level>().OrderBy(l => l.Elevation).ToList();
                // The preview is centred on the first room's location point, or on the model
                // origin when that room has none.
                var origenVista = rooms[0].Location is LocationPoint lp ? lp.Point : XYZ.Zero;
                // The callback runs each time the user presses the button and reads the form's
                // current values, so the preview follows edits without closing the form.
                f.Vista3D(form => BuildPreview(form, doc, rooms, niveles, origenVista),
                    "Selecciona los ambientes y pulsa \"Mostrar cálculo\"",
                    new[] { "Panel", null, "Cielo raso", null }, "Mostrar cálculo");
                if (!f.Mostrar(app)) return Result.Cancelled;

                var avisos = new List<string>();
                // A null result means the whole form was rejected (no type, or a fixed height
                // under 1 m) with the reason in motivo; problems with a single room only add lines
                // to avisos.
                var ejecuciones = BuildPatches(f, doc, rooms, niveles, avisos, out var motivo);
                if (ejecuciones == null) { Aviso.Mostrar(Titulo, motivo); return Result.Cancelled; }
                // It cannot be null here, because BuildPatches has already returned null when no
                // type was chosen.
                var tipo = f.LeerTipo<CeilingType>("Tipo de cielo raso");

                var detalle = new List<string>();
                var conCielo = new HashSet<ElementId>();
                double m2 = 0;
                using (var trans = new Transaction(doc, "Cielo raso por áreas húmedas"))
                {
                    trans.Start();
                    var fh = trans.GetFailureHandlingOptions();
                    // The preprocessor is attached to the outer transaction before any element is
                    // created, so it handles failures raised by every patch in the loop.
                    fh.SetFailuresPreprocessor(new SinAvisos());
                    trans.SetFailureHandlingOptions(fh);
                    foreach (var e in ejecuciones)
                    {
                        var amb = RoomLabel(e.Room);
                        // Each patch gets its own subtransaction, so an exception undoes only that
                        // patch and the loop continues with the next one.
                        using var sub = new SubTransaction(doc);
                        sub.Start();
                        try
                        {
                            // A non-null Planos list marks a sloped patch; Piezas[i] and Planos[i]
                            // describe the same piece, and each piece becomes its own ceiling.
                            if (e.Planos != null)
                                for (int i = 0; i < e.Piezas.Count; i++) CreateSlopedCeiling(doc, e.Piezas[i], tipo, e.Nivel, e.Espesor, e.Planos[i].Origen, e.Planos[i].Normal);
                            else foreach (var piezas in e.Piezas)
                            {
                            // Flat pieces are created at the level and then raised. Example:
                            // ZInferior 10.5 ft on a level at 2 ft gives an offset of 8.5 ft.
                            var ta = Autodesk.Revit.DB.Ceiling.Create(doc, piezas, tipo.Id, e.Nivel.Id);
                            var p = ta.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
                            // A missing, read-only or refused offset parameter throws, so the
                            // catch below rolls back this patch and records it as a warning.
                            if (p == null || p.IsReadOnly || !p.Set(e.ZInferior - e.Nivel.ProjectElevation))
                                throw new InvalidOperationException("el cielo no admite ubicación por nivel");
                            }
                            sub.Commit();
                            // Totals change only after the subtransaction commits; conCielo is a
                            // set, so a room split into several patches counts once.
                            var t = e.M2; m2 += t; conCielo.Add(e.Room.Id);
                            // For flat patches the report shows, in metres, how far ZInferior lies
                            // from the snapped ceiling height of the room.
                            detalle.Add(e.Planos != null
                                ? $"{amb}   {t:0.##} m²   (inclinado según elementos techo · {e.Origen})"
                                : $"{amb}   {t:0.##} m²   (nivel {(e.ZInferior - GeometryHelpers.GetSnappedCeilingHeight(doc, (SpatialElement)e.Room, e.Nivel.ProjectElevation)) * Ft:0.##} m · {e.Origen})");
                        }
                        catch (Exception ex)
                        {
                            // Rollback is called only while the subtransaction is still started,
                            // because rolling back one that has already committed is not allowed.
                            if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                            avisos.Add($"{amb} → {ex.Message}");
                        }
                    }
                    // If the outer commit fails, none of the patches stay, and the collected
                    // warnings are shown with the failure.
                    if (trans.Commit() != TransactionStatus.Committed)
                    { Informe.Mostrar(Titulo, "No se pudo crear ningún cielo raso.", avisos); return Result.Failed; }
                }

                // The count compares rooms that got at least one ceiling with the rooms selected;
                // the patch count comes from the detail lines.
                var mensaje2 = $"{conCielo.Count} de {rooms.Count} ambientes con cielo ({detalle.Count} paños · {m2:0.##} m²)"
                    + ", tipo «" + tipo.Name + "». "
                    + (avisos.Count > 0 ? "Avisos: " + avisos.Count.ToString() : "Sin avisos")
                    + ". Regenerable: si los renombra, elimina o cambia de nivel, el cielo se actualiza (use \"Borrar entidades generadas\" para quitarlos).";
                // Detail lines come first, followed by the warnings.
                Informe.Mostrar(Titulo, mensaje2, detalle.Concat(avisos));
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }

        // Paño inclinado: cielo con la pendiente del plano, apoyado en el plano a la
        // altura del centro del paño
        private static void CreateSlopedCeiling(Autodesk.Revit.DB.Document doc, List<CurveLoop> piezas, CeilingType tipo, Level nivel, double espesor,
            XYZ origen, XYZ normal)
        {
            // The plane is a struct passed by ref to PlaneZAt; the centre is the mean of the start
            // points of the first loop's curves, set at level elevation.
            var plano = new PlaneDef { Origin = origen, Normal = normal };
            var pts = piezas[0].Select(c => c.GetEndPoint(0)).ToList();
            var centro = new XYZ(pts.Average(q => q.X), pts.Average(q => q.Y), nivel.ProjectElevation);
            // The horizontal part of the normal gives the slope direction, and its length divided
            // by |Normal.Z| is the rise per unit run. Example: normal (0.6, 0, 0.8) gives a slope
            // of 0.75.
            var horiz = new XYZ(plano.Normal.X, plano.Normal.Y, 0);
            Autodesk.Revit.DB.Ceiling ta;
            // A horizontal part near zero means the plane is flat, so a plain level ceiling is
            // created without a slope arrow.
            if (horiz.GetLength() < 1e-06)   // prácticamente horizontal
                ta = Autodesk.Revit.DB.Ceiling.Create(doc, piezas, tipo.Id, nivel.Id);
            else
                ta = Autodesk.Revit.DB.Ceiling.Create(doc, piezas, tipo.Id, nivel.Id,
                    Autodesk.Revit.DB.Line.CreateBound(centro, centro + horiz.Normalize().Multiply(0.32808398950131235)),
                    horiz.GetLength() / Math.Abs(plano.Normal.Z));
            var p = ta.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
            // The thickness is measured along the normal, so its vertical share is espesor / |Nz|.
            // Example: 0.1 ft with Nz 0.8 lowers the ceiling by 0.125 ft under the plane's height
            // at the centre.
            if (p == null || p.IsReadOnly || !p.Set(PlaneZAt(centro, ref plano) - espesor / Math.Abs(plano.Normal.Z) - nivel.ProjectElevation))
                throw new InvalidOperationException("el cielo no admite ubicación por nivel");
        }

        // Altura del plano sobre el punto (x, y)
        private static double PlaneZAt(XYZ punto, ref PlaneDef plano)
        {
            // Solves n·(p − o) = 0 for z at the point's x and y; Normal.Z must not be zero, so
            // vertical planes cannot be used here.
            return plano.Origin.Z - (plano.Normal.X * (punto.X - plano.Origin.X) + plano.Normal.Y * (punto.Y - plano.Origin.Y)) / plano.Normal.Z;
        }

        private struct PlaneDef { public XYZ Origin, Normal; }

        /// <summary>
        /// ZInferior is NaN for sloped patches, whose height comes from Planos; when Planos is
        /// present it has exactly one entry per item in Piezas.
        /// </summary>
        private sealed record CeilingPatch(Autodesk.Revit.DB.Architecture.Room Room, Autodesk.Revit.DB.Level Nivel, List<List<CurveLoop>> Piezas,
            double ZInferior, double Espesor, string Origen,
            List<(XYZ Origen, XYZ Normal)> Planos = null)
        {
            /// <summary>
            /// Plan area is divided by |Nz| to get the true sloped area. Example: 10 m² in plan
            /// under a plane with Nz 0.8 counts as 12.5 m².
            /// </summary>
            public double M2 => Piezas.Select((p, i) => LoopArea(p) / (Planos == null ? 1 : Math.Abs(Planos[i].Normal.Z))).Sum();
        }

        // Revisa los ambientes y dibuja los cielos resultantes en el visor
        private static (Visor3DEscena Escena, string ResumenPlano) BuildPreview(Formulario f, Autodesk.Revit.DB.Document doc,
            List<Autodesk.Revit.DB.Architecture.Room> rooms, List<Level> niveles, XYZ origenVista)
        {
            var avisos = new List<string>();
            // The same preview room subset is passed to BuildPatches and drawn, so patch totals
            // cover at most MaxVista rooms.
            var ejecuciones = BuildPatches(f, doc, rooms.Take(MaxVista).ToList(), niveles, avisos, out var motivo);
            // A form-level rejection shows an empty scene with the reason text.
            if (ejecuciones == null) return (new Visor3DEscena(), motivo);
            var b = new PrismSceneBuilder(origenVista);
            foreach (var room in rooms.Take(MaxVista))
                b.AddFloorFromRoom(room, (doc.GetElement(room.LevelId) as Level)?.ProjectElevation ?? 0);
            foreach (var e in ejecuciones)
                for (int i = 0; i < e.Piezas.Count; i++)
                {
                    var piezas = e.Piezas[i];
                    double z = e.ZInferior;
                    if (e.Planos != null)
                    {
                        var plano = new PlaneDef { Origin = e.Planos[i].Origen, Normal = e.Planos[i].Normal };
                        var pts = piezas[0].Select(c => c.GetEndPoint(0)).ToList();
                        var centro = new XYZ(pts.Average(q => q.X), pts.Average(q => q.Y), 0);
                        // Same height rule as CreateSlopedCeiling; the centre's z is ignored by
                        // PlaneZAt, so 0 is used here.
                        z = PlaneZAt(centro, ref plano) - e.Espesor / Math.Abs(plano.Normal.Z);
                    }
                    // Only the first loop of each piece becomes a prism, so inner loops are not
                    // drawn in the preview.
                    b.AddLoopPrism(piezas[0], z, z + e.Espesor, PrismSceneBuilder.Cielo, Visor3DCapa.Barras, 1);
                }
            // The count here is of patches, not rooms, and only the first warning is quoted.
            string linea = $"Se crearían {ejecuciones.Count} paño(s) con {ejecuciones.Sum(q => q.M2):0.##} m², "
                + (rooms.Count > MaxVista ? $"(se muestran {MaxVista} de {rooms.Count} ambientes) " : "")
                + (avisos.Count > 0 ? $"· aviso: {avisos[0]}" : "");
            return (b.BuildScene(), linea);
        }

        // ---- Ejecuciones: una por paño -------------------------------------------
        private static List<CeilingPatch> BuildPatches(Formulario f, Autodesk.Revit.DB.Document doc,
            IList<Autodesk.Revit.DB.Architecture.Room> rooms, List<Level> niveles, List<string> avisos, out string motivo)
        {
            motivo = "";
            var tipo = f.LeerTipo<CeilingType>("Tipo de cielo raso");
            if (tipo == null) { motivo = "Seleccione un tipo de cielo raso."; return null; }
            bool elevada = f.LeerOpcion("Recorte del cielo") == 1;
            double h = f.LeerCmEnPies("Altura");
            // The fixed height is compared in feet with 100 cm converted to feet; anything lower
            // rejects the whole form.
            if (elevada && h < 3.280839895013123) { motivo = "La altura debe ser de al menos 100 cm sobre el nivel."; return null; }
            // A type without a compound structure has thickness 0, and that value feeds every
            // height and slope offset below.
            double esp = tipo.GetCompoundStructure()?.GetWidth() ?? 0;
            bool respetar = f.LeerSiNo("Respetar techos existentes");

            // Cielos ya existentes y elementos que recortan el contorno
            var existentes = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Ceiling))
                .Cast<Autodesk.Revit.DB.Ceiling>().ToList();
            // These elements are later passed to CarveOpenings to cut the new outlines.
            var retira = GeometryHelpers.CollectCandidateElements(doc, true);
            // Boundaries are taken at the finish face, so the ceiling outline follows wall
            // finishes.
            var bop = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };

            var ejecuciones = new List<CeilingPatch>();
            foreach (var room in rooms)
            {
                string amb = RoomLabel(room);
                try
                {
                    if (!(doc.GetElement(room.LevelId) is Level nivel)) { avisos.Add($"{amb} → sin nivel."); continue; }
                    var bb = room.get_BoundingBox(null);
                    if (bb == null) { avisos.Add($"{amb} → área no colocada."); continue; }
                    // zTope, the top of the room's bounding box, is the upper limit used when
                    // searching for ceilings that already cover the room.
                    double zTope = bb.Max.Z, zNiv = nivel.ProjectElevation;

                    if (respetar && existentes.Any(c => IsCoveredBy(room, c, zNiv, zTope))) { avisos.Add($"{amb} → ya está cubierto por un cielo; no se toca."); continue; }

                    var contorno = new List<CurveLoop>();
                    // Each boundary list becomes one CurveLoop; a null result yields no loops and
                    // is reported as a room without a contour.
                    foreach (var sl in room.GetBoundarySegments(bop) ?? new List<IList<BoundarySegment>>())
                    {
                        var loop = new CurveLoop();
                        foreach (var s in sl) loop.Append(s.GetCurve());
                        if (loop.Any()) contorno.Add(loop);
                    }
                    if (contorno.Count == 0) { avisos.Add($"{amb} → sin contorno de muros."); continue; }
                    // outer is a list of pieces, each piece being a list of loops; at first all
                    // the room's loops form one piece.
                    var outer = new List<List<CurveLoop>> { contorno };

                    double cota; string origen;
                    // The fixed-height path skips slab detection and the room solid, and uses only
                    // the room contour.
                    if (elevada) { cota = zNiv + h; origen = "sobre el nivel (Falso cielo elevado)"; }
                    else
                    {
                        // Cielo inclinado: los paños se extienden según los elementos techo que lo cubren
                        var inclinados = GeometryHelpers.GetSlabOutlines(doc, room, zNiv);
                        // A non-null result makes one sloped patch per outline and skips the
                        // remaining checks, including the 1 m and minimum-area rules.
                        if (inclinados != null)
                        {
                            ejecuciones.Add(new CeilingPatch(room, nivel,
                                inclinados.Select(d => d.Item1).ToList(), double.NaN, esp,
                                $"inclinado · {inclinados.Count} elemento(s) techo",
                                inclinados.Select(d => (d.Item2, d.Item3)).ToList()));
                            continue;
                        }

                        var (tope, frac, limiteLibre) = GeometryHelpers.ComputeRoomVolume(doc, room, zNiv, true);
                        // A solid filling less than 15% of the room, or one without a free limit,
                        // is rejected for this room only.
                        if (limiteLibre == null || frac < 0.15) { avisos.Add($"{amb} → el sólido de la zona no es utilizable."); continue; }
                        // The ceiling height is the free limit minus the type's thickness.
                        cota = limiteLibre.Value - esp;
                        origen = tope == null ? "a tope  (cielo mínimo)" : "bajo la viga más baja";
                        // Below 98% fill the solid's own horizontal faces replace the room
                        // contour. Example: frac 0.9 is reported as 10%.
                        if (tope != null && frac < 0.98)
                        {
                            outer = GeometryHelpers.GetHorizontalFaceLoops(tope, zNiv);
                            origen += $" · copia el perfil de pisa a {(1 - frac) * 100:0}%";
                        }
                        var recorte = GeometryHelpers.GetCeilingVoidSolid(doc, room, zNiv, frac < 0.98 ? tope : null, limiteLibre.Value, cota);
                        // When a void solid exists its horizontal faces become the outline; m2sin
                        // keeps the earlier area so the difference can be reported.
                        if (recorte != null)
                        {
                            double m2sin = outer.Sum(p => LoopArea(p));
                            outer = GeometryHelpers.GetHorizontalFaceLoops(recorte, zNiv);
                            origen += respetar ? ", con recorte alrededor de cada puerta que pisa"
                                : $" · sin recorte a las puertas (respetar: no · {m2sin - outer.Sum(p => LoopArea(p)):0.##} m² sin recortar)";
                            // With respect on, each layered opening adds its own flat patch at its
                            // height minus the thickness.
                            if (respetar)   // cielo propio alrededor de cada puerta que pisa
                            foreach (var (pend, alto) in GeometryHelpers.GetLayeredOpenings(doc, room, zNiv, frac < 0.98 ? tope : null, limiteLibre.Value, cota))
                            {
                                double zPend = alto - esp;
                                // The carving band is at least 1 cm thick even when the thickness
                                // is 0; a null result keeps the opening's outline unchanged.
                                var planoPend = GeometryHelpers.CarveOpenings(pend, retira, zPend, zPend + Math.Max(esp, 0.03280839895013123), zNiv) ?? pend;
                                if (planoPend.Count > 0) ejecuciones.Add(new CeilingPatch(room, nivel, planoPend, zPend, esp, "en la puerta (sigue el techo inclinado)"));
                            }
                        }
                    }
                    // The 1 m minimum is measured from the level, so it applies to both the
                    // fixed-height and the computed heights.
                    if (cota - zNiv < 3.280839895013123) { avisos.Add($"{amb} → la altura es inferior a 1 m y no se creó."); continue; }
                    // LoopArea returns m², so pieces under 0.05 m² in total are dropped.
                    if (outer.Sum(p => LoopArea(p)) < 0.05) { avisos.Add($"{amb} → quedaría demasiado pequeño y no se creó."); continue; }
                    // A null result means nothing was cut, so the outline and the description stay
                    // as they were.
                    var nuevo = GeometryHelpers.CarveOpenings(outer, retira, cota, cota + Math.Max(esp, 0.03280839895013123), zNiv);
                    if (nuevo != null)
                    {
                        double o0 = outer.Sum(p => LoopArea(p));
                        outer = nuevo;
                        origen += $" · contorno del borde del falso cielo anterior ({(o0 - outer.Sum(p => LoopArea(p))):0.##} m² clipados)";
                    }
                    ejecuciones.Add(new CeilingPatch(room, nivel, outer, cota, esp, origen));
                }
                catch (Exception e) { avisos.Add($"{amb} → {e.Message}"); }
            }
            return ejecuciones;
        }

        // El cielo existente cubre el ambiente: está entre el nivel y el tope del ambiente (+1 m)
        // y su centro, a 1 m sobre el nivel, cae dentro del ambiente
        private static bool IsCoveredBy(Autodesk.Revit.DB.Architecture.Room room, Autodesk.Revit.DB.Ceiling c, double zNiv, double zTope)
        {
            var bb = c.get_BoundingBox(null);
            // The ceiling's box must lie between the level and 1 m above the room top; a missing
            // box means not covering.
            if (bb == null || bb.Min.Z < zNiv || bb.Max.Z > zTope + 3.280839895013123) return false;
            // The test point is the box centre in plan, 1 m above the level, so it stays inside
            // the room's height.
            var p = new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, zNiv + 3.280839895013123);
            // If the point test throws, the ceiling counts as not covering the room.
            try { return room.IsPointInRoom(p); } catch { return false; }
        }

        // Área en m² de los contornos (polígono de su teselación en planta)
        private static double LoopArea(IEnumerable<CurveLoop> loops)
        {
            double dob = 0;
            foreach (var l in loops)
            {
                // Each curve is tessellated and its last point dropped, because that point repeats
                // the next curve's first point.
                var v = l.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();
                // Shoelace sum over the closed polygon, accumulated across all loops, so loops
                // with opposite orientation subtract from the total.
                for (int i = 0; i < v.Count; i++) { var a = v[i]; var bp = v[(i + 1) % v.Count]; dob += a.X * bp.Y - bp.X * a.Y; }
            }
            // Example: a 10 × 10 ft square gives a sum of 200, half of that is 100 ft², and
            // multiplying by Ft² gives about 9.29 m².
            return Math.Abs(dob) / 2 * Ft * Ft;
        }

        /// <summary>
        /// The label is the room number followed by its name; a missing name parameter leaves the
        /// name part blank.
        /// </summary>
        private static string RoomLabel(Autodesk.Revit.DB.Architecture.Room c) =>
            $"Número {(c as SpatialElement)!.Number} {c.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()}";
    }
}
