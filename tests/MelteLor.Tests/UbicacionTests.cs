using System.Collections;
using System.Reflection;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using MelteLor.Topografia;
using MelteLor.Ubicacion;
using Stubs.Archivos;
using Stubs.Overpass;
using Xunit;
using M = global::Resources.Messages;

namespace MelteLor.Tests;

public class UbicacionTests
{
    [Fact]
    public void Utm_ProyectaLimaEnLaZona18SurYVuelve()
    {
        var p = Utm.DesdeLatLon(-12.0464, -77.0428);
        Assert.Equal(18, p.Zona);
        Assert.True(p.Sur);
        Assert.InRange(p.Este, 277_000, 278_500);
        Assert.InRange(p.Norte, 8_665_000, 8_669_000);
        var (lat, lon) = Utm.ALatLon(p.Este, p.Norte, p.Zona, p.Sur);
        Assert.Equal(-12.0464, lat, 6);
        Assert.Equal(-77.0428, lon, 6);
    }

    // The job reads the typed centre with LatLon.TryLeer: decimal pairs (comma or dot), degrees with
    // hemispheres in either order or a leading minus, and it refuses what it cannot place.
    [Fact]
    public void LatLon_LeeDecimalesYGradosYRechazaLoInvalido()
    {
        Assert.True(LatLon.TryLeer("-12,0464; -77,0428", out var lat, out var lon, out _));
        Assert.Equal((-12.0464, -77.0428), (lat, lon));
        Assert.True(LatLon.TryLeer("77°2'34\" W 12°2'47\" S", out lat, out lon, out _));
        Assert.Equal(-12.04639, lat, 4);
        Assert.Equal(-77.04278, lon, 4);
        Assert.True(LatLon.TryLeer("-12°2'47\"; -77°2'34\"", out lat, out lon, out _));
        Assert.Equal(-12.04639, lat, 4);
        Assert.Equal(-77.04278, lon, 4);
        Assert.False(LatLon.TryLeer("95, 10", out _, out _, out var error));
        Assert.NotEmpty(error);
        Assert.False(LatLon.TryLeer("12.5", out _, out _, out _));
    }

    // The query window, the Overpass query and the drawn road widths.
    [Fact]
    public void Osm_CajaConsultaYAnchoDeVia()
    {
        var (s, w, n, e) = Osm.Caja(-12.0, -77.0, 1113.2);
        Assert.Equal(-12.01, s, 6);
        Assert.Equal(-11.99, n, 6);
        Assert.Equal(0.01 / Math.Cos(12.0 * Math.PI / 180), e + 77.0, 6);
        Assert.Equal(-77.0 - (e + 77.0), w, 9);

        string q = Osm.Consulta((-12.01, -77.01, -11.99, -76.99), (-12.001, -77.001, -11.999, -76.999));
        Assert.StartsWith("[out:json]", q);
        Assert.Contains("way[\"building\"](-12.001,-77.001,-11.999,-76.999);", q);
        Assert.EndsWith("out geom;", q);

        Assert.Equal(7.5, Osm.AnchoVia("residential", 7.5));
        Assert.Equal(20, Osm.AnchoVia("primary_link", null));
        Assert.Equal(8, Osm.AnchoVia("footway", null));
    }

    // Footprint tiles are looked up by Web-Mercator quadkey.
    [Fact]
    public void HuellasMicrosoft_QuadKeyDeNivel9()
    {
        Assert.Equal("300000000", HuellasMicrosoft.ToQuadKey(0, 0, 9));
        Assert.Equal("0", HuellasMicrosoft.ToQuadKey(45, -90, 1));
        Assert.Equal(9, HuellasMicrosoft.ToQuadKey(-12.05, -77.04, 9).Length);
    }

    // The map-data download goes to the Overpass server the setting names (here the stand-in on
    // loopback, answering from a data file), and Osm.Leer keeps what the query's boxes hold.
    [Fact]
    public async Task DescargaOsm_ConsultaElServidorDelAjusteYLeeSusElementos()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string datos = Path.Combine(dir, "osm.json");
        File.WriteAllText(datos, """
            {"elements":[
             {"type":"way","id":1,"tags":{"building":"yes","name":"Casa"},"geometry":[{"lat":-12.0,"lon":-77.0},{"lat":-12.0,"lon":-76.9999},{"lat":-11.9999,"lon":-76.9999},{"lat":-12.0,"lon":-77.0}]},
             {"type":"way","id":2,"tags":{"building":"yes"},"geometry":[{"lat":-12.5,"lon":-77.5},{"lat":-12.5,"lon":-77.4999},{"lat":-12.4999,"lon":-77.4999},{"lat":-12.5,"lon":-77.5}]},
             {"type":"way","id":3,"tags":{"highway":"residential","width":"7,5"},"geometry":[{"lat":-12.005,"lon":-77.0},{"lat":-11.995,"lon":-77.0}]}
            ]}
            """);
        using var overpass = new ServidorOverpass(datos);
        Environment.SetEnvironmentVariable("MELTELOR_OVERPASS", overpass.Url);
        try
        {
            string consulta = Osm.Consulta(Osm.Caja(-12.0, -77.0, 600), Osm.Caja(-12.0, -77.0, 100)) + "/*" + Guid.NewGuid() + "*/";
            var elementos = Osm.Leer(await DescargaOsm.DescargarAsync(consulta, TimeSpan.FromSeconds(20), CancellationToken.None));
            Assert.Single(overpass.Consultas);
            Assert.Equal(new[] { "Casa", "" }, elementos.Select(x => x.Nombre).OrderByDescending(x => x));
            Assert.Equal(7.5, elementos.Single(x => x.Tipo == "residential").Ancho);
        }
        finally { Environment.SetEnvironmentVariable("MELTELOR_OVERPASS", null); }
    }

    // Height blocks are read with HTTP ranges and kept in the cache file: a second read downloads nothing.
    [Fact]
    public async Task AlturasGoogle_LeeBloquesPorRangoYLosGuardaEnCache()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        var contenido = Enumerable.Range(0, 1000).Select(i => (byte)(i % 251)).ToArray();
        File.WriteAllBytes(Path.Combine(dir, "tesela.tif"), contenido);
        using var archivos = new ServidorArchivos(dir);
        long bajados = 0;
        string cache = Path.Combine(dir, "bloque.bin");
        var bloque = await AlturasGoogle.DescargarAsync(archivos.Url + "tesela.tif", cache, 100, 50, v => bajados += v, CancellationToken.None);
        Assert.Equal(contenido.Skip(100).Take(50), bloque);
        Assert.Equal(50, bajados);
        Assert.Equal(new[] { "bytes=100-149" }, archivos.Rangos);
        Assert.Equal(bloque, await AlturasGoogle.DescargarAsync(archivos.Url + "tesela.tif", cache, 100, 50, v => bajados += v, CancellationToken.None));
        Assert.Single(archivos.Rangos);
    }

    // Model rules of the site massing: outlines are extruded from a level offset with heights in
    // metres, and the own model's plan extent (walls and the like) is the zone kept clear, unless
    // it is wider than the radius allows.
    [Fact]
    public void EntornoVolumetria_ExtruyeEnMetrosYAcotaLaZonaDelModelo()
    {
        var esquinas = EntornoVolumetriaCommand.EsquinasRectangulo(new XYZ(5, 5, 0), 10, 5);
        var lazo = CurveLoop.Create(esquinas.Select((p, i) => (Curve)Line.CreateBound(p, esquinas[(i + 1) % 4])).ToList());
        var masa = EntornoVolumetriaCommand.ExtruirDesdeCota(lazo, 3, 12, ElementId.InvalidElementId);
        const double pies = 3.280839895013123;
        Assert.Equal(3 * pies, masa.GetBoundingBox().Min.Z, 6);
        Assert.Equal(15 * pies, masa.GetBoundingBox().Max.Z, 6);
        Assert.Equal(20 * 10 * 12 * pies, masa.Volume, 6);
        Assert.Equal((-5.0, 0.0, 15.0, 10.0), EntornoVolumetriaCommand.LimitesDelContorno(lazo));

        var doc = new Document();
        doc.Add(new Wall { Category = new Category(BuiltInCategory.OST_Walls), Caja = new BoundingBoxXYZ { Min = new XYZ(-20, -10, 0), Max = new XYZ(30, 15, 10) } });
        doc.Add(new Floor { Category = new Category(BuiltInCategory.OST_Floors), Caja = new BoundingBoxXYZ { Min = new XYZ(-80, -10, 0), Max = new XYZ(30, 15, 1) } });
        Assert.Equal((-20.0, -10.0, 30.0, 15.0), EntornoVolumetriaCommand.LimitesDelModelo(doc, 100, false));
        Assert.Equal((-80.0, -10.0, 30.0, 15.0), EntornoVolumetriaCommand.LimitesDelModelo(doc, 100, true));
        Assert.Null(EntornoVolumetriaCommand.LimitesDelModelo(doc, 20, false));
    }

    // The job's model step stands inline in Ejecutar, after the gate, the form and the progress window
    // (WPF), so the steps it runs are called here on a stand-in document: the parsed building within the
    // radius becomes a DirectShape at its height above the level; a road without a sidewalk tag gets
    // sidewalks on both sides. The answer's keys are the ones the code names.
    [Fact]
    public void EntornoVolumetria_EdificioASuAlturaYViaConVeredaAAmbosLados()
    {
        var t = typeof(EntornoVolumetriaCommand);
        const BindingFlags oculto = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        object Paso(string n, params object[] a) => t.GetMethod(n, oculto)!.Invoke(null, a)!;
        object De(object o, string n) => o.GetType().GetProperty(n)!.GetValue(o)!;
        JsonArray Eje(params (double, double)[] p) => new(p.Select(q => (JsonNode)new JsonObject { [M.wA()] = q.Item1, [M.wa()] = q.Item2 }).ToArray());
        JsonObject Elemento(long id, string clave, string altoOAncho, JsonArray eje) =>
            new() { [M.atg()] = id, [M.arD()] = new JsonObject { [clave] = "x", [clave == M.arl() ? M.aqL() : M.ard()] = altoOAncho }, [M.Tq()] = eje };
        const double lat = -12.0, lon = -75.0, d = 0.0001, pies = 3.280839895013123;
        string json = new JsonObject { [M.arc()] = new JsonArray(
            Elemento(1, M.arl(), "12", Eje((lat + d, lon + d), (lat + d, lon + 2 * d), (lat + 2 * d, lon + 2 * d), (lat + 2 * d, lon + d))),
            Elemento(2, M.arl(), "30", Eje((lat + 0.01, lon), (lat + 0.01, lon + d), (lat + 0.0101, lon))),
            Elemento(3, M.ark(), "8", Eje((lat - 0.0005, lon - 3 * d), (lat + 0.0005, lon - 3 * d)))) }.ToJsonString();

        var doc = new Document();
        var cxT = t.GetNestedType("ContextoVolumetria", BindingFlags.NonPublic)!;
        var cx = Activator.CreateInstance(cxT)!;
        foreach (var (campo, valor) in new (string, object)[] { ("doc", doc), ("nivel", Level.Create(doc, 10)), ("radio", 40.0), ("centro", Utm.DesdeLatLon(lat, lon)) })
            cxT.GetField(campo)!.SetValue(cx, valor);
        object Cx(string n, params object[] a) => cxT.GetMethod(n, oculto)!.Invoke(cx, a)!;

        var cerca = ((IList)Paso("ParseFootprints", json)).Cast<object>().Where(e => (bool)Cx("TouchesSite", e)).ToList();
        var edificio = Assert.Single(cerca);
        var lazo = (CurveLoop)Paso("BuildCurveLoop", Cx("ToInternalPoints", De(edificio, "Contorno")));
        Cx("CreateDirectShape", Paso("BuildSplitSolids", lazo, (double)De(edificio, "Altura"), 1, ElementId.InvalidElementId, ElementId.InvalidElementId), "e", "", "1");
        var masa = ((Solid)new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().Single().Shape.Single()).GetBoundingBox();
        Assert.Equal(10.0, masa.Min.Z, 6);
        Assert.Equal(10 + 12 * pies, masa.Max.Z, 6);
        Assert.InRange(masa.Max.X - masa.Min.X, 10.8 * pies, 11.0 * pies);

        var via = Assert.Single((IList)Paso("LeerVias", json));
        Assert.Equal("Ambos", De(via, "Vereda").ToString());
        var ruta = (List<XYZ>)Cx("ToInternalPoints", De(via, "Eje"));
        double w = Osm.AnchoVia((string)De(via, "Tipo"), (double?)De(via, "Ancho")) * pies / 2, s = 1.5 * pies;
        var (a, b) = ((IEnumerable<(XYZ, XYZ)>)Paso("EnumerateSegmentPairs", ruta, new XYZ(0, 0, 10), 40 * pies + w + s)).Single();
        var vereda = ((Solid)Paso("ExtrudePolygon", Paso("ComputeWallCorners", a, b, w + s, w + s, w), 10 - 0.35 * pies, 0.5 * pies, ElementId.InvalidElementId)).GetBoundingBox();
        Assert.Equal(11 * pies, vereda.Max.X - vereda.Min.X, 2);
        Assert.Equal((a.X + b.X) / 2, (vereda.Min.X + vereda.Max.X) / 2, 6);
        // The road slab is clipped to the site's disc: the part inside it stays.
        var calzada = (Solid)Paso("ExtrudePolygon", Paso("ComputeWallCorners", a, b, w, w, w), 10 - 0.24 * pies, 0.1 * pies, ElementId.InvalidElementId);
        var disco = Paso("CreateCylinder", new XYZ(0, 0, 10), 40 * pies, 10 - 0.29 * pies, 0.2 * pies, ElementId.InvalidElementId);
        var tramo = Assert.Single((List<Solid>)Paso("SubtractSolid", new List<Solid> { calzada }, disco, BooleanOperationsType.Intersect)).GetBoundingBox();
        Assert.InRange(tramo.Max.Y - tramo.Min.Y, 40 * pies, 80 * pies);
    }
}
