/*
 * Builds a 4 × 3 m room with a 3 m unbounded height, a slab above it at 3 m, an earlier ceiling at
 * 2.6 m and a 2 cm single-layer ceiling type, then fills a Formulario as the ceiling command's
 * form would, with existing ceilings not respected. It calls CieloRasoCommand's private static
 * BuildPatches by reflection and expects no warnings and exactly one patch.
 */
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using MelteLor.Acabados;
using MelteLor.Comun;
using Xunit;

namespace MelteLor.Tests;

/// <summary>
/// The Acabados jobs from the step each command takes after its licence gate and its form.
/// Lengths are in feet, as Revit keeps them.
/// </summary>
public class AcabadosTests
{
    /// <summary>
    /// Both flags are needed: BuildPatches is private and static, and GetMethod returns null
    /// without them.
    /// </summary>
    private const BindingFlags Privado = BindingFlags.NonPublic | BindingFlags.Static;

    /// <summary>
    /// Metres to feet, as Revit stores lengths; e.g. M(3) = 3 / 0.3048 ≈ 9.843 ft.
    /// </summary>
    private static double M(double metros) => metros / 0.3048;

    [Fact]
    public void CieloRaso_SinRespetarTechosExistentesCubreElAmbienteConCielo()
    {
        var doc = new Document();
        var nivel = doc.Add(new Level { Name = "Nivel 1", Elevation = 0 });
        var tipo = doc.Add(new CeilingType { Name = "Cielo raso", CompoundStructure = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Finish1, M(0.02), ElementId.InvalidElementId) });
        XYZ[] v = { XYZ.Zero, new XYZ(M(4), 0, 0), new XYZ(M(4), M(3), 0), new XYZ(0, M(3), 0) };
        var ambiente = doc.Add(new Room { Number = "1", LevelId = nivel.Id, UnboundedHeight = M(3), Caja = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(M(4), M(3), M(3)) } });
        // Side i joins v[i] to v[(i + 1) % 4], so the fourth side closes back to the origin and
        // the loop is closed.
        ambiente.Contorno.Add(Enumerable.Range(0, 4).Select(i => new BoundarySegment(Line.CreateBound(v[i], v[(i + 1) % 4]), ElementId.InvalidElementId, ElementId.InvalidElementId)).ToList());
        // La losa que cubre el ambiente, a 3 m.
        var losa = doc.Add(new Floor { Category = new Category(BuiltInCategory.OST_Floors) });
        losa.Geometria.Add(Solid.Box(new XYZ(0, 0, M(3)), new XYZ(M(4), M(3), M(3.2))));
        // Un cielo anterior en el ambiente, a 2.6 m.
        doc.Add(new Ceiling { TypeId = tipo.Id, LevelId = nivel.Id, Caja = new BoundingBoxXYZ { Min = new XYZ(0, 0, M(2.6)), Max = new XYZ(M(4), M(3), M(2.62)) } });

        var f = new Formulario("Cielo raso", "");
        f.Opcion("Recorte del cielo", "", new[] { "falda", "altura fija" }, 0, false);
        f.Tipo<CeilingType>("Tipo de cielo raso", "Cielo raso", doc);
        f.Numero("Altura", "", 240);
        f.SiNo("Respetar techos existentes", "", false);
        var avisos = new List<string>();
        // The argument order must match BuildPatches' parameters; avisos is passed in so the
        // warnings the method adds can be checked afterwards.
        object?[] args = { f, doc, new List<Room> { ambiente }, new List<Level> { nivel }, avisos, null };
        // The result is read through the non-generic IList, so the test needs no reference to the
        // patch's element type.
        var panos = (System.Collections.IList)typeof(CieloRasoCommand).GetMethod("BuildPatches", Privado)!.Invoke(null, args)!;

        Assert.Empty(avisos);
        Assert.Single(panos);
    }
}
