/*
 * Holds the state and helpers shared by the surroundings command: download results, the UTM site
 * centre, and the Revit document targets that the placer reads. ContextoVolumetria projects
 * geographic footprints, road axes and polygons into the centre's UTM grid and then into Revit
 * internal coordinates. It filters them by distance to the site and builds generic-model
 * DirectShapes. ConsultaArboles and TreeLoadContext run the vegetation, Overture and height
 * downloads in parallel, writing results and failure messages back into the same
 * ContextoVolumetria. CacheDelegados gathers small predicates over appearance assets and views.
 * centro, radio, doc, modo and nivel must be set before any projection or shape creation runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using MelteLor.Comun;
using MelteLor.Topografia;

namespace MelteLor.Ubicacion;

public partial class EntornoVolumetriaCommand : ComandoSeguro
{
    private sealed partial class CacheDelegados
    {
        /// <summary>
        /// Any exception while reading the rendering asset counts as the property being absent, so
        /// a broken asset yields false instead of stopping the caller.
        /// </summary>
        internal bool HasAppearanceProperty(AppearanceAssetElement aspecto)
        {
            try
            {
                return aspecto.GetRenderingAsset().FindByName(global::Resources.Messages.CGF()) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike HasAppearanceProperty, this lets exceptions from FindByName reach the caller.
        /// </summary>
        internal bool AssetHasProperty(Asset recurso)
        {
            return recurso.FindByName(global::Resources.Messages.CGF()) != null;
        }

        /// <summary>
        /// Accepts the exact name, or any name ending with the given suffix unless it also starts
        /// with the excluded prefix.
        /// </summary>
        internal bool IsAppearancePropertyName(string nombre)
        {
            return nombre == global::Resources.Messages.CGF()
                || nombre.EndsWith(global::Resources.Messages.CGf()) && !nombre.StartsWith(global::Resources.Messages.CGG());
        }

        /// <summary>
        /// Templates are rejected even when their name matches.
        /// </summary>
        internal bool IsNamedUserView(View3D vista)
        {
            return !vista.IsTemplate && vista.Name == global::Resources.Messages.bSH();
        }

        internal bool IsThreeDimensionalType(ViewFamilyType tipo)
        {
            return tipo.ViewFamily == ViewFamily.ThreeDimensional;
        }
    }

    private sealed class ContextoVolumetria
    {
        // Variables capturadas del DoWork y lo que el colocador comparte entre contornos.
        public bool probarSinOverture;
        public string fallaOverture;
        public double lat;
        public double lon;
        /// <summary>
        /// Radius in metres: TouchesSite compares it directly with UTM distances, while IsInRange
        /// multiplies it by the metre-to-foot factor to compare with internal feet.
        /// </summary>
        public double radio;
        public bool conPistas;
        public bool conVerde;
        public Overture.Resultado overture;
        public string jsonArboles;
        public string fallaArboles;
        public PuntoUtm centro;
        public AlturasGoogle.Mapa alturas;
        public string fallaAlturas;
        public bool conSatelite;
        public string consulta;
        public string json;
        public string fallaOsm;
        public List<HuellasMicrosoft.Huella> huellas;
        public string fallaMicrosoft;
        public bool bajarHuellas;
        public Document doc;
        public ModoUbicacion modo;
        public Level nivel;
        public List<BuildingFootprint> delLote;
        public double z0;
        public XYZ cI;
        /// <summary>
        /// Box in internal coordinates; IsInRange rejects points strictly inside it and
        /// CreateZoneBox extrudes it.
        /// </summary>
        public (double W, double S, double E, double N)? zonaVias;
        public Func<Action<int, string>, CancellationToken, Task> descargar;

        internal async Task DescargarAsync(Action<int, string> avisar, CancellationToken ct)
        {
            // Both downloads share the token and progress callback; WhenAll waits for both and
            // then surfaces a fault from either. Footprints are skipped when bajarHuellas is
            // false.
            DownloadContext descarga = new DownloadContext { Model = this, Token = ct, avisar = avisar };
            await Task.WhenAll(
                descarga.DownloadOsmAsync(),
                bajarHuellas ? descarga.ReadFootprintsAsync() : Task.CompletedTask).ConfigureAwait(false);
        }

        internal (double, double) ToUtm(double latitud, double longitud)
        {
            // Every point is forced into the zone and hemisphere of centro, so all coordinates
            // share the centre's grid.
            PuntoUtm utm = Utm.DesdeLatLon(latitud, longitud, centro.Zona, centro.Sur);
            return (utm.Este, utm.Norte);
        }

        internal List<XYZ> ToInternalPoints(IEnumerable<(double, double)> pts)
        {
            // Points are made relative to the centre's easting and northing, with elevations taken
            // relative to nivel.
            return UbicacionTerreno.AInterno(
                doc,
                pts.Select(ToPuntoTopo).ToList(),
                (centro.Este, centro.Norte, 0.0),
                modo,
                ModoCota.RelativaAlNivel,
                nivel);
        }

        internal PuntoTopo ToPuntoTopo((double Item1, double Item2) p)
        {
            var (Este, Norte) = this.ToUtm(p.Item1, p.Item2);
            // PuntoTopo receives northing before easting here. Elevation is 0 and both labels use
            // the same resource string.
            return new PuntoTopo(global::Resources.Messages.bu(), Norte, Este, 0.0, global::Resources.Messages.bu());
        }

        internal List<(double Item1, double Item2)> ProjectFootprint(BuildingFootprint huella)
        {
            return huella.Contorno.Select(ProjectPoint).ToList();
        }

        internal (double Item1, double Item2) ProjectPoint((double Item1, double Item2) p) => this.ToUtm(p.Item1, p.Item2);

        internal (double Item1, double Item2) ProjectLatLon((double Item1, double Item2) p) => this.ToUtm(p.Item1, p.Item2);

        /// <summary>Anillo exterior del contorno en coordenadas UTM.</summary>
        internal List<(double Item1, double Item2)> GetFootprintRing(BuildingFootprint huella)
        {
            return huella.Contorno.Select(ProjectRingPoint).ToList();
        }

        internal (double Item1, double Item2) ProjectRingPoint((double Item1, double Item2) p) => this.ToUtm(p.Item1, p.Item2);

        /// <summary>El contorno contiene el punto base del lote o alguna de sus aristas queda a menos de un radio.</summary>
        internal bool TouchesSite(BuildingFootprint huella)
        {
            List<(double Item1, double Item2)> anillo = this.GetFootprintRing(huella);
            if (EntornoVolumetriaCommand.EnPoligono(anillo, this.centro.Este, this.centro.Norte)) return true;
            // Each edge runs from vertex i to the next, wrapping to vertex 0, so the ring needs no
            // repeated closing point.
            for (int i = 0; i < anillo.Count; i++)
            {
                var (S, O) = anillo[i];
                var (E, N) = anillo[(i + 1) % anillo.Count];
                double dx = E - S;
                double dy = N - O;
                double l0 = dx * dx + dy * dy;
                // t projects the centre onto the edge and is clamped to the segment; a
                // near-zero-length edge uses its start point. Example: edge (0,0)–(10,0) and
                // centre (5,3) give t = 50/100 = 0.5, closest point (5,0) and distance 3, which
                // touches when radio is 3 or more.
                double t = l0 < 1e-9 ? 0.0 : global::Annotations.ValueHelpers.Clamp(((this.centro.Este - S) * dx + (this.centro.Norte - O) * dy) / l0, 0.0, 1.0);
                if (Math.Sqrt(Math.Pow(S + t * dx - this.centro.Este, 2.0) + Math.Pow(O + t * dy - this.centro.Norte, 2.0)) <= this.radio)
                    return true;
            }
            return false;
        }

        /// <summary>El punto base del lote cae DENTRO del contorno.</summary>
        internal bool ContainsSiteCenter(BuildingFootprint huella) => EntornoVolumetriaCommand.EnPoligono(this.GetFootprintRing(huella), this.centro.Este, this.centro.Norte);

        /// <summary>
        /// Membership uses the equality of BuildingFootprint as List.Contains applies it.
        /// </summary>
        internal bool IsOutsideLot(BuildingFootprint huella) => !this.delLote.Contains(huella);

        /// <summary>Comentario del elemento de entorno: nombre, altura de la que procede y área del contorno.</summary>
        internal string DescribeFootprint(BuildingFootprint huella)
        {
            List<(double Item1, double Item2)> anillo = this.GetFootprintRing(huella);
            double suma = 0.0;
            // Shoelace sum over the wrapped ring; half its absolute value is the area whatever the
            // winding. Example: square (0,0),(10,0),(10,10),(0,10) sums to 200, giving 100 u².
            for (int i = 0; i < anillo.Count; i++) suma += anillo[i].Item1 * anillo[(i + 1) % anillo.Count].Item2
                - anillo[(i + 1) % anillo.Count].Item1 * anillo[i].Item2;
            double? dato = huella.Altura;
            string alturaTexto;
            // An explicit height wins only above 1; otherwise a floor count of at least 1 is
            // shown, and with neither the default label is used.
            if (dato.HasValue && dato.GetValueOrDefault() > 1.0)
            {
                alturaTexto = string.Format("{0} m", dato.Value);
            }
            else
            {
                dato = huella.Pisos;
                alturaTexto = ((dato.HasValue && dato.GetValueOrDefault() >= 1.0)
                    ? string.Format("{0} planta(s)", dato.Value)
                    : "altura por defecto");
            }
            // The name prefix is added only when Nombre is non-empty; the area is shown with
            // thousands grouping and no decimals.
            return (huella.Nombre.Length > 0 ? "«" + huella.Nombre + "» — " : "")
                + string.Format("{0} · {1:#,##0} u²", alturaTexto, Math.Abs(suma) / 2.0);
        }

        /// <summary>Sin altura ni plantas conocidas: copia del contorno con la altura leída del mapa de alturas.</summary>
        internal BuildingFootprint WithSatelliteHeight(BuildingFootprint huella)
        {
            double? altura = huella.Altura;
            // Uses the same thresholds as DescribeFootprint, so a footprint with a usable height
            // or floor count is returned unchanged.
            if (altura.HasValue && altura.GetValueOrDefault() > 1.0)
                return huella;
            altura = huella.Pisos;
            if (altura.HasValue && altura.GetValueOrDefault() >= 1.0)
                return huella;
            // The record copy leaves the original untouched; AlturaSat comes from the height map
            // read over the contour in UTM.
            return huella with { AlturaSat = this.alturas.AlturaDe(huella.Contorno.Select(ProjectForHeight).ToList()) };
        }

        internal (double Item1, double Item2) ProjectForHeight((double Item1, double Item2) p) => this.ToUtm(p.Item1, p.Item2);

        /// <summary>Caja de la zona de vías (en internas) para recortar volúmenes. Null = sin zona.</summary>
        internal Solid CreateZoneBox(ElementId material, (double W, double S, double E, double N)? zona)
        {
            if (!zona.HasValue) return null;
            (double W, double S, double E, double N) caja = zona.GetValueOrDefault();
            // The base sits 32.808… (10 × the metre-to-foot factor) below z0 and the box rises
            // 1312.3… (400 × that factor), so clipping covers that whole vertical span.
            return EntornoVolumetriaCommand.ExtrudePolygon(new XYZ[]
                {
                    new XYZ(caja.W, caja.S, 0.0),
                    new XYZ(caja.E, caja.S, 0.0),
                    new XYZ(caja.E, caja.N, 0.0),
                    new XYZ(caja.W, caja.N, 0.0)
                },
                this.z0 - 32.80839895013123,
                1312.3359580052493,
                material);
        }

        internal bool IsInRange(XYZ punto)
        {
            // Planar distance in internal feet from cI, with radio converted from metres.
            if (Math.Sqrt(Math.Pow(punto.X - this.cI.X, 2.0) + Math.Pow(punto.Y - this.cI.Y, 2.0)) > this.radio * FeetPerMeter)
                return false;
            (double W, double S, double E, double N)? v = zonaVias;
            // With a zone present, only points strictly inside all four edges fail; points on an
            // edge, or any point when there is no zone, stay in range.
            return !v.HasValue || !(punto.X > v.GetValueOrDefault().W) || !(punto.X < v.GetValueOrDefault().E) || !(punto.Y > v.GetValueOrDefault().S) || !(punto.Y < v.GetValueOrDefault().N);
        }

        internal void CreateDirectShape(List<Solid> solidos, string nombre, string comentario, string fuente)
        {
            // An empty solid list creates nothing, so no element without geometry is added.
            if (solidos.Count == 0) return;
            DirectShape directShape = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
            directShape.ApplicationId = "MelteLor-Ubicacion";
            // ApplicationId and the caller's fuente tag each shape with its source.
            directShape.ApplicationDataId = fuente;
            directShape.SetShape(solidos.Cast<GeometryObject>().ToList());
            ((Element)directShape).Name = EntornoVolumetriaCommand.CleanText(nombre);
            ((Element)directShape).get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(comentario);
        }

        /// <summary>Traza del eje → internas + ancho de la vía en pies.</summary>
        internal (List<XYZ>, double) GetRoadAxis(SpaceRecord via)
            => (this.ToInternalPoints(via.Eje), Osm.AnchoVia(via.Tipo, via.Ancho) * FeetPerMeter);

        internal List<(double Item1, double Item2)> ProjectPolygon(LabeledPolygon poligono) => poligono.Contorno.Select(ProjectPolygonPoint).ToList();

        internal (double Item1, double Item2) ProjectPolygonPoint((double Item1, double Item2) q)
        {
            // Keeps easting first, unlike the order passed to PuntoTopo in ToPuntoTopo.
            var (Este, Norte) = this.ToUtm(q.Item1, q.Item2);
            return (Este, Norte);
        }
    }

    private sealed class ConsultaArboles
    {
        public string consultaArboles;
        public int lArboles;
        public (double W, double S, double E, double N) ventana;
        /// <summary>
        /// Progress value passed to avisar with every height message and with the height failure
        /// notice.
        /// </summary>
        public int lAlturas;
        public ContextoVolumetria contexto;

        // Vegetación, Overture y alturas en paralelo; la vegetación se corta si tarda más de 12 s.
        internal async Task CargarAsync(Action<int, string> avisar, CancellationToken ct)
        {
            TreeLoadContext carga = new TreeLoadContext { consulta = this, avisar = avisar, ct = ct };
            // Linked to ct, so user cancellation also stops the trees, while cancelling this
            // source cuts only the tree download.
            using (carga.corteArboles = CancellationTokenSource.CreateLinkedTokenSource(carga.ct))
            {
                // The tree task starts before the others are awaited, so it runs alongside them.
                Task arboles = this.contexto.conVerde ? carga.CargarArbolesAsync() : Task.CompletedTask;
                await Task.WhenAll(
                    carga.CargarOvertureAsync(),
                    this.contexto.conSatelite ? carga.LeerAlturasAsync() : Task.CompletedTask).ConfigureAwait(false);
                // The 12-second window starts only after Overture and heights finish. If the delay
                // completes first, including when ct is cancelled, the tree download is cut
                // through corteArboles.
                if (await Task.WhenAny(arboles, Task.Delay(TimeSpan.FromSeconds(12.0), carga.ct)).ConfigureAwait(false) != arboles)
                {
                    carga.corteArboles.Cancel();
                }
                // Awaiting the tree task lets it finish or observe the cut before the using block
                // disposes the linked source, and surfaces any exception it ends with.
                await arboles.ConfigureAwait(false);
            }
        }
    }

    private sealed partial class TreeLoadContext
    {
        public Action<int, string> avisar;
        public CancellationToken ct;
        public CancellationTokenSource corteArboles;
        public ConsultaArboles consulta;

        internal void ReportarVegetacion(string mensaje)
        {
            // Vegetation messages always report progress 0.
            this.avisar.Invoke(0, "vegetación: " + mensaje);
        }

        internal async Task LeerAlturasAsync()
        {
            try
            {
                this.consulta.contexto.alturas = await AlturasGoogle.LeerAsync(
                    this.consulta.contexto.centro.Zona,
                    this.consulta.contexto.centro.Sur,
                    this.consulta.ventana,
                    ReportarAlturas,
                    this.ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!this.ct.IsCancellationRequested)
            {
                // The filter lets exceptions through once the user has cancelled, so only other
                // failures are caught. The message is stored and a notice reported at lAlturas,
                // leaving the parallel WhenAll unfaulted by this task.
                this.consulta.contexto.fallaAlturas = ex.Message;
                this.avisar.Invoke(this.consulta.lAlturas, global::Resources.Messages.ChP());
            }
        }

        internal void ReportarAlturas(string mensaje)
        {
            this.avisar.Invoke(this.consulta.lAlturas, "alturas: " + mensaje);
        }
    }

    private sealed class DownloadContext
    {
        public ContextoVolumetria Model;
        public CancellationToken Token;
        public Action<int, string> avisar;

        internal async Task DownloadOsmAsync()
        {
            avisar(0, global::Resources.Messages.bQr());
            try { Model.json = await DescargaOsm.DescargarAsync(Model.consulta, TimeSpan.FromSeconds(45), Token).ConfigureAwait(false); }
            catch (Exception ex) when (!Token.IsCancellationRequested) { Model.fallaOsm = ex.Message; }
        }

        internal async Task ReadFootprintsAsync()
        {
            try { Model.huellas = await HuellasMicrosoft.LeerAsync(Model.lat, Model.lon, Model.radio, m => avisar(1, m), Token).ConfigureAwait(false); }
            catch (Exception ex) when (!Token.IsCancellationRequested) { Model.fallaMicrosoft = ex.Message; }
        }
    }

    private sealed partial class TreeLoadContext
    {
        internal async Task CargarArbolesAsync()
        {
            try
            {
                consulta.contexto.jsonArboles = await DescargaOsm.DescargarAsync(consulta.consultaArboles, TimeSpan.FromSeconds(45), corteArboles.Token).ConfigureAwait(false);
            }
            catch (Exception ex) { consulta.contexto.fallaArboles = ex.Message; ReportarVegetacion(ex.Message); }
        }

        internal async Task CargarOvertureAsync()
        {
            var c = consulta.contexto;
            if (c.probarSinOverture) return;
            try { c.overture = await Overture.LeerAsync(c.lat, c.lon, c.radio, c.conPistas, c.conVerde, m => avisar(0, m), ct).ConfigureAwait(false); }
            catch (Exception ex) when (!ct.IsCancellationRequested) { c.fallaOverture = ex.Message; }
        }
    }
}
