/*
 * Builds simple massing of the surroundings of a Revit project's site from online map, footprint
 * and satellite height data. It finds a centre point from the project's base point, its site
 * location or a typed coordinate, and collects options through a form. It downloads the data under
 * a progress dialog, first from Overture and, if that gives nothing, from OSM with optional
 * Microsoft footprints, with a retry prompt. It parses buildings, roads, green areas, trees and
 * street points, and filters them to the radius and away from the own lot. One transaction draws
 * everything as tagged DirectShapes; a second one can build a sheet. It then writes a report and
 * activates a view.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Messages = Resources.Messages;

namespace MelteLor.Ubicacion
{
    public partial class EntornoVolumetriaCommand : Comun.ComandoSeguro
    {
        /// <summary>
        /// Returns Cancelled when the gate, the form or a progress dialog is declined, and Failed
        /// for a family document or no usable data. Otherwise it returns Succeeded only if at least
        /// one building shape was created. The message parameter is set only in the family-document
        /// branch.
        /// </summary>
        public Result Ejecutar(UIApplication app, ref string message)
        {
            // The gate is checked before anything else, so no document is read or changed when the
            // command is refused.
            if (!global::App.Icons.LicenseGate.IsCommandAllowed(app, GetType(), true))
                return Result.Cancelled;

            // ModoPrueba.Documento supplies the document, so test runs and interactive runs go
            // through the same path.
            var doc = ModoPrueba.Documento(app);
            // A family document has no project site to model around, so the command stops with a
            // failure message.
            if (doc == null || doc.IsFamilyDocument)
            {
                message = Messages.ZU();
                return Result.Failed;
            }

            SiteLocation sl = doc.SiteLocation;
            // SiteLocation stores its angles in radians, so both are turned into degrees. For
            // example, 0.7054 rad gives about 40.42°.
            double lat0 = sl.Latitude * 180.0 / Math.PI;
            double lon0 = sl.Longitude * 180.0 / Math.PI;
            // The location counts as unset when both coordinates are within TopeVereda of zero, or
            // when it lies within 0.3° of the fixed point 40.42, -3.70. In that case the base
            // point is not read and the user must type a coordinate.
            bool aislado = Math.Abs(lat0) < TopeVereda && Math.Abs(lon0) < TopeVereda
                           || (Math.Abs(lat0 - 40.42) < 0.3 && Math.Abs(lon0 + 3.70) < 0.3);
            (double lat, double lon, int huso, bool sur)? pb = null;
            // PuntoBaseReal may return null. When it returns a point, that point's latitude and
            // longitude replace the site location as the starting centre.
            if (!aislado) pb = MelteLor.Topografia.UbicacionTerreno.PuntoBaseReal(doc);
            if (pb != null) { lat0 = pb.Value.lat; lon0 = pb.Value.lon; }

            // Levels are sorted by elevation so the list shown in the form starts at the lowest
            // one.
            var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(n => n.ProjectElevation).ToList();

            var form = new Comun.Formulario(Messages.bpp(), Messages.bpQ());
            form.BotonAceptar = Messages.bpq();
            // The note tells the user either which UTM zone and hemisphere the base point gave, or
            // that the site location is used, naming the Revit city when EsCiudadDeRevit accepts
            // it.
            form.Nota(pb != null
                ? string.Format(Messages.bps(), pb.Value.huso, pb.Value.sur ? Messages.aBe() : Messages.aBE()) + Messages.bpT()
                : Messages.bpR() + (MelteLor.Topografia.UbicacionTerreno.EsCiudadDeRevit(sl)
                    ? Messages.bpr() + sl.PlaceName + Messages.bpS()
                    : Messages.bu()));
            // The coordinate box starts empty for an unset location and otherwise holds the
            // current centre, formatted with the invariant culture so the decimal separator stays
            // a dot.
            form.Cadena(Messages.bpt(), Messages.bpU(), aislado ? Messages.bu()
                : lat0.ToString(Messages.apl(), CultureInfo.InvariantCulture) + Messages.gX() + lon0.ToString(Messages.apl(), CultureInfo.InvariantCulture), false);
            form.Numero(Messages.aKx(), Messages.bpu(), 40, Messages.aol());
            // niv0 is the lowest level, so the default list index is 0 whenever any level exists.
            var niv0 = niveles.OrderBy(n => n.ProjectElevation).FirstOrDefault();
            form.Lista(Messages.aHJ(), Messages.bpV(), niveles.Cast<Element>().ToList(), niv0 == null ? 0 : niveles.IndexOf(niv0));
            form.SiNo(Messages.bpv(), Messages.bpW(), true);
            form.SiNo(Messages.bpw(), Messages.bpX(), true);
            form.SiNo(Messages.bpx(), Messages.bpY(), true);
            form.SiNo(Messages.BZF(), Messages.bpy(), true);
            // MostrarSi ties the visibility of the first field to the second field's yes/no value.
            // The same pattern is used again for the sidewalk width and tree height fields below.
            form.MostrarSi(Messages.bpw(), Messages.bpv());
            // The fields added after this call go under the MasOpciones group.
            form.MasOpciones(Messages.bAE());
            form.Numero(Messages.bpZ(), Messages.bpz(), 3.0, Messages.aol());
            form.Numero(Messages.bKZ(), Messages.bQA(), 2.0, Messages.bKZ());
            form.SiNo(Messages.bQa(), Messages.bQB(), true);
            form.SiNo(Messages.bQb(), Messages.bQC(), true);
            form.SiNo(Messages.Kc(), Messages.bQc(), true);
            form.SiNo(Messages.bQD(), Messages.bQd(), true);
            form.SiNo(Messages.bQE(), Messages.bQe(), true);
            // The location-mode option defaults to index 2 when a base point was found and to
            // index 0 otherwise. Its value is later cast to ModoUbicacion.
            form.Opcion(Messages.jt(), Messages.bQF(), new[] { Messages.bQf(), Messages.bQG(), Messages.bQg() }, pb == null ? 0 : 2, false);
            form.Numero(Messages.bQH(), Messages.bQh(), 1.5, Messages.aol());
            form.Numero(Messages.bQI(), Messages.bQi(), 6.0, Messages.aol());
            form.MostrarSi(Messages.bQH(), Messages.bpw());
            form.MostrarSi(Messages.bQI(), Messages.bpx());
            if (!form.Mostrar(app)) return Result.Cancelled;

            // The working centre starts at the base point or site location and is replaced only by
            // a valid typed coordinate.
            double lat = lat0, lon = lon0;
            string cajaManual = form.LeerCadena(Messages.bpt()).Trim();
            if (cajaManual.Length > 0)
            {
                // An entry that LatLon.TryLeer cannot read cancels the command and shows the
                // reason rl, rather than silently falling back to the old centre.
                if (!LatLon.TryLeer(cajaManual, out lat, out lon, out string rl))
                {
                    Comun.Aviso.Mostrar(Messages.bpp(), Messages.bQJ() + rl);
                    return Result.Cancelled;
                }
            }
            else if (aislado)
            {
                Comun.Aviso.Mostrar(Messages.bpp(), Messages.bQj());
                return Result.Cancelled;
            }

            string avisoUbic = null;
            // A typed point far from the base point makes that base point's UTM zone unreliable.
            // When the distance exceeds 5.0, a warning is prepared and pb is dropped, so later
            // code projects the centre in the zone Utm picks by itself.
            if (pb != null)
            {
                double d = HaversineDistance(pb.Value.lat, pb.Value.lon, lat, lon);
                if (d > 5.0)
                {
                    avisoUbic = string.Format(Messages.bQK(), d.ToString(Messages.Xx(), CultureInfo.GetCultureInfo(Messages.aiR())),
                        pb.Value.huso, pb.Value.sur ? Messages.aBe() : Messages.aBE())
                        + Messages.bQk();
                    pb = null;
                }
            }

            // The inputs are clamped to safe ranges: radius 10–500 m, storey height at least 2 m,
            // estimated floor count at least 1, sidewalk width 0.5–10 m and tree height 2–40 m.
            // For example, a radius of 800 becomes 500, and 5 becomes 10.
            double radio = Math.Min(500, Math.Max(10, form.LeerNumero(Messages.aKx())));
            double ah = Math.Max(2, form.LeerNumero(Messages.bpZ()));
            double altEstim = Math.Max(1, form.LeerNumero(Messages.bKZ()));
            Level nivel = form.LeerElemento<Level>(Messages.aHJ()) ?? niveles[0];

            bool conPistas = form.LeerSiNo(Messages.bpv());
            // Sidewalks need roads, so the sidewalk option counts only when roads are on, which
            // matches its visibility in the form.
            bool conLado = conPistas && form.LeerSiNo(Messages.bpw());
            bool conVerde = form.LeerSiNo(Messages.bpx());
            bool porPisos = form.LeerSiNo(Messages.Kc());
            double anchoVereda = Math.Min(10, Math.Max(0.5, form.LeerNumero(Messages.bQH())));
            double altArbol = Math.Min(40, Math.Max(2, form.LeerNumero(Messages.bQI())));
            // Osm.Caja turns the centre and radius into a four-value window. The window is
            // formatted with the invariant culture so the query text does not depend on the user's
            // locale.
            var ventana = Osm.Caja(lat, lon, radio);
            string caja = string.Format(CultureInfo.InvariantCulture, Messages.aRX(),
                ventana.Item1, ventana.Item2, ventana.Item3, ventana.Item4);
            // The road and greenery sub-queries repeat the same box once per element kind. An
            // unticked option contributes the Messages.bu() text, and the building part is always
            // in consulta.
            string pistasOsm = conPistas
                ? string.Concat(new[] { Messages.aRY(), caja, Messages.bQL(), caja, Messages.bQl(), caja, Messages.aRy() })
                : Messages.bu();
            string verdesOsm = conVerde
                ? string.Concat(new[] { Messages.bQM(), caja, Messages.bQm(), caja, Messages.bQN(), caja, Messages.bQn(), caja,
                                        Messages.bQO(), caja, Messages.bQo(), caja, Messages.bQP(), caja, Messages.aRy() })
                : Messages.bu();
            string consulta = string.Concat(new[] { Messages.bQp(), caja, Messages.bQQ(), caja, Messages.aRy(), pistasOsm, verdesOsm, Messages.bQq() });

            bool conHuellas = form.LeerSiNo(Messages.bQb());
            bool conSatelite = form.LeerSiNo(Messages.bQa());
            string json = null, fallaOsm = null, fallaMicrosoft = null;
            string fallaOverture = null, fallaAlturas = null, fallaArboles = null;
            string jsonArboles = null;
            var huellas = new List<HuellasMicrosoft.Huella>();
            Overture.Resultado overture = null;
            AlturasGoogle.Mapa alturas = null;
            // When a base point survived the distance check, its UTM zone and hemisphere are
            // forced, so the centre lines up with the project's coordinates. Otherwise
            // Utm.DesdeLatLon is given nulls.
            MelteLor.Topografia.PuntoUtm centro = pb != null
                ? MelteLor.Topografia.Utm.DesdeLatLon(lat, lon, pb.Value.huso, pb.Value.sur)
                : MelteLor.Topografia.Utm.DesdeLatLon(lat, lon, null, null);
            var cx = new ContextoVolumetria { doc = doc, centro = centro, radio = radio, nivel = nivel };
            // In test mode a numeric setting equal to 1 skips the Overture step entirely, which
            // exercises the OSM fallback.
            bool probarSinOverture = ModoPrueba.Activo && ModoPrueba.ObtenerNumero(Messages.bQR(), out double vSin) && vSin == 1;
            var pasosArb = new List<string> { Messages.bQr() };
            // Progress step indices follow the steps actually added. With greenery and satellite
            // both on, trees report at step 1 and heights at step 2; with only satellite on,
            // heights report at step 1. A value of -1 means the step is absent.
            int lArboles = conVerde ? pasosArb.Count : -1; if (conVerde) pasosArb.Add(Messages.bQS());
            int lAlturas = conSatelite ? pasosArb.Count : -1; if (conSatelite) pasosArb.Add(Messages.bQs());
            // The tree-only query is used only on the Overture path, where greenery does not come
            // from the main OSM query.
            string consultaArboles = string.Concat(new[] { Messages.bQT(), caja, Messages.bQO(), caja, Messages.bQt() });
            // The Overture and height requests use a square in projected coordinates around the
            // centre, 40 units wider than the radius on each side. For example, a radius of 100
            // gives a 280-unit square.
            var ventana3114 = (centro.Este - radio - 40, centro.Norte - radio - 40, centro.Este + radio + 40, centro.Norte + radio + 40);
            try
            {
                // Each source is wrapped in its own try, so one failed download only records its
                // message and the others still run. Progreso.Ejecutar returning false means the
                // user cancelled.
                if (!Progreso.Ejecutar(app, Messages.bpp(), pasosArb.ToArray(), async (p, ct) =>
                {
                    if (!probarSinOverture)
                        try
                        {
                            p(0, Messages.bQr());
                            overture = await Overture.LeerAsync(lat, lon, radio, conPistas, conVerde, m => p(0, m), ct);
                        }
                        catch (Exception ex)
                        {
                            fallaOverture = ex.Message;
                        }

                    if (conVerde)
                        try
                        {
                            p(lArboles, Messages.bQS());
                            jsonArboles = await DescargaOsm.DescargarAsync(consultaArboles, TimeSpan.FromSeconds(45), ct);
                        }
                        catch (Exception ex) { fallaArboles = ex.Message; }

                    if (conSatelite)
                    {
                        p(lAlturas, Messages.bQs());
                        try
                        {
                            alturas = await AlturasGoogle.LeerAsync(centro.Zona, centro.Sur, ventana3114, m => p(lAlturas, m), ct);
                        }
                        catch (Exception ex) { fallaAlturas = ex.Message; }
                    }
                })) return Result.Cancelled;
            }
            catch (Exception ex)
            {
                if (ModoPrueba.Activo) ModoPrueba.Registrar(Messages.bQU() + ex.Message);
                Comun.Aviso.Mostrar(Messages.bpp(), Messages.bQu());
                return Result.Failed;
            }

            // Overture supplies both the data to parse and, only when footprints were requested,
            // its footprint list.
            if (overture != null)
            {
                json = overture.Json;
                if (conHuellas) huellas = overture.Huellas;
            }

            // --- con permiso del usuario, a otra consulta ---
            bool bajarHuellas = conHuellas;
            // This loop runs only when Overture produced nothing. It repeats the OSM query until
            // it succeeds, the user accepts continuing with footprints alone, or the user cancels.
            for (int intento = 1; overture == null; intento++)
            {
                // The error is cleared each round, so the check after the dialog reflects only the
                // latest attempt.
                fallaOsm = null;
                try
                {
                    if (!Progreso.Ejecutar(app, Messages.bpp(),
                            bajarHuellas
                                ? new[] { Messages.bQr(), Messages.bQV() }
                                : new[] { Messages.bQr() },
                            async (p, ct) =>
                            {
                                p(0, Messages.bQr());
                                try { json = await DescargaOsm.DescargarAsync(consulta, TimeSpan.FromSeconds(45), ct); }
                                catch (Exception ex) { fallaOsm = ex.Message; }
                                if (bajarHuellas)
                                {
                                    p(1, Messages.bQV());
                                    try { huellas = await HuellasMicrosoft.LeerAsync(lat, lon, radio, m => p(1, m), ct); }
                                    catch (Exception ex) { fallaMicrosoft = ex.Message; }
                                }
                            }))
                        return Result.Cancelled;
                }
                catch (Exception ex)
                {
                    if (ModoPrueba.Activo) ModoPrueba.Registrar(Messages.bQU() + ex.Message);
                    Comun.Aviso.Mostrar(Messages.bpp(), Messages.bQu());
                    return Result.Failed;
                }
                // Footprints are fetched only on the first round, and retries repeat just the OSM
                // query.
                bajarHuellas = false;

                if (fallaOsm == null) break;
                // Choice 0 retries. Choice 1 continues only if footprints exist, since without
                // them there is nothing to build. Any other choice cancels.
                int op = ShowChoiceDialog(fallaOsm, huellas.Count, intento);
                if (op == 0) continue;
                if (op == 1 && huellas.Count > 0) break;
                return Result.Cancelled;
            }

            var avisos = new List<string>();
            if (avisoUbic != null) avisos.Add(avisoUbic);
            var edificios = new List<BuildingFootprint>();
            var pistas = new List<SpaceRecord>();
            var verdes = new List<LabeledPolygon>();
            var arboles = new List<Arbol>();
            var puntos = new List<GeoPoint>();
            // All lists stay empty when no JSON arrived, for example after continuing on
            // footprints only.
            if (json != null)
            {
                try
                {
                    // A parse error is turned into an OSM failure, so it gets the same handling as
                    // a failed download further down.
                    edificios = ParseFootprints(json);
                    if (conPistas) pistas = LeerVias(json);
                    if (conVerde)
                    {
                        // ParseZoneLayout yields both polygons and trees. On the OSM path the
                        // trees come from here, and on the Overture path from the separate tree
                        // query.
                        var (v, a) = ParseZoneLayout(json);
                        verdes = v; arboles = a;
                    }
                    puntos = ParseSurfacePoints(json);
                }
                catch (Exception ex)
                {
                    fallaOsm = Messages.bQv() + ex.Message + Messages.Sc();
                }
            }
            if (overture != null && conVerde && jsonArboles != null)
            {
                // Trees from the dedicated query are appended to any already parsed, and only on
                // the Overture path.
                try { arboles.AddRange(ParseZoneLayout(jsonArboles).Item2); }
                catch (Exception ex) { fallaArboles = Messages.bQv() + ex.Message + Messages.Sc(); }
            }

            if (fallaOverture != null && !probarSinOverture) avisos.Add(Messages.bQW() + fallaOverture + Messages.bQw() + (conHuellas ? Messages.bQX() : Messages.ge()));
            if (overture != null && conVerde && fallaArboles != null) avisos.Add(Messages.bQx() + fallaArboles + Messages.bQY());
            if (fallaAlturas != null) avisos.Add(Messages.bQy() + fallaAlturas + Messages.bQZ());
            // An OSM failure is fatal only when no footprints are available; otherwise it is
            // reported and the footprints are modelled.
            if (fallaOsm != null)
            {
                if (huellas.Count == 0)
                {
                    if (ModoPrueba.Activo) ModoPrueba.Registrar(Messages.bQz() + fallaOsm + Messages.bqA() + fallaMicrosoft);
                    Comun.Aviso.Mostrar(Messages.bpp(), Messages.bqa());
                    return Result.Failed;
                }
                avisos.Add(Messages.bqB() + fallaOsm + Messages.bqb());
            }
            if (fallaMicrosoft != null)
                avisos.Add(Messages.bqC() + fallaMicrosoft + Messages.bqc());

            // The option index maps directly to ModoUbicacion, so the option order must match the
            // enum order.
            var modo = (MelteLor.Topografia.ModoUbicacion)form.LeerOpcion(Messages.jt());
            // After the base point was dropped for distance, shared coordinates can no longer be
            // trusted, so centring on the base point is used instead.
            if (avisoUbic != null && modo == MelteLor.Topografia.ModoUbicacion.CoordenadasCompartidas)
                modo = MelteLor.Topografia.ModoUbicacion.CentroEnPuntoBase;
            cx.modo = modo;

            // Extra footprints are kept only where DesdePerimetro against the already parsed
            // outlines is at most one third. This avoids drawing the same building twice from two
            // sources.
            if (huellas.Count > 0)
            {
                var carasIa = edificios.Select(cx.ProjectFootprint).ToList();
                foreach (var h in huellas)
                {
                    if (EstimarAreaFraccion(h.Contorno.Select(cx.ProjectPoint).ToList(), carasIa) <= 1.0 / 3.0)
                        edificios.Add(new BuildingFootprint(h.Id, h.Contorno, h.Altura, null,
                                                            Messages.bu(), Messages.bu(), true, h.Fuente, null));
                }
            }

            // The lot filter is always applied. The buildings it removes are listed in delLote
            // only when that option is ticked, and then they are reported as warnings.
            var finales = edificios.Where(cx.TouchesSite).ToList();
            var delLote = form.LeerSiNo(Messages.bQD())
                ? finales.Where(cx.ContainsSiteCenter).ToList() : new List<BuildingFootprint>();
            cx.delLote = delLote;
            finales = finales.Where(cx.IsOutsideLot).ToList();
            // When nothing remains, the message names the radius and, if a lot building was found,
            // the street of the first one, so the user knows why the result is empty.
            if (finales.Count == 0)
            {
                Comun.Aviso.Mostrar(Messages.bpp(),
                    delLote.Count > 0
                        ? string.Format(Messages.bqd(), radio, cx.DescribeFootprint(delLote[0]))
                        : string.Format(Messages.bqD(), radio));
                return Result.Cancelled;
            }
            foreach (var h in delLote)
                avisos.Add(Messages.bqE() + cx.DescribeFootprint(h) + Messages.bqe());

            // Satellite heights are merged before drawing, so the height cascade below can use
            // AlturaSat.
            cx.alturas = alturas;
            if (alturas != null)
                finales = finales.Select(cx.WithSatelliteHeight).ToList();

            string origenAltura = overture != null ? Messages.bqF() : Messages.aRv();
            double z0 = nivel.ProjectElevation;
            cx.z0 = z0;
            // The centre is projected the same way as all the other geometry and dropped to the
            // chosen level's elevation. Every height below is measured from that z0.
            var cProy = cx.ToInternalPoints(new[] { (lat, lon) })[0];
            var cI = new XYZ(cProy.X, cProy.Y, z0);
            cx.cI = cI;
            // Both zones read the same option and differ only in the boolean passed to
            // ZonaIntermediaCaja. Each is null when the option is off. Their Item1–Item4 are used
            // below as minimum X, minimum Y, maximum X and maximum Y.
            var zonaArb = !form.LeerSiNo(Messages.bQE()) ? null
                : LimitesDelModelo(doc, radio * FeetPerMeter, true);
            var zonaVias = !form.LeerSiNo(Messages.bQE()) ? null
                : LimitesDelModelo(doc, radio * FeetPerMeter, false);
            cx.zonaVias = zonaVias;

            int nAltura = 0, nEstim = 0, nAlturaSat = 0, nAlturaEstim = 0, edif = 0, huellasIa = 0;
            int nPistas = 0, nPatios = 0, net = 0, nVerdes = 0, nArboles = 0, sinAltura = 0;
            var fuentes = new SortedSet<string>();
            var edificiosLamina = new List<LaminaVolumetria.Edificio>();
            int nMarcas = 0, nPasos = 0, nSenales = 0, nFarolas = 0, nBancos = 0, nSendas = 0;
            double vol = 0, alturaMax = 0;
            bool hayVeredas = false;
            var detalle = new List<string>(avisos);

            using (var tc = new Transaction(doc, Messages.bqf()))
            {
                // SinAvisos handles failures during this transaction, so the many geometry
                // creations do not stop on Revit warning dialogs.
                var o = tc.GetFailureHandlingOptions();
                o.SetFailuresPreprocessor(new Comun.SinAvisos());
                tc.SetFailureHandlingOptions(o);
                tc.Start();

                // --- ubicación y huso horario del proyecto ---
                if (aislado && cajaManual.Length > 0)
                {
                    sl.Latitude = lat * Math.PI / 180.0;
                    sl.Longitude = lon * Math.PI / 180.0;
                    try { sl.TimeZone = SunAndShadowSettings.CalculateTimeZone(sl.Latitude, sl.Longitude); }
                    catch { }
                    detalle.Add(string.Format(Messages.bqG(),
                        lat.ToString(Messages.apl(), CultureInfo.InvariantCulture),
                        lon.ToString(Messages.apl(), CultureInfo.InvariantCulture), sl.TimeZone));
                }

                // Every earlier shape from this command carries the same ApplicationId, so running
                // the command again replaces the previous result instead of stacking a copy on it.
                var previos = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                    .Where(s => s.ApplicationId == Messages.bAO())
                    .Select(s => s.Id).ToList();
                if (previos.Count > 0) doc.Delete(previos);  // vuelve a dibujar en limpio

                // Material returns the id of a material with this name and colour; the extra
                // strings are passed through to it.
                var matEntorno = ObtenerMaterial(doc, Messages.bqg(), new Color(236, 236, 232),
                    Messages.bqH(), Messages.bqh(), Messages.bqI(), Messages.bqi(), Messages.bqJ());
                var matHorm = ObtenerMaterial(doc, Messages.bqj(), new Color(212, 213, 214),
                    Messages.bqH(), Messages.bqJ(), Messages.bqi(), Messages.ht());
                var matSuelo = ObtenerMaterial(doc, Messages.bqK(), new Color(168, 168, 164), Messages.ht(), Messages.bqH(), Messages.bqJ());
                var matViaEnt = ObtenerMaterial(doc, Messages.bqk(), new Color(112, 114, 118),
                    Messages.bqL(), Messages.bql(), Messages.bqM(), Messages.ht());
                var matPatio = ObtenerMaterial(doc, Messages.bqm(), new Color(196, 194, 188),
                    Messages.ht(), Messages.anm(), Messages.bqN(), Messages.bqn());
                // The mask comes from the building zone. Buildings, green areas and paths are cut
                // against it so nothing is drawn inside that zone.
                Solid mascaraZona = cx.CreateZoneBox(matEntorno, zonaArb);

                // Stores the full-height solid and plan box of each non-footprint building, so
                // footprint buildings drawn later can be cut where they overlap them.
                var huecosEdificios = new List<(Solid s, double x0, double y0, double x1, double y1)>();
                foreach (var e in finales)
                {
                    ElementId matEdif = matEntorno;
                    double altura;
                    string dato;
                    int pisos;
                    // Height priority is: a source height above 1, then floors times storey
                    // height, then the satellite height (at least 2), then the estimate, which
                    // also uses concrete. For example, 4 floors with a 3 m storey give 12 m. An
                    // estimate of 2 floors with a 3 m storey gives 6 m.
                    if (e.Altura is double am && am > 1)
                    {
                        altura = am;
                        dato = e.Microsoft ? Messages.bqo() + e.FuenteIa : Messages.bqO();
                        // The floor count is derived by rounding. For example, 10 m over a 3 m
                        // storey gives 3 floors.
                        nAltura++; pisos = (int)Math.Round(am / ah);
                    }
                    else if (e.Pisos is double np && np >= 1)
                    {
                        altura = np * ah;
                        dato = string.Format(Messages.bqP(), np);
                        nEstim++; pisos = (int)Math.Round(np);
                    }
                    else if (e.AlturaSat is double ap)
                    {
                        altura = Math.Max(2, ap);
                        dato = Messages.bqp() + alturas.Anio;
                        nAlturaSat++; pisos = Math.Max(1, (int)Math.Round(altura / ah));
                    }
                    else
                    {
                        altura = altEstim * ah;
                        dato = string.Format(Messages.bqQ(), altEstim); nAlturaEstim++; pisos = (int)Math.Round(altEstim);
                        matEdif = matHorm;
                    }
                    try
                    {
                        var loop = BuildCurveLoop(cx.ToInternalPoints(e.Contorno));
                        // A null loop means the outline could not be closed into a valid loop, so
                        // the building is skipped without an error.
                        if (loop == null) continue;

                        // A building that Sobre finds on the masked zone is counted in net and
                        // skipped.
                        if (mascaraZona != null && IntersectaSolido(loop, altura, mascaraZona, matEntorno)) { net++; continue; }
                        // With split-by-floors on, the massing is cut into one piece per floor;
                        // otherwise it is a single piece.
                        var partes = BuildSplitSolids(loop, altura, porPisos ? pisos : 1, matEdif, matSuelo);
                        var (hx0, hy0, hx1, hy1) = LimitesDelContorno(loop);
                        // Parsed buildings come first in finales and footprints were appended
                        // after them. Each footprint building can therefore be cut by the holes of
                        // all overlapping parsed buildings, and is dropped if nothing is left.
                        if (e.Microsoft)
                        {
                            foreach (var g in huecosEdificios.Where(x => Solapa(x, hx0, hy0, hx1, hy1)))
                                partes = SubtractSolid(partes, g.s, BooleanOperationsType.Difference);
                            if (partes.Count == 0) continue;
                        }
                        else
                        {
                            try
                            {
                                // The hole runs from 1 m below the level to 500 m above it, so it
                                // always fully contains any overlapping footprint mass. A failure
                                // here just means no hole is recorded for this building.
                                huecosEdificios.Add((ExtrudePolygon(loop.Select(CacheDelegados.Instance.GetCurveAnchor).ToList(),
                                    z0 - 1.0 * FeetPerMeter, 500 * FeetPerMeter, matEdif), hx0, hy0, hx1, hy1));
                            }
                            catch { }
                        }

                        var ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                        ds.ApplicationId = Messages.bAO();
                        // ApplicationDataId holds the source id with a prefix for footprints, so
                        // both kinds stay distinguishable on the element.
                        ds.ApplicationDataId = (e.Microsoft ? Messages.bqq() : Messages.bu()) + e.Id.ToString(CultureInfo.InvariantCulture);
                        ds.SetShape(partes.Cast<GeometryObject>().ToList());
                        string nombre = e.Nombre.Length > 0
                            ? e.Nombre
                            : (e.Microsoft ? Messages.bqr() + e.FuenteIa + Messages.bv() : Messages.bqR()) + e.Id.ToString();
                        // The name uses the source name when there is one, otherwise a generated
                        // label with the id, followed by the height.
                        ds.Name = CleanText(nombre) + string.Format(Messages.bqS(), altura);
                        ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(
                            (e.Microsoft ? string.Format(Messages.bqT(), e.FuenteIa, e.Id) : string.Format(Messages.bqs(), e.Id)) +
                            string.Format(Messages.bqt(), altura, dato) +
                            (e.Uso.Length > 0 ? Messages.Hm() + e.Uso : Messages.bu()));
                        edif++;
                        if (e.Microsoft) { huellasIa++; fuentes.Add(e.FuenteIa); }
                        edificiosLamina.Add(new LaminaVolumetria.Edificio(ds.Id, Math.Max(1, pisos), matEdif == matHorm));
                        // Internal volume is in cubic feet, and 35.3147 ft³ make one m³. For
                        // example, 353.15 ft³ is reported as 10 m³.
                        vol += partes.Sum(p => p.Volume) / 35.31466672148858;
                        alturaMax = Math.Max(alturaMax, altura);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one building is logged in the report, and the loop moves on
                        // to the next one.
                        detalle.Add(string.Format(Messages.bqU(), e.Id, ex.Message));
                    }
                }

                // --- calzadas y aceras ---
                var huecosCalzada = new List<Solid>();
                // Road slabs are collected and merged later into one shape.
                var calzadas = new List<Solid>();
                int pistasConAncho = 0;
                var veredas = new List<Solid>();
                if (pistas.Count > 0)
                {
                    // The disc spans 0.29 m to 0.09 m below the level. Intersecting the merged
                    // roads with it clips them to the circle of the radius.
                    Solid discoVias = CreateCylinder(cI, radio * FeetPerMeter, z0 - 0.29 * FeetPerMeter, 0.2 * FeetPerMeter, matViaEnt);
                    foreach (var carril in pistas)
                    {
                        string tipo = carril.Tipo;
                        // Ways whose type matches these three strings never become carriageway.
                        // One of them is drawn later as a cycle path.
                        if (tipo == Messages.bqu() || tipo == Messages.bqV() || tipo == Messages.bqv()) continue;

                        var ruta = cx.ToInternalPoints(carril.Eje);
                        double anchoVia = Osm.AnchoVia(carril.Tipo, carril.Ancho) * FeetPerMeter;
                        // A per-road sidewalk width overrides the form value, and the side setting
                        // decides whether the left, the right or both sides are widened.
                        double anchoVer = (carril.AnchoVereda ?? anchoVereda) * FeetPerMeter;
                        double sobI = carril.Vereda is SideOption.Ambos or SideOption.Izquierda ? anchoVer : 0;
                        double sobD = carril.Vereda is SideOption.Ambos or SideOption.Derecha ? anchoVer : 0;

                        var cuerpos = new List<Solid>();
                        // This type only ever becomes paving, so it needs the sidewalk option.
                        // Closed areas are extruded as their outline, and lines as a strip as wide
                        // as the way.
                        if (carril.Tipo == Messages.arr())
                        {
                            if (!conLado) continue;
                            if (carril.Area)
                            {
                                var lp = BuildCurveLoop(ruta);
                                if (lp != null)
                                {
                                    try
                                    {
                                        veredas.Add(GeometryCreationUtilities.CreateExtrusionGeometry(
                                            new List<CurveLoop> { CurveLoop.CreateViaTransform(lp, Transform.CreateTranslation(new XYZ(0, 0, -0.35 * FeetPerMeter))) },
                                            XYZ.BasisZ, 0.5 * FeetPerMeter, new SolidOptions(matPatio, ElementId.InvalidElementId)));
                                        nPatios++;
                                    }
                                    catch { }
                                }
                            }
                            else
                            {
                                // Segments are limited to the radius plus half the width, so
                                // strips just reaching into the circle still appear.
                                foreach (var (pa, pb2) in EnumerateSegmentPairs(ruta, cI, radio * FeetPerMeter + anchoVia / 2))
                                {
                                    try
                                    {
                                        veredas.Add(ExtrudePolygon(ComputeWallCorners(pa, pb2, anchoVia / 2, anchoVia / 2, anchoVia / 2),
                                            z0 - 0.35 * FeetPerMeter, 0.5 * FeetPerMeter, matPatio));
                                        nPatios++;
                                    }
                                    catch { }
                                }
                            }
                        }
                        else
                        {
                            // The road slab sits 0.24 m to 0.14 m below the level. When sidewalks
                            // are on, the same strip is also stored as a hole, and a wider strip
                            // is added as the sidewalk.
                            foreach (var (pa, pb2) in EnumerateSegmentPairs(ruta, cI, radio * FeetPerMeter + anchoVia / 2 + anchoVer))
                            {
                                try
                                {
                                    cuerpos.Add(ExtrudePolygon(ComputeWallCorners(pa, pb2, anchoVia / 2, anchoVia / 2, anchoVia / 2),
                                        z0 - 0.24 * FeetPerMeter, 0.1 * FeetPerMeter, matViaEnt));
                                    // This continue leaves the road slab in place but skips only
                                    // this segment's hole and sidewalk.
                                    if (!conLado) continue;
                                    huecosCalzada.Add(ExtrudePolygon(ComputeWallCorners(pa, pb2, anchoVia / 2, anchoVia / 2, anchoVia / 2),
                                        z0 - 0.4 * FeetPerMeter, 0.6 * FeetPerMeter, matPatio));
                                    veredas.Add(ExtrudePolygon(ComputeWallCorners(pa, pb2, anchoVia / 2 + sobI, anchoVia / 2 + sobD, anchoVia / 2),
                                        z0 - 0.35 * FeetPerMeter, 0.5 * FeetPerMeter, matPatio));
                                }
                                catch { }
                            }
                            // Only linear ways with at least one slab are counted. pistasConAncho
                            // counts those that had an explicit width.
                            if (!carril.Area && cuerpos.Count != 0)
                            {
                                calzadas.AddRange(cuerpos);
                                pistasConAncho += carril.Ancho.HasValue ? 1 : 0;
                                nPistas++;
                            }
                        }
                    }

                    // Merge the slabs, clip them to the disc, then remove the zone mask, and draw
                    // the result as one shape.
                    var superficieVias = SubtractSolid(
                        SubtractSolid(UnionSolids(calzadas), discoVias, BooleanOperationsType.Intersect),
                        cx.CreateZoneBox(matViaEnt, zonaVias), BooleanOperationsType.Difference);
                    if (superficieVias.Count > 0)
                    {
                        var ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                        ds.ApplicationId = Messages.bAO(); ds.ApplicationDataId = Messages.bpv();
                        ds.SetShape(superficieVias.Cast<GeometryObject>().ToList());
                        ds.Name = Messages.bqW();
                        ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(string.Format(Messages.bqw(), origenAltura, nPistas, pistasConAncho));
                    }
                }
                if (conLado && veredas.Count > 0)
                {
                    // Sidewalks run from 0.35 m below to 0.15 m above the level, and the disc
                    // keeps only 0.14 m below to 0.01 m above. With roads topping out at 0.14 m
                    // below, this leaves a 0.15 m kerb.
                    Solid discoVeredas = CreateCylinder(cI, radio * FeetPerMeter, z0 - 0.14 * FeetPerMeter, 0.15 * FeetPerMeter, matPatio);
                    var superficieVeredas = UnionSolids(veredas);
                    // Removing the road holes keeps sidewalk paving off the carriageway where the
                    // widened strips overlap neighbouring roads.
                    foreach (var hueco in UnionSolids(huecosCalzada))
                        superficieVeredas = SubtractSolid(superficieVeredas, hueco, BooleanOperationsType.Difference);
                    superficieVeredas = SubtractSolid(
                        SubtractSolid(superficieVeredas, discoVeredas, BooleanOperationsType.Intersect),
                        cx.CreateZoneBox(matPatio, zonaVias), BooleanOperationsType.Difference);
                    if (superficieVeredas.Count > 0)
                    {
                        var dr = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                        dr.ApplicationId = Messages.bAO(); dr.ApplicationDataId = Messages.bpw();
                        dr.SetShape(superficieVeredas.Cast<GeometryObject>().ToList());
                        dr.Name = Messages.bqX();
                        dr.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(string.Format(Messages.bqx(), 0.15 * 100));
                        hayVeredas = true;
                    }
                }

                // --- zonas verdes y árboles ---
                if (verdes.Count > 0 || arboles.Count > 0)
                {
                    var matCesped = ObtenerMaterial(doc, Messages.bqY(), new Color(122, 158, 92),
                        Messages.bqy(), Messages.bqZ(), Messages.bqz(), Messages.bRA(), Messages.bRa(), Messages.bRB());
                    var matCopa = ObtenerMaterial(doc, Messages.bRb(), new Color(86, 128, 68),
                        Messages.bqy(), Messages.bqz(), Messages.bRA(), Messages.bRa(), Messages.bRB(), Messages.bqJ());
                    var matTronco = ObtenerMaterial(doc, Messages.bRC(), new Color(112, 86, 64),
                        Messages.aOA(), Messages.bRc(), Messages.bRD(), Messages.bRd());
                    // The green disc reaches 0.03 m above the level, slightly above the sidewalks,
                    // and clips the green areas to the circle.
                    Solid discoVerde = CreateCylinder(cI, radio * FeetPerMeter, z0 - 0.14 * FeetPerMeter, 0.17 * FeetPerMeter, matCesped);
                    var veredasVerde = UnionSolids(veredas);
                    var matTierra = ObtenerMaterial(doc, Messages.bRE(), new Color(184, 104, 78), Messages.ht(), Messages.bqJ(), Messages.anm());
                    var matAgua = ObtenerMaterial(doc, Messages.bRe(), new Color(96, 150, 192),
                        Messages.bRF(), Messages.bRf(), Messages.bRG(), Messages.bRg());
                    foreach (var zona in verdes)
                    {
                        try
                        {
                            var lz = BuildCurveLoop(cx.ToInternalPoints(zona.Contorno));
                            if (lz == null) continue;
                            // The zone type picks earth, water or grass. Non-grass zones are also
                            // moved by TranslateSolid.
                            ElementId matZona = zona.Tipo == Messages.bRH()
                                ? matTierra
                                : (zona.Tipo == Messages.bRh() || zona.Tipo == Messages.bRI() ? matAgua : matCesped);
                            var solidos = new List<Solid>
                            {
                                GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { lz }, XYZ.BasisZ, 1.0,
                                    new SolidOptions(matZona, ElementId.InvalidElementId))
                            };
                            solidos = SubtractSolid(solidos, discoVerde, BooleanOperationsType.Intersect);
                            // Sidewalks are subtracted, so grass never covers paving. Zones that
                            // end up empty are skipped.
                            foreach (var ver in veredasVerde)
                                solidos = SubtractSolid(solidos, ver, BooleanOperationsType.Difference);
                            solidos = SubtractSolid(solidos, mascaraZona, BooleanOperationsType.Difference);
                            if (solidos.Count == 0) continue;
                            if (matZona != matCesped)
                                solidos = solidos.Select(CacheDelegados.Instance.TranslateSolid).ToList();

                            var dz = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                            dz.ApplicationId = Messages.bAO();
                            dz.ApplicationDataId = Messages.bRi() + zona.Id.ToString(CultureInfo.InvariantCulture);
                            dz.SetShape(solidos.Cast<GeometryObject>().ToList());
                            dz.Name = CleanText(zona.Nombre.Length > 0 ? zona.Nombre : Messages.bRJ() + zona.Tipo);
                            dz.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(string.Format(Messages.bRj(), origenAltura, zona.Id, zona.Tipo));
                            nVerdes++;
                        }
                        catch (Exception ex)
                        {
                            detalle.Add(string.Format(Messages.bRK(), zona.Id, ex.Message));
                        }
                    }

                    // Trees use the planting category when DirectShape accepts it in this
                    // document, and fall back to generic models otherwise.
                    var catArbol = new ElementId(BuiltInCategory.OST_Planting);
                    if (!DirectShape.IsValidCategoryId(catArbol, doc))
                        catArbol = new ElementId(BuiltInCategory.OST_GenericModel);
                    foreach (var arbol in arboles)
                    {
                        // Missing data is filled in. For example, a 6 m tree gets a 3.6 m crown of
                        // radius 1.8 m centred at 4.2 m, and a trunk 4.2 m tall, never shorter
                        // than 0.5 m.
                        double alto = arbol.Altura ?? altArbol;
                        double copa = arbol.Copa ?? alto * 0.6;
                        var puntosArbol = cx.ToInternalPoints(arbol.Puntos);
                        // A tree row is resampled every 6 m, so one line yields evenly spaced
                        // trees.
                        if (arbol.Fila) puntosArbol = ResamplePolyline(puntosArbol, 6.0 * FeetPerMeter);
                        foreach (var q in puntosArbol)
                        {
                            if (Math.Sqrt(Math.Pow(q.X - cI.X, 2) + Math.Pow(q.Y - cI.Y, 2)) > radio * FeetPerMeter) continue;
                            // Trees inside the zone box grown by the crown radius are skipped, so
                            // no crown reaches into the zone.
                            if (zonaArb.HasValue)
                            {
                                var zz = zonaArb.Value;
                                double margen = copa / 2 * FeetPerMeter;
                                if (q.X > zz.Item1 - margen && q.X < zz.Item3 + margen && q.Y > zz.Item2 - margen && q.Y < zz.Item4 + margen)
                                    continue;
                            }
                            try
                            {
                                double radioCopa = copa / 2 * FeetPerMeter;
                                double zCopa = z0 + alto * FeetPerMeter - radioCopa;
                                var baseArbol = new XYZ(q.X, q.Y, z0);
                                var formas = new List<GeometryObject>
                                {
                                    CreateCylinder(baseArbol, 0.12 * FeetPerMeter, z0, Math.Max(0.5 * FeetPerMeter, zCopa - z0), matTronco),
                                    CreateSphere(new XYZ(q.X, q.Y, zCopa), radioCopa, matCopa)
                                };
                                var da = DirectShape.CreateElement(doc, catArbol);
                                da.ApplicationId = Messages.bAO();
                                da.ApplicationDataId = Messages.bRk();
                                da.SetShape(formas);
                                da.Name = Messages.bRL();
                                da.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(
                                    string.Format(Messages.bRl(), alto, arbol.Altura.HasValue ? Messages.bRm() : Messages.bRM()));
                                nArboles++;
                                // sinAltura counts the trees that used the default height, so the
                                // report can say how many did.
                                if (!arbol.Altura.HasValue) sinAltura++;
                            }
                            catch { }
                        }
                    }
                }

                // --- mobiliario urbano y sendas ---
                if (pistas.Count > 0 || puntos.Count > 0)
                {
                    var matPintura = ObtenerMaterial(doc, Messages.bRN(), new Color(242, 242, 236),
                        Messages.bqh(), Messages.bqJ(), Messages.bqI(), Messages.bRn());
                    var matMetal = ObtenerMaterial(doc, Messages.bRO(), new Color(52, 54, 58),
                        Messages.bRo(), Messages.Z(), Messages.bRP(), Messages.bqJ());
                    var matMadera = ObtenerMaterial(doc, Messages.bRp(), new Color(146, 104, 70),
                        Messages.aOA(), Messages.bRc(), Messages.bRD());
                    var matSendero = ObtenerMaterial(doc, Messages.bRQ(), new Color(212, 204, 186),
                        Messages.ht(), Messages.bRq(), Messages.anm());
                    var matCiclovia = ObtenerMaterial(doc, Messages.bRR(), new Color(176, 76, 66),
                        Messages.bqL(), Messages.bqJ(), Messages.bql());
                    // Paint lies 0.136 m below the level, just 4 mm above the road top at 0.14 m
                    // below, and is 8 mm thick.
                    double zPintura = z0 - 0.136 * FeetPerMeter;
                    var ejes = pistas.Where(CacheDelegados.Instance.ShouldKeepSpace).Select(cx.GetRoadAxis).ToList();

                    var marcas = new List<Solid>();
                    foreach (var (eje, anchoEje) in ejes)
                    {
                        // Centre lines are drawn only on roads at least 6 m wide.
                        if (anchoEje < 6.0 * FeetPerMeter) continue;
                        foreach (var (a0, a1) in EnumerateSegmentPairs(eje, cI, radio * FeetPerMeter))
                        {
                            var dir = new XYZ(a1.X - a0.X, a1.Y - a0.Y, 0);
                            double largo = dir.GetLength();
                            if (largo < 1.0 * FeetPerMeter) continue;
                            dir /= largo;
                            // Dashes are 3 m long and repeat every 6 m, starting 1.5 m in. For
                            // example, a 20 m segment gets dashes at 1.5, 7.5 and 13.5 m, since
                            // the next one would end past 20 m.
                            for (double s = 1.5 * FeetPerMeter; s + 3.0 * FeetPerMeter <= largo; s += 6.0 * FeetPerMeter)
                            {
                                var c0 = a0 + dir * s;
                                var c1 = a0 + dir * (s + 3.0 * FeetPerMeter);
                                if (cx.IsInRange(c0) && cx.IsInRange(c1))
                                {
                                    try
                                    {
                                        marcas.Add(ExtrudePolygon(ComputeWallCorners(c0, c1, 0.06 * FeetPerMeter, 0.06 * FeetPerMeter, 0),
                                            zPintura, 0.008 * FeetPerMeter, matPintura));
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    cx.CreateDirectShape(marcas, Messages.bRr(), Messages.bRS(), Messages.BAI());
                    nMarcas = marcas.Count;

                    var cebras = new List<Solid>();
                    var senales = new List<Solid>();
                    var farolas = new List<Solid>();
                    var bancos = new List<Solid>();
                    foreach (var punto in puntos)
                    {
                        var pp = cx.ToInternalPoints(new[] { (punto.Lat, punto.Lon) })[0];
                        var sitio = new XYZ(pp.X, pp.Y, z0);
                        // Points outside the edge test are ignored for all kinds of street
                        // furniture.
                        if (!cx.IsInRange(sitio)) continue;
                        try
                        {
                            if (punto.Tipo == Messages.bpn())
                            {
                                // A crossing needs a road within 6 m and a positive width. Its 0.5
                                // m stripes run along the road and are spaced 1 m apart across it.
                                // For example, a 7 m road gives stripes at -3.15 to 2.85 m, seven
                                // stripes in all.
                                var (dirEje, ancho, dist) = FindNearestEdge(sitio);
                                if (dist > 6.0 * FeetPerMeter || ancho <= 0) continue;
                                var perp = new XYZ(-dirEje.Y, dirEje.X, 0);
                                for (double t = -ancho / 2 + 0.35 * FeetPerMeter; t <= ancho / 2 - 0.25 * FeetPerMeter; t += 1.0 * FeetPerMeter)
                                {
                                    var c = sitio + perp * t;
                                    cebras.Add(ExtrudePolygon(ComputeWallCorners(c - dirEje * (1.5 * FeetPerMeter), c + dirEje * (1.5 * FeetPerMeter),
                                        0.25 * FeetPerMeter, 0.25 * FeetPerMeter, 0), zPintura, 0.008 * FeetPerMeter, matPintura));
                                }
                                nPasos++;
                            }
                            else if (punto.Tipo == Messages.bpO())
                            {
                                var (dirEje, ancho, dist) = FindNearestEdge(sitio);
                                var perp = new XYZ(-dirEje.Y, dirEje.X, 0);
                                // A sign next to a road within 6 m is moved to 0.4 m beyond the
                                // road edge; otherwise it stays at its point. It gets a 3.2 m pole
                                // with a plate above it.
                                var pie = dist < 6.0 * FeetPerMeter && ancho > 0 ? sitio + perp * (ancho / 2 + 0.4 * FeetPerMeter) : sitio;
                                senales.Add(CreateCylinder(pie, 0.06 * FeetPerMeter, z0, 3.2 * FeetPerMeter, matMetal));
                                senales.Add(ExtrudePolygon(EsquinasRectangulo(pie, 0.15 * FeetPerMeter, 0.15 * FeetPerMeter),
                                    z0 + 3.2 * FeetPerMeter, 0.9 * FeetPerMeter, matMetal));
                                nSenales++;
                            }
                            else if (punto.Tipo == Messages.bpo())
                            {
                                // A street light is a 7 m pole with a lamp sphere of radius 0.22 m
                                // centred at 7.1 m.
                                farolas.Add(CreateCylinder(sitio, 0.07 * FeetPerMeter, z0, 7.0 * FeetPerMeter, matMetal));
                                farolas.Add(CreateSphere(new XYZ(sitio.X, sitio.Y, z0 + 7.1 * FeetPerMeter), 0.22 * FeetPerMeter, matPintura));
                                nFarolas++;
                            }
                            else if (punto.Tipo == Messages.bpP())
                            {
                                // A bench is a seat at 0.4 m with two supports set 0.65 m to each
                                // side of its point.
                                bancos.Add(ExtrudePolygon(EsquinasRectangulo(sitio, 0.8 * FeetPerMeter, 0.22 * FeetPerMeter),
                                    z0 + 0.4 * FeetPerMeter, 0.06 * FeetPerMeter, matMadera));
                                bancos.Add(ExtrudePolygon(EsquinasRectangulo(sitio + new XYZ(-0.65 * FeetPerMeter, 0, 0), 0.05 * FeetPerMeter, 0.15 * FeetPerMeter),
                                    z0, 0.4 * FeetPerMeter, matMetal));
                                bancos.Add(ExtrudePolygon(EsquinasRectangulo(sitio + new XYZ(0.65 * FeetPerMeter, 0, 0), 0.05 * FeetPerMeter, 0.15 * FeetPerMeter),
                                    z0, 0.4 * FeetPerMeter, matMetal));
                                nBancos++;
                            }
                        }
                        catch { }
                    }
                    cx.CreateDirectShape(cebras, Messages.bRs(), Messages.bRT(), Messages.bRt());
                    cx.CreateDirectShape(senales, Messages.bRU(), Messages.bRu(), Messages.bRV());
                    cx.CreateDirectShape(farolas, Messages.bRv(), Messages.bRW(), Messages.bRw());
                    cx.CreateDirectShape(bancos, Messages.bRX(), Messages.bRx(), Messages.bRY());
                    var poligonosVerdes = verdes.Where(CacheDelegados.Instance.ShouldKeepShape).Select(cx.ProjectPolygon).ToList();

                    // Eje de vía más cercano al punto: dirección unitaria del tramo, ancho de la vía y distancia en planta.
                    (XYZ, double, double) FindNearestEdge(XYZ q)
                    {
                        (XYZ, double, double) mejor = (XYZ.BasisX, 0, double.MaxValue);
                        foreach (var (eje, anchoEje) in ejes)
                            for (int i = 0; i + 1 < eje.Count; i++)
                            {
                                var d = new XYZ(eje[i + 1].X - eje[i].X, eje[i + 1].Y - eje[i].Y, 0);
                                double l2 = d.X * d.X + d.Y * d.Y;
                                if (l2 < 1e-12) continue;
                                double t = Math.Max(0, Math.Min(1, ((q.X - eje[i].X) * d.X + (q.Y - eje[i].Y) * d.Y) / l2));
                                double dist = Math.Sqrt(Math.Pow(eje[i].X + t * d.X - q.X, 2) + Math.Pow(eje[i].Y + t * d.Y - q.Y, 2));
                                if (dist < mejor.Item3) mejor = (d / Math.Sqrt(l2), anchoEje, dist);
                            }
                        return mejor;
                    }
                    // Vértice (lat, lon) de una senda que cae dentro de alguna zona verde.
                    bool IsInGreenArea((double X, double Y) v)
                    {
                        var (e, n) = cx.ProjectPoint(v);
                        return poligonosVerdes.Any(poli => EnPoligono(poli, e, n));
                    }

                    var sendas = new List<Solid>();
                    var ciclovias = new List<Solid>();
                    foreach (var senda in pistas.Where(CacheDelegados.Instance.IsStandardSpace))
                    {
                        // Only paths with at least one vertex inside a green area are drawn. Cycle
                        // paths are the type that was left out of the carriageway earlier.
                        if (!senda.Eje.Any(IsInGreenArea)) continue;
                        bool esCiclovia = senda.Tipo == Messages.bqV();
                        // Default widths are 2.4 m for cycle paths and 1.8 m for paths. The slab
                        // starts 0.01 m above the level and is 0.035 m thick.
                        double anchoSenda = (senda.Ancho ?? (esCiclovia ? 2.4 : 1.8)) * FeetPerMeter;
                        foreach (var (a0, a1) in EnumerateSegmentPairs(cx.ToInternalPoints(senda.Eje), cI, radio * FeetPerMeter))
                        {
                            try
                            {
                                (esCiclovia ? ciclovias : sendas).Add(ExtrudePolygon(ComputeWallCorners(a0, a1, anchoSenda / 2, anchoSenda / 2, anchoSenda / 2),
                                    z0 + 0.01 * FeetPerMeter, 0.035 * FeetPerMeter, esCiclovia ? matCiclovia : matSendero));
                            }
                            catch { }
                        }
                        nSendas++;
                    }
                    if (sendas.Count > 0)
                        cx.CreateDirectShape(SubtractSolid(UnionSolids(sendas), cx.CreateZoneBox(matSendero, zonaArb), BooleanOperationsType.Difference),
                            Messages.bRy(), Messages.bRZ(), Messages.bRz());
                    if (ciclovias.Count > 0)
                        cx.CreateDirectShape(SubtractSolid(UnionSolids(ciclovias), cx.CreateZoneBox(matCiclovia, zonaArb), BooleanOperationsType.Difference),
                            Messages.brA(), Messages.bra(), Messages.brB());
                }

                // AplicarAjustes runs before the commit, so its changes land in the same
                // transaction.
                AsegurarVista3D(doc);
                tc.Commit();
            }

            // The height summary goes first in the report: source heights, satellite heights if
            // any, then the estimate used.
            detalle.Insert(0, string.Format(Messages.brb(), nAltura, nEstim)
                + (alturas != null ? string.Format(Messages.brC(), nAlturaSat) : Messages.bu())
                + string.Format(Messages.brc(), altEstim, ah, nAlturaEstim));

            var fuentesTxt = string.Join(Messages.adG(), fuentes);
            // The footprint count goes directly after the summary, together with the list of
            // sources.
            if (huellasIa > 0) detalle.Insert(1, string.Format(Messages.brD(), huellasIa, edif, fuentesTxt));

            if (nAlturaSat > 0) detalle.Add(string.Format(Messages.brd(), nAlturaSat, alturas.Anio, ah) + Messages.brE());
            else if (conSatelite && alturas == null && fallaAlturas == null) detalle.Add(Messages.bre());
            if (nAlturaEstim > 0) detalle.Add(Messages.brF());
            if (porPisos) detalle.Add(Messages.brf());
            detalle.Add(string.Format(Messages.brG(), vol.ToString(Messages.Xx(), CultureInfo.GetCultureInfo(Messages.aiR())), alturaMax));
            if (net > 0) detalle.Add(string.Format(Messages.brg(), net));
            else if (!zonaArb.HasValue && form.LeerSiNo(Messages.bQE())) detalle.Add(Messages.brH());
            detalle.Add(Messages.brh() + (
                overture != null
                    ? Messages.bri() + (arboles.Count > 0 ? Messages.brJ() : Messages.bu())
                    : Messages.aQu() + (huellasIa > 0 ? Messages.brI() : Messages.bu())) +
                (nAlturaSat > 0 ? Messages.brj() : Messages.bu()) + Messages.brK());
            if (nPistas > 0) detalle.Add(string.Format(Messages.brk(), nPistas));
            if (hayVeredas && nPatios > 0) detalle.Add(Messages.brL());
            if (hayVeredas) detalle.Add(string.Format(Messages.brl(), 0.15 * 100, anchoVereda));
            if (conVerde) detalle.Add(nVerdes + nArboles == 0 ? Messages.brn() : string.Format(Messages.brM(), nVerdes, nArboles)
                    + (sinAltura > 0 ? string.Format(Messages.brm(), sinAltura, altArbol) : Messages.bu())
                    + Messages.brN());
            if (nMarcas + nPasos + nSenales + nFarolas + nBancos + nSendas > 0)
                detalle.Add(string.Format(Messages.brO(), nMarcas, nPasos, nSenales, nFarolas, nBancos, nSendas));

            // The headline lists the number of buildings, then footprints, roads, green areas and
            // trees, each only when it is non-zero.
            var titular = string.Concat(
                string.Format(Messages.bro(), edif),
                huellasIa > 0 ? string.Format(Messages.brP(), huellasIa, fuentesTxt) : Messages.bu(),
                nPistas > 0 ? string.Format(Messages.brp(), nPistas) : Messages.bu(),
                nVerdes > 0 ? string.Format(Messages.brQ(), nVerdes) : Messages.bu(),
                nArboles > 0 ? string.Format(Messages.brq(), nArboles) : Messages.bu());
            if (fallaOsm != null) titular += Messages.brR();
            if (ModoPrueba.Activo) ModoPrueba.Registrar(Messages.aUA() + titular + string.Format(Messages.brr(), radio) + string.Join(Messages.aUa(), detalle));

            ViewSheet lamina = null;
            // The sheet is built only when buildings exist and the user asked for it, in its own
            // transaction. A failure there does not undo the model.
            if (edif > 0 && form.LeerSiNo(Messages.BZF()))
            {
                using (var tc = new Transaction(doc, Messages.brS()))
                {
                    var o2 = tc.GetFailureHandlingOptions(); o2.SetFailuresPreprocessor(new Comun.SinAvisos()); tc.SetFailureHandlingOptions(o2);
                    tc.Start();
                    try
                    {
                        // Builds true north from the project position angle. An angle of 0 gives
                        // (0, 1, 0); 90° gives (1, 0, 0).
                        double angulo = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle;
                        lamina = LaminaVolumetria.Crear(doc, new LaminaVolumetria.Datos
                        {
                            Centro = cI, RadioM = radio, AlturaMaxM = alturaMax,
                            Edificios = edificiosLamina,
                            NorteReal = new XYZ(Math.Sin(angulo), Math.Cos(angulo), 0),
                            Proyecto = doc.ProjectInformation?.Name ?? Messages.bu(),
                            Ubicacion = lat.ToString(Messages.apl(), CultureInfo.InvariantCulture) + Messages.gX() + lon.ToString(Messages.apl(), CultureInfo.InvariantCulture),
                            Pistas = nPistas, AlturasEstimadas = nAlturaSat
                        }, detalle);
                        tc.Commit();
                        if (ModoPrueba.Activo) ModoPrueba.Registrar(Messages.brs());
                    }
                    catch (Exception ex)
                    {
                        // The rollback runs only for a transaction that is still open, and the
                        // sheet is then treated as absent.
                        if (tc.HasStarted() && !tc.HasEnded()) tc.RollBack();
                        lamina = null;
                        if (ModoPrueba.Activo) ModoPrueba.Registrar(Messages.brT() + ex);
                        else Comun.Aviso.Mostrar(Messages.bpp(), Messages.brt() + ex.Message);
                    }
                }
            }
            // Outside test mode, the new sheet is shown, or otherwise the first non-template 3D
            // view. A failure to switch views is ignored.
            if (!ModoPrueba.Activo)
            {
                try
                {
                    View v3 = lamina ?? (View)new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate);
                    if (v3 != null) app.ActiveUIDocument.ActiveView = v3;
                }
                catch (Exception) { }
            }

            // Success requires at least one building shape; roads or trees alone return Failed.
            return edif > 0 ? Result.Succeeded : Result.Failed;
        }
    }
}
