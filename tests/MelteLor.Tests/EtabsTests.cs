/*
 * Checks LectorE2k, which parses an ETABS e2k text file into a model in metres, and
 * ImportadorEtabs, which turns that model into Revit levels, columns, beams, walls and floors in
 * feet. The Leer tests read the shared Datos/Edificio.e2k or a small file written in kN and mm.
 * The import test adds the types the importer picks from, imports, checks positions by converting
 * feet back to metres, then imports again to confirm existing elements are recognised rather than
 * duplicated.
 */
using Autodesk.Revit.DB;
using MelteLor.Etabs;
using Xunit;

namespace MelteLor.Tests;

public class EtabsTests
{
    /// <summary>
    /// Sample file copied beside the test assembly; three tests read it, so its content fixes the
    /// counts and coordinates expected across them.
    /// </summary>
    private static readonly string Archivo = Path.Combine(AppContext.BaseDirectory, "Datos", "Edificio.e2k");
    /// <summary>
    /// Feet per metre: metres times this give Revit's feet, and dividing a stored length by it
    /// gives metres back.
    /// </summary>
    private const double Pies = 3.280839895013123;

    [Fact(Skip = "Importar reports progress through Avance.Paso, which names WPF types: it cannot run on this machine")]
    public void Importar_CreaNivelesColumnasVigasMurosYLosasDondeLosPoneElArchivo()
    {
        // A project as a template leaves it: a column and a beam family sized by two length
        // parameters, a basic wall type and a floor type.
        var doc = new Document();
        // Adds a family and one type of it in the given category, with two length parameters set
        // to 1.0, so the importer has a type to size.
        void Familia(string nombre, BuiltInCategory categoria)
        {
            var f = doc.Add(new Family { Name = nombre });
            var t = new FamilySymbol { Family = f, Name = nombre, Category = Category.GetCategory(doc, categoria) };
            t.AddParameter(global::Resources.Messages.GL(), 1.0);
            t.AddParameter(global::Resources.Messages.GN(), 1.0);
            doc.Add(t);
        }
        Familia("Columna", BuiltInCategory.OST_StructuralColumns);
        Familia(global::Resources.Messages.alC() + " Viga", BuiltInCategory.OST_StructuralFraming);
        doc.Add(new WallType { Name = "Muro" });
        doc.Add(new FloorType { Name = "Piso" }).SetCompoundStructure(
            CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 0.5, ElementId.InvalidElementId));

        var r = ImportadorEtabs.Importar(doc, LectorE2k.Leer(Archivo), new ImportadorEtabs.Opciones());

        var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
        // Rounding to six places absorbs the round trip through feet, so Story1's 11.4829 ft
        // compares equal to 3.5 m.
        Assert.Equal(new[] { ("Base", 0.0), ("Story1", 3.5), ("Story2", 6.5) }, niveles.Select(l => (l.Name, Math.Round(l.Elevation / Pies, 6))));
        Assert.Equal((4, 1, 2, 1, 1), (r.Columnas, r.Placas, r.Vigas, r.Muros, r.Losas));

        var columnas = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns)
            .WhereElementIsNotElementType().Cast<FamilyInstance>().ToList();
        Assert.Contains(columnas, c => c.Location is LocationPoint p && Math.Abs(p.Point.X - 6 * Pies) < 1e-6 && Math.Abs(p.Point.Y) < 1e-6);
        var viga = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming)
            .WhereElementIsNotElementType().Cast<FamilyInstance>().Select(v => ((LocationCurve)v.Location).Curve)
            .Single(l => Math.Abs(l.GetEndPoint(0).X - 6 * Pies) < 1e-6);
        // The beam chosen by its start at X = 6 m ends at Y = 5 m and at Z = 6.5 m, Story2's
        // elevation.
        Assert.Equal(5 * Pies, viga.GetEndPoint(1).Y, 6);
        Assert.Equal(6.5 * Pies, viga.GetEndPoint(1).Z, 6);

        var eje = ((LocationCurve)new FilteredElementCollector(doc).OfClass(typeof(Wall)).Single().Location).Curve;
        Assert.Equal(0, eje.GetEndPoint(0).X, 6);
        Assert.Equal(5 * Pies, Math.Abs(eje.GetEndPoint(1).Y - eje.GetEndPoint(0).Y), 6);
        var caja = new FilteredElementCollector(doc).OfClass(typeof(Floor)).Single().get_BoundingBox(null)!;
        // The floor's box is 6 × 5 m in plan with its top at 6.5 m.
        Assert.Equal((6.0, 5.0, 6.5), (Math.Round((caja.Max.X - caja.Min.X) / Pies, 6), Math.Round((caja.Max.Y - caja.Min.Y) / Pies, 6), Math.Round(caja.Max.Z / Pies, 6)));

        // Importing the same file again finds every element by its comment and adds nothing.
        int antes = doc.Elements.Count();
        // Nine is the sum of the first run's counts, 4 + 1 + 2 + 1 + 1, and the unchanged element
        // count shows none was added.
        Assert.Equal(9, ImportadorEtabs.Importar(doc, LectorE2k.Leer(Archivo), new ImportadorEtabs.Opciones()).Repetidos);
        Assert.Equal(antes, doc.Elements.Count());
    }

    [Fact]
    public void Leer_PasaLasLongitudesAMetrosYLosPisosDeAbajoArriba()
    {
        var m = LectorE2k.Leer(Archivo);
        Assert.Equal("ETABS 21.0.0", m.Programa);
        Assert.Equal(new[] { ("Base", 0.0), ("Story1", 3.5), ("Story2", 6.5) }, m.Pisos.Select(p => (p.Nombre, Math.Round(p.Cota, 6))));
        var c1 = m.Columnas.First(c => c.Id == "C1" && c.Piso == "Story1");
        // Column C1 on Story1 starts on Base at 0 m, rises to Story1 at 3.5 m and keeps its 90°
        // rotation.
        Assert.Equal(("Base", 0.0, 3.5, 90.0), (c1.PisoBase, c1.ZBase, c1.ZTope, c1.Angulo));
        Assert.Equal(0.4, c1.Seccion.D, 9);
        Assert.Equal("P1", Assert.Single(m.Placas).Pier);
        var muro = Assert.Single(m.Muros);
        Assert.Same(muro.Prop, muro.TipoPropiedad);
        Assert.Equal((0.25, 0.0, 3.5), (muro.Prop.Espesor, muro.ZBase, muro.ZTope));
        // Grid A runs along Y at X = 0 and grid 2 along X at Y = 5, each reaching 1 m past the 6 ×
        // 5 m layout at both ends.
        Assert.Equal(new[] { ("A", 0.0, -1.0, 0.0, 6.0), ("2", -1.0, 5.0, 7.0, 5.0) },
            m.Ejes.Where(e => e.Nombre is "A" or "2").Select(e => (e.Nombre, e.X1, e.Y1, e.X2, e.Y2)));
    }

    [Fact]
    public void Leer_ReconoceLaFormaDeCadaSeccionEnLasUnidadesDelArchivo()
    {
        string[] secciones =
        {
            "MATERIAL \"C\" TYPE \"Concrete\"",
            "MATERIAL \"A\" TYPE \"Steel\"",
            "FRAMESECTION \"R\" MATERIAL \"C\" SHAPE \"Concrete Rectangular\" D 600 B 300",
            "FRAMESECTION \"O\" MATERIAL \"C\" SHAPE \"Concrete Circle\" D 500",
            "FRAMESECTION \"W\" MATERIAL \"A\" FILE \"AISC16.xml\" SHAPE \"W14X30\"",
            "FRAMESECTION \"T\" MATERIAL \"A\" SHAPE \"Steel Tube\" D 200 B 100 TF 8 TW 6",
            "FRAMESECTION \"P\" MATERIAL \"A\" SHAPE \"Steel Pipe\" D 150 T 5",
            "FRAMESECTION \"SD\" MATERIAL \"C\" SHAPE \"SD Section\"",
            "FRAMESECTION \"CT\" MATERIAL \"C\" SHAPE \"Concrete Tee\" D 600 B 900 TF 150 TW 300",
            "SDSECTION \"SD\" SHAPE 1 MATERIAL \"C\" SHAPETYPE \"POLYGON\" NUMCORNERPTS 3",
            "SDSECTION \"SD\" SHAPE 1 POLYCORNER 1 X 0 Y 0",
            "SDSECTION \"SD\" SHAPE 1 POLYCORNER 2 X 600 Y 0",
            "SDSECTION \"SD\" SHAPE 1 POLYCORNER 3 X 0 Y 300",
        };
        var ruta = Path.GetTempFileName();
        // The file declares kN and mm, so every section size is divided by 1000; each LINEASSIGN
        // to C1 on S1 yields its own column entry, in file order, as the seven expected shapes
        // show.
        File.WriteAllLines(ruta, new[] { "UNITS \"KN\" \"MM\" \"C\"", "STORY \"S1\" HEIGHT 3000", "STORY \"Base\" ELEV 0",
            "POINT \"1\" 0 0", "LINE \"C1\" COLUMN \"1\" \"1\" 1" }
            .Concat(secciones).Concat(new[] { "R", "O", "W", "T", "P", "SD", "CT" }.Select(n => "LINEASSIGN \"C1\" \"S1\" SECTION \"" + n + "\"")));
        var s = LectorE2k.Leer(ruta).Columnas.Select(c => c.Seccion).ToList();
        File.Delete(ruta);

        Assert.Equal(new[] { LectorE2k.Forma.Rectangular, LectorE2k.Forma.Circular, LectorE2k.Forma.AceroCatalogo,
            LectorE2k.Forma.AceroTubo, LectorE2k.Forma.AceroTuboRedondo, LectorE2k.Forma.Contorno, LectorE2k.Forma.Contorno }, s.Select(x => x.Forma));
        Assert.Equal(new[] { (0.0, 0.0), (0.6, 0.0), (0.0, 0.3) }, Assert.Single(s[5].Contornos!));
        Assert.Equal((0.6, 0.3), (s[0].D, s[0].B));
        Assert.True(s[1].Circular && s[4].Circular && !s[3].Circular);
        Assert.Equal("W14X30", s[2].Catalogo);
        // Tube walls in mm become metres: TF 8 → 0.008, TW 6 → 0.006.
        Assert.Equal((0.2, 0.1, 0.008, 0.006), (s[3].D, s[3].B, s[3].TF, s[3].TW));
        Assert.Equal(0.005, s[4].TW, 9);
        Assert.True(LectorE2k.EsAcero(s[2].Forma) && !LectorE2k.EsAcero(s[1].Forma));
        // A label matches when the profile name appears in it regardless of case, but not as the
        // prefix of a longer name: W14X300 is no W14X30.
        Assert.True(LectorE2k.EsPerfilEtiquetado("W14x30 acero", "W14X30"));
        Assert.False(LectorE2k.EsPerfilEtiquetado("W14X300", "W14X30"));
    }

    [Fact]
    public void Leer_CuentaLoOmitidoYAvisaDeLaLineaMalFormada()
    {
        var m = LectorE2k.Leer(Archivo);
        // The sample has one skipped LINE NULL record, counted under that key.
        Assert.Equal(1, m.Omitidos["LINE NULL"]);
        var aviso = Assert.Single(m.Avisos);
        // The single warning quotes the malformed POINT "5" line, and reading still yields the
        // four columns.
        Assert.Contains("POINT \"5\"", aviso);
        Assert.Equal(4, m.Columnas.Count);
    }
}
