using System.Collections;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using MelteLor.Documentacion;
using Xunit;

namespace MelteLor.Tests;

/// <summary>
/// The Documentación jobs from the steps each command takes around its licence gate and its form,
/// on stand-in elements. Lengths are in feet, as Revit keeps them.
/// </summary>
public class DocumentacionTests
{
    private const BindingFlags Privado = BindingFlags.NonPublic | BindingFlags.Static;

    private static object Campo(object o, string nombre) =>
        o.GetType().GetField(nombre)?.GetValue(o) ?? o.GetType().GetProperty(nombre)!.GetValue(o)!;

    [Fact]
    public void LaminaEscaleras_LeeUnaEscaleraEnUConSusTramosEnOrdenDeSubida()
    {
        var doc = new Document();
        // Three 0.5 ft risers over 1 ft treads, 4 ft wide, with an underside 0.4 ft below the
        // inner corners: the first run climbs +X, the second comes back along -X from the landing.
        XYZ[] perfil = { new(0, 0, -0.4), new(0, 0, 0.5), new(1, 0, 0.5), new(1, 0, 1), new(2, 0, 1), new(2, 0, 1.5), new(3, 0, 1.5), new(3, 0, 1.1) };
        StairsRun Tramo(Func<XYZ, XYZ> colocar, XYZ desde, XYZ hasta)
        {
            var camino = new CurveLoop();
            camino.Append(Line.CreateBound(desde, hasta));
            return doc.Add(new StairsRun
            {
                Geometry = new GeometryElement(new[] { Solid.Prism(perfil.Select(colocar).ToArray(), new XYZ(0, 4, 0)) }),
                Path = camino,
            });
        }
        var subida = Tramo(p => p, new XYZ(0, 2, 0), new XYZ(3, 2, 1.5));
        // The second run's path is drawn downhill, so the reading reverses its direction.
        var vuelta = Tramo(p => new XYZ(3 - p.X, 5, p.Z + 1.5), new XYZ(0, 7, 3), new XYZ(3, 7, 1.5));
        var escalera = new Stairs();
        escalera.Runs.AddRange(new[] { subida.Id, vuelta.Id });
        doc.Add(escalera);

        var avisos = new List<string>();
        object esc = typeof(LaminaEscalerasCommand).GetMethod("BuildStairData", Privado)!
            .Invoke(null, new object[] { doc, escalera, 1, new Dictionary<ElementId, List<Element>>(), avisos })!;
        var tramos = ((IList)Campo(esc, "Tramos")).Cast<object>().ToList();
        object De(StairsRun r) => tramos.Single(t => Campo(t, "Run") == r);

        Assert.Equal(2, tramos.Count);
        // Numbered in the climb order.
        Assert.Equal((1, 2), ((int)Campo(De(subida), "Numero"), (int)Campo(De(vuelta), "Numero")));
        // The waist is measured square to the sloped underside: 0.4 ft × cos(atan 0.5).
        Assert.Equal(0.8 / Math.Sqrt(5), (double)Campo(De(subida), "Thickness"), 6);
        // The reversed run still spans its 3 ft along its climb.
        Assert.Equal(3.0, (double)Campo(De(vuelta), "Largo"), 6);
        Assert.Empty(avisos);
    }
}
