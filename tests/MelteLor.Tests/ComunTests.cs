using System.IO.Compression;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelteLor.Comun;
using Xunit;

namespace MelteLor.Tests;

public class ComunTests
{
    /// <summary>A command whose body returns the given result and message, or throws.</summary>
    private sealed class Comando(Result resultado, string mensaje, Exception? fallo = null) : ComandoSeguro
    {
        protected override Result Ejecutar(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (fallo != null) throw fallo;
            message = mensaje;
            return resultado;
        }
    }

    private static Result Ejecutar(ComandoSeguro comando, ref string mensaje)
        => comando.Execute(new ExternalCommandData(new UIApplication(new Document())), ref mensaje, new ElementSet());

    [Fact]
    public void ComandoSeguro_TraduceElResultadoDelComando()
    {
        string mensaje = "";
        Assert.Equal(Result.Succeeded, Ejecutar(new Comando(Result.Succeeded, ""), ref mensaje));

        // A cancel with a message shows it as a notice and reaches Revit as a plain Cancelled.
        int antes = TaskDialog.Shown.Count;
        Assert.Equal(Result.Cancelled, Ejecutar(new Comando(Result.Cancelled, "Nada seleccionado"), ref mensaje));
        Assert.Equal("", mensaje);
        Assert.Contains(TaskDialog.Shown.Skip(antes), s => s.Contains("Nada seleccionado"));

        // In test mode an exception is not turned into a dialog: it reaches the caller.
        ModoPrueba.Activo = true;
        try { Assert.Throws<InvalidOperationException>(() => Ejecutar(new Comando(Result.Succeeded, "", new InvalidOperationException("roto")), ref mensaje)); }
        finally { ModoPrueba.Activo = false; }
    }

    [Fact]
    public void ModoPrueba_CorreUnComandoPorSuNombreSinVentanas()
    {
        // The licence gate refuses every command that the ribbon has not released; headless, the
        // refusal is registered instead of shown, and Correr hands it back.
        var app = new UIApplication(new Document());
        string salida = ModoPrueba.Correr(app, typeof(MelteLor.Metrados.TablasMetradoCommand).FullName!, "", new List<ElementId>());
        Assert.Equal(global::Resources.Messages.aJM(), salida);
        Assert.False(ModoPrueba.Activo);
    }

    [Fact]
    public void Xlsx_EscribeUnLibroQueSeLeeDeVuelta()
    {
        var libro = new Xlsx();
        libro.Hoja("Resumen").Encabezado("Tipo", "Cantidad").Fila("Ø 1/2\" & <b>", 12.5).Fila(null, 3).Ancho(0, 20).Congelar(1, 0);
        string ruta = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        try
        {
            libro.Guardar(ruta);
            using var zip = ZipFile.OpenRead(ruta);
            XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            var hoja = XDocument.Parse(zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()).Single(t => t.Contains("<worksheet")));
            var filas = hoja.Descendants(x + "row").Select(r => r.Elements(x + "c").Select(c => c.Value).ToList()).ToList();
            Assert.Equal(new[] { "Tipo", "Cantidad" }, filas[0]);
            Assert.Equal("Ø 1/2\" & <b>", filas[1][0]);
            Assert.Equal(12.5, double.Parse(filas[1][1], System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal(new[] { "3" }, filas[2]);
            Assert.Equal("frozen", (string?)hoja.Descendants(x + "pane").Single().Attribute("state"));
        }
        finally { File.Delete(ruta); }
    }
}
