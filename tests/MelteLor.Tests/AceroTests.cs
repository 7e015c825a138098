/*
 * Runs the MelteLor.Acero reinforcement jobs on an in-memory Document and checks the Rebar and
 * AreaReinforcement elements they leave in it. Proyecto builds each document with two bar types,
 * and Muro or inline code adds the host. Each test calls a job step directly: either a public
 * member such as Generar or MallaArea.Crear, or a private nested type or member reached through
 * reflection. It then counts what is hosted or collected. The reflection calls look members up by
 * name and pass arguments positionally, so renaming or reshaping those private members fails these
 * tests at run time, not at compile time.
 */
using System.Collections;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using MelteLor.Acero;
using Xunit;

namespace MelteLor.Tests;

/// <summary>
/// The Acero jobs from the step each command takes after its licence gate and its form.
/// Lengths are in feet, as Revit keeps them.
/// </summary>
public class AceroTests
{
    /// <summary>
    /// GetMethod finds only private static members with these flags; if a member is missing or not
    /// static, it returns null and the Invoke that follows throws a NullReferenceException.
    /// </summary>
    private const BindingFlags Privado = BindingFlags.NonPublic | BindingFlags.Static;

    /// <summary>
    /// Each call makes a fresh document, so tests share no elements. Diameters are in feet: 0.0417
    /// ft is half an inch and 0.0312 ft is about three eighths, matching the type names.
    /// </summary>
    private static Document Proyecto(out RebarBarType barra, out RebarBarType estribo)
    {
        var doc = new Document();
        barra = doc.Add(new RebarBarType { Name = "1/2\"", BarModelDiameter = 0.0417, BarNominalDiameter = 0.0417, StandardBendDiameter = 0.25 });
        estribo = doc.Add(new RebarBarType { Name = "3/8\"", BarModelDiameter = 0.0312, BarNominalDiameter = 0.0312, StandardBendDiameter = 0.19 });
        doc.Add(new AreaReinforcementType { Name = "Malla" });
        return doc;
    }

    /// <summary>A straight structural wall along X from x = 0 to x = largo, centred on y = 0.</summary>
    private static Wall Muro(Document doc, double largo, double ancho, double alto)
    {
        // Each call adds its own WallType, so two walls in one document never share a type.
        var tipo = doc.Add(new WallType { Name = "Sobrecimiento", Kind = WallKind.Basic, Width = ancho });
        var muro = doc.Add(new Wall
        {
            TypeId = tipo.Id, Orientation = -XYZ.BasisY, Category = new Category(BuiltInCategory.OST_Walls),
            Location = new LocationCurve(Line.CreateBound(XYZ.Zero, new XYZ(largo, 0, 0))),
            Geometry = new GeometryElement(new[] { Solid.Box(new XYZ(0, -ancho / 2, 0), new XYZ(largo, ancho / 2, alto)) }),
        });
        muro.AddParameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, 1);
        return muro;
    }

    /// <summary>
    /// Collects every Rebar in the document, so the counts include sets from every job run earlier
    /// in the same test.
    /// </summary>
    private static List<Rebar> Barras(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().ToList();

    /// <summary>
    /// Centimetres are turned into feet by dividing by 30.48: 25 cm is about 0.820 ft, 5 cm about
    /// 0.164 ft and 4 cm about 0.131 ft.
    /// </summary>
    private static SobrecimientoArmadoCommand.ResultadoSobrecimiento Sobrecimiento(Document doc, Element muro, RebarBarType barra, RebarBarType estribo, int disposicion)
        => SobrecimientoArmadoCommand.Generar(doc, new List<Element> { muro }, new SobrecimientoArmadoCommand.OpcionesSobrecimiento
        {
            Barra = barra, Estribo = estribo, Disposicion = disposicion,
            Separacion = 25 / 30.48, Primero = 5 / 30.48, Recubrimiento = 4 / 30.48,
        });

    [Fact]
    public void Sobrecimiento_ArmaElMuroConBarrasYUnJuegoDeEstribos()
    {
        var doc = Proyecto(out var barra, out var estribo);
        var muro = Muro(doc, 10, 40 / 30.48, 50 / 30.48);

        var r = Sobrecimiento(doc, muro, barra, estribo, 0);

        // One wall armed, three longitudinal bars and one stirrup set, which is why the collector
        // finds four Rebar elements.
        Assert.Equal((1, 3, 1), (r.Hechos, r.Barras, r.Juegos));
        var barras = Barras(doc);
        Assert.Equal(4, barras.Count);
        Assert.All(barras, b => Assert.Equal(muro.Id, b.GetHostId()));
        var juego = Assert.Single(barras, b => b.Style == RebarStyle.StirrupTie);
        // 10 ft less 5 cm at each end, at no more than 25 cm: 12 gaps, 13 stirrups.
        Assert.Equal(13, juego.NumberOfBarPositions);
        Assert.Equal(13, r.Piezas);
    }

    [Fact]
    public void LosaMaciza_CreaLaMallaDeAreaConLaBarraPrincipalArriba()
    {
        var doc = Proyecto(out var barra, out _);
        var boceto = new Sketch();
        var lazo = new CurveArray();
        XYZ[] v = { XYZ.Zero, new XYZ(10, 0, 0), new XYZ(10, 4, 0), new XYZ(0, 4, 0) };
        // The modulo wraps index 3 back to 0, so the fourth side closes the loop at the origin.
        for (int i = 0; i < 4; i++) lazo.Append(Line.CreateBound(v[i], v[(i + 1) % 4]));
        boceto.Profile.Append(lazo);
        doc.Add(boceto);
        var losa = doc.Add(new Floor { SketchId = boceto.Id, Category = new Category(BuiltInCategory.OST_Floors) });

        // As LosaMacizaCommand does after its form, with no bottom bar chosen.
        var contorno = MallaArea.ContornoLosa(doc, losa)!;
        var u = MallaArea.LuzCorta(contorno);
        // Layer order is top direction 1, top direction 2, bottom direction 1, bottom direction 2,
        // as the parameter asserts below show; the two bottom layers have no bar and come out
        // switched off (0).
        var capas = new MallaArea.Capas(new MallaArea.Capa(barra, 20 / 30.48), new MallaArea.Capa(barra, 20 / 30.48),
            new MallaArea.Capa(null, 25 / 30.48), new MallaArea.Capa(null, 25 / 30.48));
        var area = MallaArea.Crear(doc, losa, contorno, u, capas, "Losa maciza");

        Assert.Same(area, Assert.Single(RebarHostData.GetRebarHostData(losa).GetAreaReinforcementsInHost()));
        // The major direction is the short span found by LuzCorta, Y for this 10 × 4 slab.
        Assert.True(area.MajorDirection.IsAlmostEqualTo(XYZ.BasisY));
        Assert.Equal(1, area.get_Parameter(BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_1).AsInteger());
        Assert.Equal(barra.Id, area.get_Parameter(BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_2).AsElementId());
        Assert.Equal(0, area.get_Parameter(BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1).AsInteger());
        Assert.Equal(0, area.get_Parameter(BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2).AsInteger());
        Assert.Equal("Losa maciza", area.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM).AsString());
    }

    [Fact]
    public void MuroContencion_CreaLaMallaDeAreaEnLaCaraDelMuro()
    {
        var doc = Proyecto(out var barra, out var estribo);
        var muro = Muro(doc, 12, 0.82, 8);
        // The wall's vertical rectangle, as MuroContencionCommand lays it out, with four layers.
        XYZ a0 = XYZ.Zero, a1 = new XYZ(12, 0, 0), t1 = new XYZ(12, 0, 8), t0 = new XYZ(0, 0, 8);
        var contorno = new List<Curve> { Line.CreateBound(a0, a1), Line.CreateBound(a1, t1), Line.CreateBound(t1, t0), Line.CreateBound(t0, a0) };
        // Spacings are in feet, about 20, 25, 30 and 25 cm; the bottom direction 1 value, 0.984,
        // is the one read back below.
        var capas = new MallaArea.Capas(new MallaArea.Capa(barra, 0.656), new MallaArea.Capa(estribo, 0.82),
            new MallaArea.Capa(estribo, 0.984), new MallaArea.Capa(estribo, 0.82));

        var area = MallaArea.Crear(doc, muro, contorno, XYZ.BasisZ, capas, "Muro");

        Assert.Equal(muro.Id, area.GetHostId());
        Assert.Equal(4, area.Boundary.Count);
        Assert.Equal(barra.Id, area.get_Parameter(BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_1).AsElementId());
        Assert.Equal(estribo.Id, area.get_Parameter(BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_1).AsElementId());
        // Compared to six decimal places, so a round trip through the parameter in feet still
        // matches.
        Assert.Equal(0.984, area.get_Parameter(BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_1).AsDouble(), 6);
        Assert.Equal(1, area.get_Parameter(BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2).AsInteger());
    }

    [Fact]
    public void Escalera_PlaneaYColocaLasBarrasDeUnTramoRecto()
    {
        var doc = Proyecto(out var barra, out var estribo);
        // A straight run rising 6 ft over 10 ft, 0.6 ft thick vertically and 4 ft wide.
        var tramo = doc.Add(new StairsRun
        {
            Geometry = new GeometryElement(new[] { Solid.Prism(new[] { XYZ.Zero, new XYZ(10, 0, 6), new XYZ(10, 0, 6.6), new XYZ(0, 0, 0.6) }, new XYZ(0, 4, 0)) }),
        });
        var escalera = new Stairs();
        escalera.Runs.Add(tramo.Id);
        doc.Add(escalera);

        var comando = typeof(EscaleraArmadoCommand);
        // The constructor is chosen by the argument types, so -1.0 and 0.0 must be written as
        // doubles; the integers -1 and 0 would not bind and CreateInstance would throw.
        object ajustes = Activator.CreateInstance(comando.Assembly.GetType(comando.FullName + "+RebarSettings")!,
            barra, 20 / 30.48, estribo, 25 / 30.48, 30 / 30.48, barra, 20 / 30.48, -1.0, false, 0.0)!;
        object plan = comando.GetMethod("BuildPlan", Privado)!.Invoke(null, new[] { doc, new List<Stairs> { escalera }, ajustes })!;
        // Read as a non-generic IList, so the private element type never needs to be named.
        var juegos = (IList)plan.GetType().GetProperty("Juegos")!.GetValue(plan)!;
        // BuildPlan runs with no transaction open; only the CreateSet calls are made between Start
        // and Commit.
        using (var t = new Transaction(doc, "Acero en escaleras"))
        {
            t.Start();
            foreach (object juego in juegos) comando.GetMethod("CreateSet", Privado)!.Invoke(null, new[] { doc, juego });
            t.Commit();
        }

        Assert.Equal(1, (int)plan.GetType().GetProperty("Tramos")!.GetValue(plan)!);
        // Lower and distribution sets, and a top set at each end of the run.
        Assert.Equal(4, juegos.Count);
        var barras = Barras(doc);
        Assert.Equal(4, barras.Count);
        Assert.All(barras, b => Assert.Equal(escalera.Id, b.GetHostId()));
        // Lower bars over the 4 ft width less the covers, at no more than 20 cm: 7 bars.
        Assert.Equal(7, barras[0].Quantity);
        // Three sets use the main bar (the lower set and the two top sets) and one uses the
        // stirrup type (distribution).
        Assert.Equal(3, barras.Count(b => b.TypeId == barra.Id));
        Assert.Equal(1, barras.Count(b => b.TypeId == estribo.Id));
    }

    [Fact]
    public void CopiarAcero_CopiaLasBarrasAOtroPilarDelMismoTipoGirado()
    {
        var doc = Proyecto(out var barra, out _);
        // Both columns share this one type, the case the copy is written for.
        var tipo = doc.Add(new FamilySymbol { Name = "C-40x40" });
        // Each column is a 1.3 ft square box, 10 ft tall, centred on p, and its Transform carries
        // the rotation.
        FamilyInstance Pilar(XYZ p, Transform giro) => doc.Add(new FamilyInstance
        {
            TypeId = tipo.Id, Category = new Category(BuiltInCategory.OST_StructuralColumns), Location = new LocationPoint(p),
            Transform = giro, Geometry = new GeometryElement(new[] { Solid.Box(p - new XYZ(0.65, 0.65, 0), p + new XYZ(0.65, 0.65, 10)) }),
        });
        var origen = Pilar(XYZ.Zero, Transform.Identity);
        var destino = Pilar(new XYZ(20, 5, 0), Transform.CreateRotation(XYZ.BasisZ, Math.PI / 2));
        Rebar.CreateFromCurves(doc, RebarStyle.Standard, barra, null, null, origen, XYZ.BasisX,
            new List<Curve> { Line.CreateBound(new XYZ(0.4, 0.3, 0.1), new XYZ(0.4, 0.3, 9.9)) }, RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);

        // The steps CopiarAceroCommand takes once the source and the target are picked.
        var comando = typeof(CopiarAceroCommand);
        var colocacion = comando.GetNestedType("HostPlacement", BindingFlags.NonPublic)!;
        // The null slot receives the out argument: Invoke writes out values back into the array,
        // and b[4] is read that way below.
        object[] a = { origen, null! };
        object geoOrigen = colocacion.GetMethod("FromElement")!.Invoke(null, a)!;
        object dims = comando.GetNestedType("HostGeometry", BindingFlags.NonPublic)!.GetMethod("FromElement")!.Invoke(null, new[] { origen, geoOrigen })!;
        object[] b = { destino, origen, geoOrigen, dims, null! };
        // The alignment must return the same value as Messages.bu() for the copy to go ahead.
        Assert.Equal(Resources.Messages.bu(), comando.GetMethod("alinearADestino", Privado)!.Invoke(null, b));
        var transformada = colocacion.GetProperty("Transformada")!;
        // Composing the target placement with the inverse of the source placement maps points from
        // the source column's frame into the target's; the source sits at the origin unrotated, so
        // only the target placement acts.
        var t0 = ((Transform)transformada.GetValue(b[4])!).Multiply(((Transform)transformada.GetValue(geoOrigen)!).Inverse);
        var ids = RebarHostData.GetRebarHostData(origen).GetRebarsInHost().Select(r => r.Id).ToList();
        // Each copy is re-hosted on the target, and the assert after finds exactly one bar there
        // while the original stays on the source.
        foreach (var id in ElementTransformUtils.CopyElements(doc, ids, doc, t0, new CopyPasteOptions()))
            ((Rebar)doc.GetElement(id)).SetHostId(doc, destino.Id);

        var copia = Assert.Single(RebarHostData.GetRebarHostData(destino).GetRebarsInHost());
        // Local (0.4, 0.3) on the turned column: 20 − 0.3, 5 + 0.4.
        Assert.True(copia.Curves[0].GetEndPoint(0).IsAlmostEqualTo(new XYZ(19.7, 5.4, 0.1), 1e-9));
        Assert.Single(RebarHostData.GetRebarHostData(origen).GetRebarsInHost());
    }

    // ---- reglas ----

    [Theory]
    [InlineData(0, 3, 1)] // En un solo nivel
    [InlineData(1, 6, 2)] // En dos niveles
    [InlineData(2, 9, 3)] // En tres niveles
    public void Sobrecimiento_CadaDisposicionPoneSusNiveles(int disposicion, int barras, int niveles)
    {
        var doc = Proyecto(out var barra, out _);
        // The stirrup type is passed as null, so these cases count longitudinal bars only: three
        // per level.
        var r = Sobrecimiento(doc, Muro(doc, 10, 40 / 30.48, 60 / 30.48), barra, null!, disposicion);

        Assert.Equal(barras, r.Barras);
        // Counts levels as the distinct start heights of the bars, rounded so that floating noise
        // does not split one level into two.
        Assert.Equal(niveles, Barras(doc).Select(b => Math.Round(b.Curves[0].GetEndPoint(0).Z, 6)).Distinct().Count());
    }

    [Fact]
    public void Reglas_LuzCortaCapasYLargos()
    {
        // Layers: the short span of a 10 × 4 slab is Y; a layer without a bar is switched off.
        var lados = new List<Curve> { Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), Line.CreateBound(new XYZ(10, 0, 0), new XYZ(10, 4, 0)),
            Line.CreateBound(new XYZ(10, 4, 0), new XYZ(0, 4, 0)), Line.CreateBound(new XYZ(0, 4, 0), XYZ.Zero) };
        Assert.True(MallaArea.LuzCorta(lados).IsAlmostEqualTo(XYZ.BasisY));
        var doc = Proyecto(out var barra, out _);
        // With no bar in any layer, Crear throws System.InvalidOperationException, the type named
        // here, since Autodesk.Revit.Exceptions is not imported.
        Assert.Throws<InvalidOperationException>(() => MallaArea.Crear(doc, Muro(doc, 6, 0.8, 6), lados, XYZ.BasisZ,
            new MallaArea.Capas(new(null, 1), new(null, 1), new(null, 1), new(null, 1)), "Muro"));

        // Lengths: short bars are reported in cm, one or as a range; none gives no notice.
        Assert.Null(MallaArea.AvisoCortas("Losa 1", new List<double>()));
        // 1.5 ft is 45.72 cm, shown as 45,7; the replace lets the check pass whether the culture
        // writes a point or a comma.
        Assert.Contains("45,7 cm", MallaArea.AvisoCortas("Losa 1", new List<double> { 1.5 })!.Replace('.', ','));
        // Given {2, 1} ft, the range runs from the shorter bar (30.5 cm) to the longer (61 cm),
        // whatever the input order.
        Assert.Contains("30,5 a 61 cm", MallaArea.AvisoCortas("Losa 1", new List<double> { 2, 1 })!.Replace('.', ','));

        // A footing shorter than twice its section is not armed, and nothing is left in the model.
        var r = Sobrecimiento(doc, Muro(doc, 2, 40 / 30.48, 50 / 30.48), barra, null!, 0);
        Assert.Equal(0, r.Hechos);
        // The collector searches the whole document, so this also shows that the Crear call that
        // threw above left no bars behind.
        Assert.Empty(Barras(doc));
    }
}
