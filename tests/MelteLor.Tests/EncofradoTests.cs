/*
 * Each test builds a fresh model through Modelo: a level, a 2 cm formwork wall type and a 2 cm
 * floor type for bottoms. It then calls one formwork command's generation step directly and checks
 * the returned piece count against the walls and floors now in the document, with lengths and
 * heights written in metres and converted to feet. The last tests check the FormworkTools rules
 * those steps rest on: free intervals along sample lines, beam joins, loop area and outward
 * offset, and the plan view range set by PlantasEncofradoCommand.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using MelteLor.Encofrado;
using Xunit;

namespace MelteLor.Tests;

/// <summary>
/// Each formwork job from behind its gate and form (the step its Ejecutar calls with the form's
/// values), on stand-in elements, then the rules they rest on.
/// </summary>
public class EncofradoTests
{
    /// <summary>
    /// Metres to feet; every expected length is written in metres and converted here.
    /// </summary>
    private static double M(double metros) => metros / 0.3048;

    /// <summary>
    /// Muros and Suelos list every Wall or Floor in the document, so tests whose host element is
    /// itself a wall or floor filter it out by Id.
    /// </summary>
    private sealed class Modelo
    {
        public Document Doc = new();
        public Level Nivel;
        public WallType Muro;
        public FloorType Suelo;
        public Modelo()
        {
            Nivel = Doc.Add(new Level { Name = "Nivel 1", Elevation = 0 });
            Muro = Doc.Add(new WallType { Name = "Encofrado - Muros", Width = M(0.02) });
            Suelo = Doc.Add(new FloorType { Name = "Encofrado - Losas (fondo)", Grosor = M(0.02) });
        }
        /// <summary>
        /// Category, level and solids are set before the element is added, because the commands
        /// classify elements by category and build from their solids.
        /// </summary>
        public T Pieza<T>(T e, BuiltInCategory cat, params Solid[] solidos) where T : Element
        {
            e.Category = new Category(cat);
            e.LevelId = Nivel.Id;
            e.Geometria.AddRange(solidos);
            return Doc.Add(e);
        }
        /// <summary>
        /// Takes the box corners in metres and returns a solid in feet.
        /// </summary>
        public Solid Caja(double x0, double y0, double z0, double x1, double y1, double z1) => Solid.Box(new XYZ(M(x0), M(y0), M(z0)), new XYZ(M(x1), M(y1), M(z1)));
        public List<Wall> Muros => Doc.Elements.OfType<Wall>().ToList();
        public List<Floor> Suelos => Doc.Elements.OfType<Floor>().ToList();
    }

    /// <summary>
    /// Largo reads the wall's location curve length; Alto reads its user height parameter, both in
    /// feet.
    /// </summary>
    private static double Largo(Wall w) => ((LocationCurve)w.Location).Curve.Length;
    private static double Alto(Wall w) => w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble();

    [Fact]
    public void Zapatas_RodeaLaZapataConUnMuroPorLadoDeSuAltura()
    {
        var m = new Modelo();
        var zapata = m.Pieza(new Element(), BuiltInCategory.OST_StructuralFoundation, m.Caja(0, 0, -0.6, 2, 1.5, 0));
        var informe = new List<string>();
        // CrearEncofradoZapata is called inside a transaction the test opens and commits; a 2 ×
        // 1.5 m footing, 0.6 m deep, should give four walls.
        using (var t = new Transaction(m.Doc, "z")) { t.Start(); Assert.Equal(4, EncofradoZapatasCommand.CrearEncofradoZapata(m.Doc, zapata, new Options(), M(0.02), m.Nivel, m.Muro, 0, informe)); t.Commit(); }
        // Lengths are converted back to metres and rounded to three places, so float error cannot
        // break the comparison: two sides of 1.5 m and two of 2 m.
        Assert.Equal(new[] { 1.5, 1.5, 2, 2 }, m.Muros.Select(w => Math.Round(Largo(w) * 0.3048, 3)).OrderBy(x => x));
        Assert.All(m.Muros, w => Assert.Equal(M(0.6), Alto(w), 6));
    }

    [Fact]
    public void VigasCimentacion_EncofraLosCostadosYExtremosDeLaViga()
    {
        var m = new Modelo();
        var viga = m.Pieza(new Element(), BuiltInCategory.OST_StructuralFoundation, m.Caja(0, 0, -0.8, 6, 0.4, -0.2));
        // A 6 × 0.4 m foundation beam gives two 6 m sides and two 0.4 m ends.
        Assert.Equal(4, EncofradoVigasCimentacionCommand.Generar(m.Doc, new List<Element> { viga }, M(0.02), m.Nivel, m.Muro, new List<string>()));
        Assert.Equal(new[] { 0.4, 0.4, 6, 6 }, m.Muros.Select(w => Math.Round(Largo(w) * 0.3048, 3)).OrderBy(x => x));
    }

    [Fact]
    public void PilaresPlacas_RodeaElPilarEnTodaSuAltura()
    {
        var m = new Modelo();
        var pilar = m.Pieza(new Element(), BuiltInCategory.OST_StructuralColumns, m.Caja(0, 0, 0, 0.3, 0.5, 3));
        // A 0.3 × 0.5 m column, 3 m tall, goes through the same Generar; each of the four walls
        // must be 3 m high.
        Assert.Equal(4, EncofradoVigasCimentacionCommand.Generar(m.Doc, new List<Element> { pilar }, M(0.02), m.Nivel, m.Muro, new List<string>()));
        Assert.All(m.Muros, w => Assert.Equal(M(3), Alto(w), 6));
    }

    [Fact]
    public void Muros_AmbasCarasEnSegmentosDeHasta240Escalonados()
    {
        var m = new Modelo();
        var tipo = m.Doc.Add(new WallType { Name = "Concreto 25", Width = M(0.25) });
        var muro = Wall.Create(m.Doc, Line.CreateBound(XYZ.Zero, new XYZ(M(5), 0, 0)), tipo.Id, m.Nivel.Id, M(3), 0, false, true);
        // Six pieces for a 5 m wall means three per face, since 5 / 2.40 rounds up to 3.
        Assert.Equal(6, EncofradoMurosCommand.Generar(m.Doc, new List<Element> { muro }, m.Nivel, m.Muro, new List<string>()));
        // The concrete wall is also a Wall, so it is excluded by Id.
        var tramos = m.Muros.Where(w => w.Id != muro.Id).ToList();
        Assert.All(tramos, w => Assert.True(Largo(w) <= M(2.40) + 1e-9));
        Assert.All(tramos, w => Assert.Equal(M(3), Alto(w), 6));
        // cada cara suma los 5 m, con juntas en distinto sitio
        var caras = tramos.GroupBy(w => Math.Round(((LocationCurve)w.Location).Curve.GetEndPoint(0).Y, 6)).ToList();
        Assert.Equal(2, caras.Count);
        Assert.All(caras, c => Assert.Equal(M(5), c.Sum(Largo), 6));
        // Different shortest pieces on the two faces show the joints are staggered.
        Assert.NotEqual(caras[0].Min(Largo), caras[1].Min(Largo), 6);
    }

    [Fact]
    public void Vigas_FondoLateralesYTapasDeLaViga()
    {
        var m = new Modelo();
        var viga = m.Pieza(new Element { Location = new LocationCurve(Line.CreateBound(new XYZ(0, M(0.15), M(3)), new XYZ(M(6), M(0.15), M(3)))) },
            BuiltInCategory.OST_StructuralFraming, m.Caja(0, 0, 2.4, 6, 0.3, 3));
        // Five pieces: one floor as the bottom, two side walls and two end caps.
        Assert.Equal(5, EncofradoVigasCommand.Generar(m.Doc, new List<Element> { viga }, m.Nivel, m.Muro, m.Suelo, new List<string>()));
        var fondo = Assert.Single(m.Suelos).get_BoundingBox(null);
        // The bottom matches the beam's 0.30 m width, and its top sits at the beam's underside,
        // 2.4 m.
        Assert.Equal(M(0.30), fondo.Max.Y - fondo.Min.Y, 6);
        Assert.Equal(M(2.4), fondo.Max.Z, 6);
        Assert.Equal(2, m.Muros.Count(w => Math.Abs(Largo(w) - M(6)) < 1e-6));
        Assert.Equal(4, m.Muros.Count);
        // laterales y tapas llegan hasta la cara superior de la viga
        Assert.All(m.Muros, w => Assert.Equal(M(3), w.get_BoundingBox(null).Max.Z, 6));
    }

    [Fact]
    public void Vigas_SinTapasDondeLaVigaLlegaAUnaLosaAOtraVigaOAUnaEscalera()
    {
        // Each case builds a fresh model and beam, adds the neighbours, then runs Generar, so only
        // the neighbours differ.
        int Generar(Action<Modelo> vecinos)
        {
            var m = new Modelo();
            var viga = m.Pieza(new Element { Location = new LocationCurve(Line.CreateBound(new XYZ(0, M(0.15), M(3)), new XYZ(M(6), M(0.15), M(3)))) },
                BuiltInCategory.OST_StructuralFraming, m.Caja(0, 0, 2.4, 6, 0.3, 3));
            vecinos(m);
            return EncofradoVigasCommand.Generar(m.Doc, new List<Element> { viga }, m.Nivel, m.Muro, m.Suelo, new List<string>());
        }
        // A slab touching the end at x = 6 m removes that cap: 5 − 1 = 4.
        Assert.Equal(4, Generar(m => m.Pieza(new Floor(), BuiltInCategory.OST_Floors, m.Caja(6, -1, 2.4, 8, 1.3, 3))));
        // A beam at the far end and stairs at the near end remove both caps: 5 − 2 = 3.
        Assert.Equal(3, Generar(m =>
        {
            m.Pieza(new Element(), BuiltInCategory.OST_StructuralFraming, m.Caja(6, -2, 2.4, 6.3, 2, 3));
            m.Pieza(new Stairs(), BuiltInCategory.OST_Stairs, m.Caja(-1.2, -0.5, 2.4, 0, 0.8, 3));
        }));
    }

    [Fact]
    public void Losas_FondoEnTablerosDe075x240Escalonados()
    {
        var m = new Modelo();
        var concreto = m.Doc.Add(new FloorType { Name = "Losa 20", Grosor = M(0.2) });
        // losa en L de 8.25 m² dentro de una caja de 4 x 3 m
        var borde = new CurveLoop();
        // L-shaped outline: a 4 × 1.5 m strip plus a 1.5 × 1.5 m square, 8.25 m² in all.
        XYZ[] p = { new(0, 0, 0), new(M(4), 0, 0), new(M(4), M(1.5), 0), new(M(1.5), M(1.5), 0), new(M(1.5), M(3), 0), new(0, M(3), 0) };
        for (int i = 0; i < 6; i++) borde.Append(Line.CreateBound(p[i], p[(i + 1) % 6]));
        var losa = Floor.Create(m.Doc, new List<CurveLoop> { borde }, concreto.Id, m.Nivel.Id);
        // The slab's top is at 3 m; with its 0.2 m thickness the underside, and so the boards'
        // top, is at 2.8 m.
        losa.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).Set(M(3));
        // Eight boards, each no larger than 2.40 × 0.75 m, whose areas must add up to the slab's
        // plan area.
        Assert.Equal(8, EncofradoLosasCommand.Generar(m.Doc, new List<Element> { losa }, m.Nivel, m.Suelo, new List<string>()));
        var tableros = m.Suelos.Where(s => s.Id != losa.Id).Select(s => s.get_BoundingBox(null)).ToList();
        Assert.All(tableros, b => Assert.True(b.Max.X - b.Min.X <= M(2.40) + 1e-9 && b.Max.Y - b.Min.Y <= M(0.75) + 1e-9));
        Assert.All(tableros, b => Assert.Equal(M(2.8), b.Max.Z, 6));
        Assert.Equal(M(4) * M(1.5) + M(1.5) * M(1.5), tableros.Sum(b => (b.Max.X - b.Min.X) * (b.Max.Y - b.Min.Y)), 6);
    }

    [Fact]
    public void Escaleras_CostadosExtremosYFondoDelTramo()
    {
        // tramo inclinado 30°: sección de 0.20 m de espesor en XZ, 1.2 m de ancho
        double c = Math.Cos(Math.PI / 6), s = Math.Sin(Math.PI / 6), L = M(3), e = M(0.2) / c;
        (Modelo, int, List<string>) Generar(bool vigaArriba)
        {
            var m = new Modelo();
            // The vertical thickness e = 0.2 m / cos 30° makes the thickness square to the slope
            // exactly 0.2 m; the section is extruded 1.2 m along Y.
            var seccion = new List<XYZ> { new(0, 0, 0), new(L * c, 0, L * s), new(L * c, 0, L * s + e), new(0, 0, e) };
            var escalera = m.Pieza(new Stairs(), BuiltInCategory.OST_Stairs, new Solid(seccion, new XYZ(0, M(1.2), 0)));
            if (vigaArriba)
                m.Pieza(new Element(), BuiltInCategory.OST_StructuralFraming, Solid.Box(new XYZ(L * c, M(-0.5), L * s - M(0.3)), new XYZ(L * c + M(0.3), M(1.7), L * s + e)));
            var avisos = new List<string>();
            return (m, EncofradoEscalerasCommand.Generar(m.Doc, new List<Element> { escalera }, m.Muro, m.Suelo, m.Nivel, avisos), avisos);
        }
        var (modelo, piezas, avisos) = Generar(false);
        // Five pieces: two sides, two end risers and one bottom.
        Assert.Equal(5, piezas);
        Assert.Equal(4, modelo.Muros.Count);
        Assert.Single(modelo.Suelos);
        Assert.Contains("2 costados, 2 contrapasos, 1 fondos", avisos);

        // Donde el tramo llega a una viga no va contrapaso.
        (_, piezas, avisos) = Generar(true);
        // The beam at the upper end removes one riser, leaving four pieces.
        Assert.Equal(4, piezas);
        Assert.Contains("2 costados, 1 contrapasos, 1 fondos", avisos);
    }

    [Fact]
    public void UnirEncofrados_UneCadaEncofradoQueTocaLaViga()
    {
        var m = new Modelo();
        var viga = m.Pieza(new Element(), BuiltInCategory.OST_StructuralFoundation, m.Caja(0, 0, -0.8, 6, 0.4, -0.2));
        // The two walls sit 1 cm outside the beam's faces at y = 0 and 0.4 m; base offset −0.8 m
        // plus height 0.6 m spans the beam's depth.
        var a = Wall.Create(m.Doc, Line.CreateBound(new XYZ(0, M(-0.01), 0), new XYZ(M(6), M(-0.01), 0)), m.Muro.Id, m.Nivel.Id, M(0.6), M(-0.8), false, false);
        var b = Wall.Create(m.Doc, Line.CreateBound(new XYZ(0, M(0.41), 0), new XYZ(M(6), M(0.41), 0)), m.Muro.Id, m.Nivel.Id, M(0.6), M(-0.8), false, false);
        var cajas = new List<(Element E, BoundingBoxXYZ B)> { (viga, viga.get_BoundingBox(null)) };
        // Obstacles are passed as element and bounding-box pairs; Uniones counts the joins made.
        var r = Geometry.FormworkTools.JoinWithObstacles(m.Doc, new List<Element> { a, b }, cajas);
        Assert.Equal(2, r.Uniones);
        // The beam is the cutting element in the join.
        Assert.True(JoinGeometryUtils.AreElementsJoined(m.Doc, a, viga) && JoinGeometryUtils.IsCuttingElementInJoin(m.Doc, viga, b));
    }

    [Fact]
    public void PlantasEncofrado_RangoDeVistaConElPlanoSuperiorSobreElCorte()
    {
        var m = new Modelo();
        var vista = ViewPlan.Create(m.Doc, ElementId.InvalidElementId, m.Nivel.Id);
        // SetPlanViewRange is private and static, so it is reached by reflection.
        typeof(MelteLor.Documentacion.PlantasEncofradoCommand).GetMethod("SetPlanViewRange", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .Invoke(null, new object[] { vista, m.Nivel });
        var rango = vista.GetViewRange();
        // The top clip plane must not lie below the cut plane, and the view depth sits 1.2 m below
        // the level.
        Assert.True(rango.GetOffset(PlanViewPlane.TopClipPlane) >= rango.GetOffset(PlanViewPlane.CutPlane));
        Assert.Equal(M(-1.2), rango.GetOffset(PlanViewPlane.ViewDepthPlane), 6);
    }

    [Fact]
    public void Reglas_TramosLibresYContornoDesfasado()
    {
        // libre donde a lo sumo la mitad de las líneas de muestreo está ocupada
        var libres = Geometry.FormworkTools.FindFreeIntervals(new List<List<(double T0, double T1)>> { new() { (0.0, 0.5) }, new() { (0.0, 0.5), (0.8, 0.85) }, new() }, 1.0, 0.1);
        // Only the 0.05 gap exists here, shorter than the 0.1 minimum, so no free stretch is
        // returned.
        var libre = Assert.Single(libres);
        Assert.InRange(libre.T0, 0.5, 0.55);
        Assert.Equal(1.0, libre.T1, 9);
        // un hueco más corto que el mínimo no cuenta
        Assert.Empty(Geometry.FormworkTools.FindFreeIntervals(new List<List<(double T0, double T1)>> { new() { (0.0, 0.5), (0.55, 1.0) } }, 1.0, 0.1));
        // el contorno desfasado que se queda es el exterior
        var cuadrado = new CurveLoop();
        XYZ[] p = { new(0, 0, 0), new(1, 0, 0), new(1, 1, 0), new(0, 1, 0) };
        for (int i = 0; i < 4; i++) cuadrado.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
        Assert.Equal(1.0, Geometry.FormworkTools.ComputeLoopArea(cuadrado), 9);
        // Offsetting the unit square by 0.1 outward gives 1.2 × 1.2 = 1.44, so the loop kept is
        // the outer one.
        Assert.Equal(1.44, Geometry.FormworkTools.ComputeLoopArea(Geometry.FormworkTools.GetLargestOffsetLoop(cuadrado, 0.1)!), 9);
    }
}
