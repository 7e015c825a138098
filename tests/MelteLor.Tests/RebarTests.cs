using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;

namespace MelteLor.Tests;

/// <summary>
/// The five released rebar jobs, behind the licence gate and the windows: a stand-in document with
/// the element and its bar types, the job's reader, the definition the program makes by default,
/// the service, and the Rebar it leaves in the document. Then the solver rules they rest on.
/// </summary>
public class RebarTests
{
    /// <summary>
    /// Converts centimetres to the document's feet, since a foot is 30.48 cm; for example, Cm(280)
    /// is about 9.186 ft.
    /// </summary>
    private static double Cm(double cm) => cm / 30.48;

    /// <summary>A document with Ø3/8", Ø1/2", Ø5/8" and Ø3/4" bars and a 135° stirrup hook.</summary>
    private static Document DocWithBars()
    {
        var doc = new Document();
        // The diameters are the inch sizes written in cm; for example, 3/8" is 0.9525 cm. Each
        // type's standard hook bends on 6 d and its stirrups on 4 d, so for 5/8" that is 9.525 cm
        // and 6.35 cm.
        foreach (var (name, d) in new[] { ("3/8\"", 0.9525), ("1/2\"", 1.27), ("5/8\"", 1.5875), ("3/4\"", 1.905) })
            doc.Add(new RebarBarType { Name = name, BarNominalDiameter = Cm(d), BarModelDiameter = Cm(d), StandardHookBendDiameter = Cm(6 * d), StirrupTieBendDiameter = Cm(4 * d) });
        // A hook angle of 3π/4 is 135°. The footing test relies on the next line being the
        // document's only Standard-style hook.
        doc.Add(new RebarHookType { Name = "Estribo 135", Style = RebarStyle.StirrupTie, HookAngle = Math.PI * 3 / 4, StraightLineMultiplier = 6 });
        doc.Add(new RebarHookType { Name = "Estándar 90", Style = RebarStyle.Standard, HookAngle = Math.PI / 2, StraightLineMultiplier = 12 });
        return doc;
    }

    /// <summary>A box solid from (x0,y0,z0) to (x1,y1,z1).</summary>
    private static Solid Box(double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // Corners go counter-clockwise at height z0, so the extrusion grows upward by z1 - z0 from
        // there; each upper bound must exceed its lower bound.
        var p = new[] { new XYZ(x0, y0, z0), new XYZ(x1, y0, z0), new XYZ(x1, y1, z0), new XYZ(x0, y1, z0) };
        // Segment i joins corner i to corner (i+1) % 4, so the last segment closes the loop back
        // to the first corner.
        var loop = CurveLoop.Create(Enumerable.Range(0, 4).Select(i => (Curve)Line.CreateBound(p[i], p[(i + 1) % 4])).ToList());
        return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, z1 - z0);
    }

    /// <summary>
    /// The type carries the section width and depth the readers look up. The solid stays in model
    /// coordinates, while the instance's transform puts its origin at the solid's plan centre and
    /// base height.
    /// </summary>
    private static FamilyInstance Instance(Document doc, BuiltInCategory category, Solid solid, double width, double depth)
    {
        var symbol = doc.Add(new FamilySymbol { Name = "Tipo" });
        symbol.AddParameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH, width);
        symbol.AddParameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT, depth);
        var bb = solid.GetBoundingBox();
        return doc.Add(new FamilyInstance
        {
            Category = new Category(category),
            Symbol = symbol,
            TypeId = symbol.Id,
            Geometry = new GeometryElement(new GeometryObject[] { solid }),
            Transform = Transform.CreateTranslation(new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, bb.Min.Z)),
        });
    }

    /// <summary>
    /// Collects every Rebar in the document, including those left by earlier steps of the same
    /// test.
    /// </summary>
    private static List<Rebar> Bars(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().ToList();

    /// <summary>
    /// Tests only the end points of each bar position's centreline curves. X and Y must lie within
    /// the box to 1e-6 ft, but Z may go 1 cm past it.
    /// </summary>
    private static bool Inside(Rebar bar, BoundingBoxXYZ box) =>
        Enumerable.Range(0, bar.NumberOfBarPositions)
            .SelectMany(i => bar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, i))
            .SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) })
            .All(p => p.X >= box.Min.X - 1e-6 && p.X <= box.Max.X + 1e-6 && p.Y >= box.Min.Y - 1e-6 && p.Y <= box.Max.Y + 1e-6
                      && p.Z >= box.Min.Z - Cm(1) && p.Z <= box.Max.Z + Cm(1));

    [Fact]
    public void Columna_ArmaBarrasDe5_8YEstribosDe3_8DentroDelPilar()
    {
        var doc = DocWithBars();
        var baseLevel = doc.Add(new Level { Name = "N0", Elevation = 0 });
        var topLevel = doc.Add(new Level { Name = "N1", Elevation = Cm(280) });
        // A 35 x 50 cm section centred on the origin, running from level N0 to N1 over 280 cm.
        var column = Instance(doc, BuiltInCategory.OST_StructuralColumns, Box(Cm(-17.5), Cm(-25), 0, Cm(17.5), Cm(25), Cm(280)), Cm(35), Cm(50));
        column.AddParameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, baseLevel.Id);
        column.AddParameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, topLevel.Id);

        // If the read fails, the reader's error text becomes the assertion message.
        Assert.True(ColumnGeometryReader.TryRead(column, 4.0, out var geometry, out string error), error);
        var definition = RebarDefinition.CreateDefault(doc);
        definition.Stirrups.StartOffset = Cm(5);   // zones 1@5 + 8@10 from each end leave a 100 cm gap for the 20 cm remainder
        var result = new RebarGenerationService(doc).Generate(new[] { geometry }, definition, null);

        var bars = Bars(doc);
        var longitudinal = bars.Where(b => b.Style == RebarStyle.Standard).ToList();
        var stirrups = bars.Where(b => b.Style == RebarStyle.StirrupTie).ToList();
        Assert.Equal(1, result.ColumnsProcessed);
        Assert.Equal(6, longitudinal.Sum(b => b.NumberOfBarPositions));   // 4 corners + 1 front + 1 back
        Assert.All(longitudinal, b => Assert.Equal("5/8\"", b.BarType.Name));
        Assert.NotEmpty(stirrups);
        Assert.All(stirrups, b => Assert.Equal("3/8\"", b.BarType.Name));
        // The service's reported tie count must equal the positions actually laid out across all
        // stirrup sets.
        Assert.Equal(result.StirrupPieces, stirrups.Sum(b => b.NumberOfBarPositions));
        // Each tie's height is the Z of its first curve's start point, rounded to 6 places so that
        // floating noise cannot make equal heights look distinct.
        var heights = stirrups.SelectMany(b => Enumerable.Range(0, b.NumberOfBarPositions)
            .Select(i => Math.Round(b.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, i)[0].GetEndPoint(0).Z, 6))).ToList();
        Assert.Equal(heights.Count, heights.Distinct().Count());   // no two ties at one height
        // Every bar, longitudinal or tie, must be hosted by the column.
        Assert.All(bars, b => Assert.Equal(column.Id, b.GetHostId()));
        Assert.All(bars, b => Assert.True(Inside(b, column.get_BoundingBox(null))));
    }

    [Fact]
    public void Zapata_ArmaLaMallaInferiorEnAmbasDireccionesDentroDeLaZapata()
    {
        var doc = DocWithBars();
        // A 200 x 150 cm footing, 60 cm deep, whose top face is at z = 0.
        var footing = Instance(doc, BuiltInCategory.OST_StructuralFoundation, Box(0, 0, Cm(-60), Cm(200), Cm(150), 0), Cm(200), Cm(150));

        Assert.True(FoundationGeometryReader.TryRead(footing, out var geometry, out string error), error);
        var definition = FoundationRebarDefinition.CreateDefault(doc, geometry);
        // The default hook is looked up by a withheld name and not found: pick it as the window does.
        var hook = new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)).Cast<RebarHookType>().First(h => h.Style == RebarStyle.Standard);
        // Both mesh directions share the one Standard hook from DocWithBars, the 90° one.
        definition.BottomMesh.AlongX.HookType = definition.BottomMesh.AlongY.HookType = hook;
        var result = new FoundationRebarService(doc).Generate(new[] { geometry }, definition, null);

        var bars = Bars(doc);
        Assert.Equal(1, result.FoundationsProcessed);
        // Every id the service reports must be a Rebar found in the document, and the count of
        // positions must match its bar total.
        Assert.Equal(result.CreatedRebarIds.Count, bars.Count);
        Assert.Equal(result.TotalBars, bars.Sum(b => b.NumberOfBarPositions));
        Assert.True(bars.Count >= 2);   // at least one set along X and one along Y
        Assert.All(bars, b => Assert.True(Inside(b, footing.get_BoundingBox(null))));
        Assert.All(bars, b => Assert.Equal(footing.Id, b.GetHostId()));
    }

    [Fact]
    public void Placa_ArmaVerticalesYHorizontalesEnElMuro()
    {
        var doc = DocWithBars();
        var baseLevel = doc.Add(new Level { Name = "N0", Elevation = 0 });
        var topLevel = doc.Add(new Level { Name = "N1", Elevation = Cm(300) });
        // A 250 x 25 cm wall-like section, 300 cm tall, placed in the column category.
        var placa = Instance(doc, BuiltInCategory.OST_StructuralColumns, Box(0, 0, 0, Cm(250), Cm(25), Cm(300)), Cm(250), Cm(25));
        placa.AddParameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, baseLevel.Id);
        placa.AddParameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, topLevel.Id);

        Assert.True(PlacaSectionReader.TryRead(placa, 4.0, out var geometry, out string error), error);
        // Uses the null-forgiving operator because a successful TryRead is taken to have filled
        // geometry.
        var definition = PlacaRebarDefinition.CreateDefault(doc, geometry!);
        var result = new PlacaRebarService(doc).Generate(new[] { geometry! }, definition, null);

        var bars = Bars(doc);
        Assert.Equal(1, result.PlacasProcessed);
        Assert.Equal(result.CreatedRebarIds.Count, bars.Count);
        Assert.Contains(bars, b => b.Style == RebarStyle.Standard);
        Assert.All(bars, b => Assert.True(Inside(b, placa.get_BoundingBox(null))));

        // A 70x30 placa (side ratio 2.3) is still read as a placa, not refused as a compact column.
        var corta = Instance(doc, BuiltInCategory.OST_StructuralColumns, Box(Cm(400), 0, 0, Cm(470), Cm(30), Cm(300)), Cm(70), Cm(30));
        // Placed from x = 400 cm so it does not overlap the first placa. Only the read is tested,
        // so its geometry is discarded.
        Assert.True(PlacaSectionReader.TryRead(corta, 4.0, out _, out error), error);
    }

    [Fact]
    public void Viga_ArmaSuperioresInferioresYEstribosEntreApoyos()
    {
        var doc = DocWithBars();
        // The box is 500 cm long, 25 cm wide and 50 cm deep, with its top at z = 0; the location
        // line runs along that top edge.
        var beam = Instance(doc, BuiltInCategory.OST_StructuralFraming, Box(0, Cm(-12.5), Cm(-50), Cm(500), Cm(12.5), 0), Cm(25), Cm(50));
        beam.Location = new LocationCurve(Line.CreateBound(new XYZ(0, 0, 0), new XYZ(Cm(500), 0, 0)));

        Assert.True(BeamGeometryReader.TryRead(beam, 4.0, out var geometry, out string error), error);
        // The test assumes the single beam forms exactly one chain, chains[0].
        var chains = BeamChainAnalyzer.BuildChains(doc, new[] { geometry }, new BeamRebarOptions());
        var definition = BeamRebarDefinition.CreateDefault(doc, chains[0]);
        definition.Stirrups.UseFormula = false;   // the default formula is a withheld text: uniform spacing instead
        var result = new BeamRebarService(doc).Generate(chains, definition, null);

        var bars = Bars(doc);
        Assert.Equal(1, result.ChainsProcessed);
        Assert.Equal(result.CreatedRebarIds.Count, bars.Count);
        // Only Standard-style bars are counted here, so the stirrups are left out.
        Assert.Equal(4, bars.Where(b => b.Style == RebarStyle.Standard).Sum(b => b.NumberOfBarPositions));   // 2 top + 2 bottom
        Assert.All(bars.Where(b => b.Style == RebarStyle.Standard), b => Assert.Equal("5/8\"", b.BarType.Name));
        Assert.Contains(bars, b => b.Style == RebarStyle.StirrupTie && b.BarType.Name == "3/8\"");
        Assert.All(bars, b => Assert.True(Inside(b, beam.get_BoundingBox(null))));
    }

    [Fact]
    public void Losa_ArmaElTemperaturaDentroDeLaLosa()
    {
        var doc = DocWithBars();
        // The floor slab is 400 x 300 cm and 20 cm thick, with its top at z = 0.
        var floor = doc.Add(new Floor
        {
            Category = new Category(BuiltInCategory.OST_Floors),
            Geometry = new GeometryElement(new GeometryObject[] { Box(0, 0, Cm(-20), Cm(400), Cm(300), 0) }),
        });
        // The value 1 marks the floor as structural for the slab reader.
        floor.AddParameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, 1);
        var definition = new SlabRebarDefinition();
        definition.Positive.Enabled = false;
        definition.Negative.Enabled = false;
        definition.Temperature.Enabled = true;
        // First() returns the first bar type added, 3/8"; the check on every bar's type name below
        // depends on that.
        definition.Temperature.BarType = new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>().First();

        var geometry = new SlabGeometryReader(doc).Read(floor, definition);
        var result = new SlabRebarGenerationService(doc).Generate(geometry, definition, null);

        var bars = Bars(doc);
        Assert.NotEmpty(bars);
        Assert.Equal(result.CreatedRebarIds.Count, bars.Count);
        Assert.All(bars, b => Assert.Equal("3/8\"", b.BarType.Name));
        Assert.All(bars, b => Assert.True(Inside(b, floor.get_BoundingBox(null))));
    }

    // The slab window writes each support's negative bars (bastones) as notation and reads it back.
    [Fact]
    public void Bastones_LaNotacionEscritaSeLeeDeVuelta()
    {
        // types[1] is the second loaded type. The test only requires that the notation written for
        // two of those bars, with lengths 1.2 and 1.5, reads back to the same group and lengths.
        var types = BarTypeInfo.LoadAll(DocWithBars());
        string text = SlabBastonNotation.Write(new[] { (types[1], 2) }, 1.2, 1.5, true, true);
        Assert.True(SlabBastonNotation.TryRead(text, types, out var reading, out string error), error);
        Assert.Equal((types[1], 2), reading.Groups.Single());
        Assert.Equal((1.2, 1.5), (reading.Left, reading.Right));
    }

    // ---------------------------------------------------------------- solver rules

    private static BeamChain Chain(params double[] supportStations)
    {
        // Each support is a column 30 cm wide, centred at its station, so its faces lie 15 cm on
        // either side.
        var supports = supportStations.Select((s, i) => new BeamSupport { Index = i, Kind = BeamSupportKind.Column, Station = s, Width = Cm(30) }).ToList();
        // Each span runs between facing support faces and holds a 25 x 50 cm section whose centre
        // is 25 cm below the chain's reference line.
        var spans = Enumerable.Range(0, supports.Count - 1).Select(i => new BeamSpan
        {
            Index = i, Start = supports[i].FaceAfter, End = supports[i + 1].FaceBefore, Width = Cm(25), Height = Cm(50), CentreUp = Cm(-25),
            Beams = new List<ElementId>(), LeftSupport = supports[i], RightSupport = supports[i + 1],
        }).ToList();
        // The chain runs along +X from the origin, with the across direction along +Y.
        return new BeamChain { Label = "V", Beams = new List<BeamGeometry>(), Supports = supports, Spans = spans, Origin = XYZ.Zero, Direction = XYZ.BasisX, Across = XYZ.BasisY };
    }

    [Fact]
    public void Empalmes_PartenEn9mYQuedanFueraDeLosApoyos()
    {
        var doc = DocWithBars();
        // Five supports 500 cm apart make four spans and a 2000 cm run. At most 900 cm per piece,
        // this needs at least three pieces once the laps are added.
        var chain = Chain(0, Cm(500), Cm(1000), Cm(1500), Cm(2000));
        var definition = BeamRebarDefinition.CreateDefault(doc, chain);
        var bar = definition.Bottom.BarType;

        // The lap length depends on whether the bar is a top bar, so both cases are checked.
        foreach (bool fromTop in new[] { false, true })
        {
            double lap = BeamRebarSolver.LapLength(definition, bar, fromTop);
            var pieces = BeamRebarSolver.Empalmar(chain, definition, 0, Cm(2000), fromTop, bar, out _);
            Assert.True(pieces.Count >= 3);
            Assert.Equal(0, pieces[0].start, 6);
            Assert.Equal(Cm(2000), pieces[^1].end, 6);
            Assert.All(pieces, p => Assert.True(p.end - p.start <= Cm(900) + 1e-6));
            for (int i = 1; i < pieces.Count; i++)
            {
                Assert.Equal(lap, pieces[i - 1].end - pieces[i].start, 6);   // consecutive pieces overlap by one lap
                // Only interior supports are checked. Each lap must end at least 2 × 50 cm, twice
                // the span height Chain sets, before the support face, or begin that far after it.
                foreach (var s in chain.Supports.Skip(1).SkipLast(1))
                    Assert.True(pieces[i - 1].end <= s.FaceBefore - 2 * Cm(50) + 1e-6 || pieces[i].start >= s.FaceAfter + 2 * Cm(50) - 1e-6);
            }
        }

        // A bar that fits in one stock length is not cut.
        Assert.Single(BeamRebarSolver.Empalmar(chain, definition, 0, Cm(850), false, bar, out _));
    }

    [Fact]
    public void Espaciamientos_SeRedondeanA2_5cmYNuncaBajanDe5cm()
    {
        // 19.9 cm rounds down to the nearest multiple of 2.5, which is 17.5. An exact multiple
        // such as 20 stays as it is, and 3 cm is raised to the 5 cm floor.
        Assert.Equal(Cm(17.5), BeamRebarSolver.RoundDownPractical(Cm(19.9)), 6);
        Assert.Equal(Cm(20), BeamRebarSolver.RoundDownPractical(Cm(20)), 6);
        Assert.Equal(Cm(5), BeamRebarSolver.RoundDownPractical(Cm(3)), 6);
    }
}
