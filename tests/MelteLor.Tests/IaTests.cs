using System.Text.Json.Nodes;
using App.Icons;
using Autodesk.Revit.DB;
using Geometry;
using MelteLor.Ia.Familias;
using MelteLor.Ia.Nube;
using Xunit;

namespace MelteLor.Tests;

/// <summary>
/// The AI jobs behind the licence gate and their dialogs: the walkthrough's scene export and the
/// build step of "Familia IA" (recipe → saved family → loaded). Recipe keys are the hidden
/// texts the code reads, which come out as their member names (solids: aju, name: iI...).
/// </summary>
public class IaTests
{
    private const double Pie = 0.3048;

    private static string Carpeta() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ia_" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void Recorrido_ExportaLaEscenaConSusNombresYLaGeometriaDelModelo()
    {
        var doc = new Document { Title = "Casa" };
        var vista = doc.Add(new View3D { Name = "3D" });
        var muro = doc.Add(new Wall { Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls) });
        muro.GeometryObjects.Add(new Solid(XYZ.Zero, new XYZ(4 / Pie, 0.2 / Pie, 3 / Pie)));
        string carpeta = Carpeta();

        var r = GeometryExporter.Export(doc, vista, carpeta);

        Assert.Equal(Path.Combine(carpeta, "escena.glb"), r.Ruta);
        Assert.Equal("glTF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(r.Ruta), 0, 4));
        Assert.True(File.Exists(Path.Combine(carpeta, "escena.json")));
        Assert.Equal(12, r.Triangulos); // the wall's box: two triangles a face
    }

    [Fact]
    public void FamiliaIa_ConstruyeDeLaRecetaLaFamiliaConSusParametrosYTipos()
    {
        string plantillas = Carpeta(), carpeta = Carpeta();
        File.WriteAllText(Path.Combine(plantillas, "akU"), ""); // the default category's template
        var app = new Autodesk.Revit.ApplicationServices.Application { FamilyTemplatePath = plantillas };
        var receta = (JsonObject)JsonNode.Parse("""
        {
          "iI": "Mesa",
          "ajt": [ { "iI": "Largo", "ajU": 1200 }, { "iI": "Alto", "ajU": 750 } ],
          "aju": [ { "iI": "Tablero", "ake": "aKT", "JR": "-Largo / 2 ; Largo / 2", "uk": "-300 ; 300", "Xj": "Alto - 30 ; Alto" } ],
          "ajV": [ { "iI": "Chica", "abi": [ { "aHP": "Largo", "ajU": 900 } ] }, { "iI": "Grande", "abi": [ { "aHP": "Largo", "ajU": 1600 } ] } ]
        }
        """)!;

        var r = ConstructorFamilia.Construir(app, RecipeJson.NormalizeRecipe(receta), carpeta);

        Assert.Equal(Path.Combine(carpeta, "Mesa" + "abU"), r.Ruta);
        Assert.Equal(2, r.TiposPedidos);
        Assert.Empty(r.TiposOmitidos);
        // The shape keyword is read lowered, so under the hidden texts' stand-in no shape matches:
        // the solid takes the code's own path for an unknown shape and is only reported.
        Assert.Equal(1, r.SolidosPedidos);
        Assert.Contains(r.Avisos, a => a.StartsWith("Tablero"));
        // Placed twice, as a second run for the same product does: the second finds the family loaded.
        var proyecto = new Document { Title = "Proyecto" };
        var primero = FamiliaDesdeFichaCommand.Colocar(proyecto, r.Ruta, XYZ.Zero)!;
        Assert.Same(primero.Symbol, FamiliaDesdeFichaCommand.Colocar(proyecto, r.Ruta, XYZ.Zero)!.Symbol);
        var familia = primero.Symbol.Family;
        var tipos = familia.GetFamilySymbolIds().Select(proyecto.GetElement).OfType<FamilySymbol>().ToDictionary(s => s.Name);
        Assert.Equal(new[] { "Chica", "Grande" }, tipos.Keys.OrderBy(n => n));
        Assert.Equal(900 / 304.8, tipos["Chica"].LookupParameter("Largo").AsDouble(), 6);
        Assert.Equal(1600 / 304.8, tipos["Grande"].LookupParameter("Largo").AsDouble(), 6);
        Assert.Equal(750 / 304.8, tipos["Grande"].LookupParameter("Alto").AsDouble(), 6);
    }

    /// <summary>Recipe normalisation: pairs, single values, the four-part top and the profile.</summary>
    [Fact]
    public void NormalizeRecipe_DaFormaALosCamposDeCadaSolido()
    {
        var receta = (JsonObject)JsonNode.Parse("""
        { "aju": [ { "JR": " -Largo / 2 ; Largo / 2 ", "uk": "a ; b ; c", "Xj": "", "wW": "  ", "aKw": " Radio ", "aKZ": "0 ; 0 ; R ; R2",
                     "akA": "0 ; 0 | R ; 0 | R ; H ; Ra ; Ha" },
                   { "akA": "0 ; 0 | R ; 0" } ] }
        """)!;

        var s = RecipeJson.NormalizeRecipe(receta)["aju"]!.AsArray();

        var a = s[0]!.AsObject();
        Assert.Equal(new[] { "-Largo / 2", "Largo / 2" }, a["JR"]!.AsArray().Select(n => n!.GetValue<string>()));
        Assert.False(a.ContainsKey("uk"));
        Assert.False(a.ContainsKey("Xj"));
        Assert.False(a.ContainsKey("wW"));
        Assert.Equal("Radio", a["aKw"]!.GetValue<string>());
        Assert.Equal(4, a["aKZ"]!.AsArray().Count);
        var perfil = a["akA"]!.AsArray();
        Assert.Equal(3, perfil.Count);
        Assert.Equal("H", perfil[2]!["Xj"]!.GetValue<string>());
        Assert.Equal(new[] { "Ra", "Ha" }, perfil[2]!["uA"]!.AsArray().Select(n => n!.GetValue<string>()));
        Assert.False(s[1]!.AsObject().ContainsKey("akA")); // two points outline nothing
    }
}

/// <summary>
/// The account client (SesionMeltelor, ClienteIa) against the account stand-in on loopback. The
/// session is kept with DPAPI, absent here: reading it falls to DpapiProtector.Unprotect's own
/// fallback, a hidden text that is not empty, so the client always holds a session token to send
/// (signed in) and never meets its own no-session answer; any write of the session (sign-in
/// completed, sign-out) stops in DpapiProtector.Protect, and the sign-in's requests carry a hidden
/// text as their media type, which HttpClient refuses before sending.
/// </summary>
[Collection("CuentaServidor")]
public class CuentaIaTests : IDisposable
{
    private readonly Stubs.CuentaServidor.CuentaServidor _servidor = new();

    public CuentaIaTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        new ConfigIa { Servidor = _servidor.Direccion }.Guardar();
    }

    public void Dispose() => _servidor.Dispose();

    private static JsonObject Pagada(int creditos) => new()
    {
        [Resources.Messages.aJe()] = new JsonObject { [Resources.Messages.aJf()] = "pro", [Resources.Messages.aJG()] = Resources.Messages.EstadoActivo() },
        [Resources.Messages.aIH()] = new JsonObject { [Resources.Messages.aiK()] = creditos },
    };

    [Fact]
    public async Task ConSesion_LeeLaCuentaQueDaElServidor()
    {
        _servidor.Cuenta = Pagada(40);
        var cuenta = await SesionMeltelor.Cuenta();
        Assert.NotNull(cuenta);
        Assert.Equal(("pro", Resources.Messages.EstadoActivo(), 40), (cuenta!.Plan, cuenta.Estado, cuenta.Disponibles));
        Assert.Single(_servidor.Pedidos, p => p.StartsWith("GET"));
    }

    /// <summary>Credit rules: unpaid gives 0 and refuses any cost before the call; a balance equal to the cost passes.</summary>
    [Fact]
    public async Task Creditos_SinPagoSeRechazanAntesDeLlamar()
    {
        Assert.Equal(0, await ClienteIa.CreditosDisponibles());
        var e = await Assert.ThrowsAsync<ErrorIa>(() => ClienteIa.LeerConClaude("t", 1, "s", "i", [], "h", "d", new JsonObject()));
        Assert.Equal("Se necesitan 1 créditos para esta tarea; quedan 0", e.Message);
        Assert.DoesNotContain(_servidor.Pedidos, p => p.StartsWith("POST"));
        _servidor.Cuenta = Pagada(5);
        await ClienteIa.ExigirCreditos(5);
    }

    /// <summary>
    /// Family from a datasheet: a classification with no estimate (EstimadoUnidad left at 0) still asks the
    /// family minimum for the recipe, so an unpaid account is refused. Cotizar itself parses its schema from a
    /// hidden text and cannot run here.
    /// </summary>
    [Fact]
    public async Task FamiliaDesdeFicha_SinEstimadoLaRecetaExigeElMinimo()
    {
        var e = await Assert.ThrowsAsync<ErrorIa>(() => FamiliaDesdeFichaCommand.LeerReceta([], new RecipeResult(), "", "", default));
        Assert.Equal("Se necesitan 5 créditos para esta tarea; quedan 0", e.Message);
    }

    [Fact]
    public async Task Relevo_LeeLaRespuestaDelServidorArmadaDelPedido()
    {
        _servidor.Cuenta = Pagada(5);
        var r = await ClienteIa.LeerConClaude("familia-receta", 1, RecipeJson.SistemaReceta, "Receta", [], "receta", "Receta de la familia", (JsonObject)JsonNode.Parse(RecipeJson.EsquemaRecetaTexto)!);
        Assert.Equal(("familia-receta", 1), (r["tarea"]!.GetValue<string>(), r["creditos"]!.GetValue<int>()));
        Assert.Equal(RecipeJson.SistemaReceta, r[Resources.Messages.azb()]!["system"]!.GetValue<string>());
    }
}
