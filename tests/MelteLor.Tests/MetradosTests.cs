/*
 * Checks the quantity takeoff code on a small hand-built model: MetradoServicio's totals of
 * concrete, formwork and rebar by level and their xlsx export, the schedules of TablasDeMetrado
 * and TablasMetrado, TablasExcelCommand's sheet-name and cell helpers, UnirGeometriaCommand's
 * joins and single quantity rules. Sizes are set in metres and divided by Pie into Revit's feet.
 * Private helpers are reached through reflection by name, so renaming one fails these tests only
 * when they run.
 */
using System.IO.Compression;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelteLor.General;
using MelteLor.Metrados;
using Xunit;

namespace MelteLor.Tests;

/// <summary>
/// The Metrados jobs and Unir geometría, called behind the licence gate and the form:
/// the steps each command runs after Formulario.Mostrar.
/// </summary>
public class MetradosTests
{
    /// <summary>
    /// Metres per foot: 3 / Pie puts a 3 m height into feet, about 9.84.
    /// </summary>
    private const double Pie = 0.3048;

    /// <summary>Two levels; a concrete column (0.3×0.3×3 m) on each; a 1/2" bar of 10 m hosted in the upper one; a formwork wall.</summary>
    private static Document Modelo()
    {
        var doc = new Document { Title = "Prueba" };
        var n1 = doc.Add(new Level { Name = "Nivel 1", Elevation = 0 });
        var n2 = doc.Add(new Level { Name = "Nivel 2", Elevation = 3 / Pie });
        var concreto = doc.Add(new Material { Name = "Concreto f'c 210", MaterialClass = "Concreto" });
        var tipoCol = doc.Add(new FamilySymbol { Name = "C-30x30" });
        Element col1 = null!;
        // One column per level; col1 keeps the first, on Nivel 1, since ??= assigns only while
        // null.
        foreach (var n in new[] { n1, n2 })
        {
            var col = doc.Add(new FamilyInstance { Name = "C-30x30", Category = Category.GetCategory(doc, BuiltInCategory.OST_StructuralColumns), LevelId = n.Id, TypeId = tipoCol.Id });
            double z = n.Elevation, a = 0.3 / Pie;
            col.GeometryObjects.Add(new Solid(new XYZ(0, 0, z), new XYZ(a, a, z + 3 / Pie)));
            // Each column's volume, 0.3 × 0.3 × 3 = 0.27 m³ in cubic feet, is given both as its
            // material volume and as its computed host volume, so either reading finds it.
            col.MaterialVolumes[concreto.Id] = a * a * 3 / Pie;
            col.AddParameter(BuiltInParameter.HOST_VOLUME_COMPUTED, a * a * 3 / Pie);
            col.AddParameter(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, "C-30x30");
            col1 ??= col;
        }
        var tipoBarra = doc.Add(new RebarBarType { Name = "1/2\"", BarModelDiameter = 12.7 / 304.8 });
        // Four bars with a total length of 10 m, hosted in col1, so the steel lands on Nivel 1.
        doc.Add(new Rebar { Category = Category.GetCategory(doc, BuiltInCategory.OST_Rebar), TypeId = tipoBarra.Id, HostId = col1.Id, TotalLength = 10 / Pie, Quantity = 4 });
        var tipoEnc = doc.Add(new WallType { Name = "Encofrado muro" });
        var enc = doc.Add(new Wall { Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls), TypeId = tipoEnc.Id, LevelId = n1.Id });
        enc.AddParameter(BuiltInParameter.HOST_AREA_COMPUTED, 10 / (Pie * Pie));
        return doc;
    }

    [Fact]
    public void MetradoExcel_CalculaPorNivelYDiametroYExportaLosTotales()
    {
        var doc = Modelo();
        var r = MetradoServicio.Calcular(doc, null);
        Assert.Equal(0.54, r.TotalConcreto, 6);
        Assert.Equal(new[] { "Nivel 1", "Nivel 2" }, r.Concreto.Select(c => c.Nivel).OrderBy(n => n));
        Assert.Equal(10.0, r.TotalEncofrado, 6);
        var acero = Assert.Single(r.Acero);
        Assert.Equal("Nivel 1", acero.Nivel);
        // 0.994 kg/m for a 1/2" bar times the 10 m total length gives 9.94 kg; the bar count of 4
        // does not multiply it.
        Assert.Equal(9.94, acero.Peso, 2);

        string ruta = Path.Combine(Path.GetTempPath(), "metrado_" + Guid.NewGuid() + ".xlsx");
        MetradoServicio.Exportar(r, ruta, doc.Title, "Proyecto completo");
        using var zip = ZipFile.OpenRead(ruta);
        // All workbook parts are joined into one text, whichever part holds the numbers.
        string celdas = string.Concat(zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
        Assert.Contains("0.54", celdas);
        Assert.Contains("9.94", celdas);
    }

    [Fact]
    public void TablasMetrado_CuentaYCreaLasTablasEnElDocumento()
    {
        var doc = Modelo();
        var ladrillo = doc.Add(new WallType { Name = "Muro de ladrillo" });
        doc.Add(new Wall { Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls), TypeId = ladrillo.Id });
        Assert.Equal((4, 2, 1), TablasDeMetrado.Contar(doc));

        using var t = new Transaction(doc, "Tablas");
        // Hacer creates schedules, so it runs inside a started transaction, which Revit requires
        // for model changes.
        t.Start();
        var res = TablasDeMetrado.Hacer(doc, new TablasDeMetrado.Opciones());
        t.Commit();
        var nombres = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Select(v => v.Name).ToList();
        Assert.NotEmpty(res.Tablas);
        Assert.All(res.Tablas, n => Assert.Contains(n, nombres));
        Assert.Contains(nombres, n => n.StartsWith(TablasDeMetrado.PrefijoAcero));
        Assert.Contains(nombres, n => n.StartsWith(TablasDeMetrado.PrefijoConcreto));
        Assert.Contains(res.Totales, s => s.StartsWith("Concreto columnas: ") && s.Contains("Volumen: 0.54"));
        Assert.Equal(0.54, res.ConcretoTotal!.Value, 2);
    }

    [Fact]
    public void TablasExcel_HojasUnicasYCeldasNumericasDeLasTablasDelDocumento()
    {
        var doc = Modelo();
        var avisos = new List<string>();
        var creadas = TablasMetrado.Crear(doc, avisos);
        Assert.Contains(TablasMetrado.Prefijo + "Mobiliario fijo", creadas);

        var tipo = typeof(TablasExcelCommand);
        var limpia = tipo.GetMethod("Limpia", BindingFlags.NonPublic | BindingFlags.Static)!;
        var numero = tipo.GetMethod("ValorCelda", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Shared across calls, so Limpia can tell a name already taken, ignoring case, and give
        // the next one another.
        var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hojas = creadas.Select(n => (string)limpia.Invoke(null, new object[] { n.Replace(TablasMetrado.Prefijo, ""), usados })!).ToList();
        Assert.Equal(hojas.Count, hojas.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        // Excel's sheet-name rules: at most 31 characters and none of : / ? * [ ].
        Assert.All(hojas, h => Assert.True(h.Length <= 31 && h.IndexOfAny(new[] { ':', '/', '?', '*', '[', ']' }) < 0));
        // A cell with dots as thousands separators and a comma as decimal mark becomes the number
        // 1234.5; text with a unit stays as it is.
        Assert.Equal(1234.5, numero.Invoke(null, new object[] { "1.234,5" }));
        Assert.Equal("12.5 m2", numero.Invoke(null, new object[] { "12.5 m2" }));
    }

    [Fact]
    public void UnirGeometria_UneLosQueSeCruzanYElGrupoAnteriorCorta()
    {
        var doc = Modelo();
        var columnas = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns).ToList();
        var viga = doc.Add(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_StructuralFraming) });
        // The beam's box spans z 2.5–3.1 m and x 0–5 m, so it overlaps the lower column (0–3 m)
        // and the upper one (3–6 m) at their 0.3 m square.
        viga.GeometryObjects.Add(new Solid(new XYZ(0, 0, 2.5 / Pie), new XYZ(5 / Pie, 0.3 / Pie, 3.1 / Pie)));
        var lejos = doc.Add(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_StructuralFraming) });
        lejos.GeometryObjects.Add(new Solid(new XYZ(20, 20, 0), new XYZ(21, 21, 1)));
        // The beam is already joined to the upper column; JoinNearbyElements counts that pair as
        // reordered, not as a new join, and makes the column cut.
        JoinGeometryUtils.JoinGeometry(doc, viga, columnas[1]);
        // A wall whose structural layer is concrete keeps its place in the cut order.
        var tipoPlaca = doc.Add(new WallType { Name = "Placa 25" });
        tipoPlaca.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 0.25 / Pie, doc.Add(new Material { Name = "Concreto" }).Id));
        var placa = doc.Add(new Wall { Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls), TypeId = tipoPlaca.Id });
        var esConcreto = typeof(UnirGeometriaCommand).GetMethod("IsConcreteWall", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.True((bool)esConcreto.Invoke(null, new object[] { doc, placa })!);

        var unir = typeof(UnirGeometriaCommand).GetMethod("JoinNearbyElements", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Each column goes in with its bounding box as a cutting element; the beam and the far
        // element are the candidates it may cut.
        var cortan = columnas.Select(c => (c, c.get_BoundingBox(null))).ToList();
        var (unidos, reordenados, errores) = ((int, int, List<string>))unir.Invoke(null, new object[] { doc, cortan, new List<Element> { viga, lejos } })!;

        Assert.Empty(errores);
        Assert.Equal(1, unidos);
        Assert.Equal(1, reordenados);
        Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(doc, columnas[0], viga));
        Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(doc, columnas[1], viga));
        Assert.False(JoinGeometryUtils.AreElementsJoined(doc, columnas[0], lejos));
    }

    [Fact]
    public void ReglasDeCantidad()
    {
        var doc = new Document();
        // kg/m = 7850·π·d²/4: 1/2" (12.7 mm) → 0.994; 3/8" → 0.559; the name wins over the diameters, the nominal over the model one.
        var cache = new Dictionary<ElementId, (string, double, double)>();
        var avisos = new List<string>();
        var media = doc.Add(new RebarBarType { Name = "1/2", BarModelDiameter = 0.01 });
        // The 0.01 ft model diameter is about 3 mm, so only the name can give the 12.7 mm checked
        // next.
        Assert.Equal(0.994, MetradoServicio.GetBarWeight(media, cache, avisos).Item3, 3);
        Assert.Equal(12.7, MetradoServicio.GetBarWeight(media, cache, avisos).Item2, 6);
        // With no diameter in the name, the 9.525 mm nominal diameter is used rather than the 11.1
        // mm model one.
        var tres = doc.Add(new RebarBarType { Name = "Barra", BarNominalDiameter = 9.525 / 304.8, BarModelDiameter = 11.1 / 304.8 });
        Assert.Equal(0.559, MetradoServicio.GetBarWeight(tres, cache, avisos).Item3, 3);
        Assert.Empty(avisos);
        // Fraction names are read as inches: 5/8 × 25.4 = 15.875 mm.
        Assert.Equal(15.875, MetradoServicio.DiametroDelNombre("5/8")!.Value, 6);
        Assert.Null(MetradoServicio.DiametroDelNombre("sin diámetro"));

        // Concrete, slab on grade, excluded words.
        Assert.True(MetradoServicio.IsConcreteMaterial(new Material { Name = "Concreto 280" }));
        Assert.False(MetradoServicio.IsConcreteMaterial(new Material { Name = "Acero A615" }));
        Assert.True(MetradoServicio.IsSlabOnGrade("Falso piso 10 cm"));
        Assert.True(MetradoServicio.ContainsExcludedWord("Encofrado de losa"));
        Assert.False(MetradoServicio.ContainsExcludedWord("Losa maciza 20"));

        // Level: its own, else the highest one under its box; ladrillos subtract from their slab.
        var n1 = doc.Add(new Level { Name = "N1", Elevation = 0 });
        var n2 = doc.Add(new Level { Name = "N2", Elevation = 10 });
        var niveles = new[] { n1, n2 }.ToDictionary(l => l.Id);
        // No level of its own; its box starts at 12 ft, above N2 at 10 ft, so N2 is picked and its
        // elevation comes back in metres, 10 × 0.3048.
        var suelto = doc.Add(new FamilyInstance { BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 12), Max = new XYZ(1, 1, 13) } });
        Assert.Equal(("N2", 10 * Pie), MetradoServicio.NivelDe(doc, suelto, niveles));
        var losa = doc.Add(new Floor());
        // Two shapes tagged with the brick application id and the floor's UniqueId, each 1 × 1 ×
        // 0.5 ft.
        foreach (int i in new[] { 0, 2 })
            doc.Add(new DirectShape { ApplicationId = SlabBrickService.ApplicationId, ApplicationDataId = losa.UniqueId })
               .GeometryObjects.Add(new Solid(new XYZ(i, 0, 0), new XYZ(i + 1, 1, 0.5)));
        // Grouped by floor: a count of 2 and a summed volume of 1.0, the two 0.5 solids in
        // document units.
        Assert.Equal((2, 1.0), MetradoServicio.GetDirectShapeVolumes(doc)[losa.UniqueId]);
    }
}
