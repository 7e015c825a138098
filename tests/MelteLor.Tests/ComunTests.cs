using System.IO.Compression;
using System.Xml.Linq;
using MelteLor.Comun;
using Xunit;

namespace MelteLor.Tests;

public class ComunTests
{
    // ComandoSeguro.Execute ends every path in Avance.Cerrar (a WPF window), and every command's Ejecutar
    // begins at the licence gate, which reads MelteLor.App's tables (their types hold WPF colours): neither
    // Execute's outcome mapping nor ModoPrueba.Correr can run here (DESIGN.md).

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

    [Fact]
    public void Xlsx_DosHojasDelMismoNombreQuedanConNombresDistintos()
    {
        var libro = new Xlsx();
        var primera = libro.Hoja("Resumen");
        var segunda = libro.Hoja("Resumen");
        Assert.NotEqual(primera.Nombre, segunda.Nombre, StringComparer.OrdinalIgnoreCase);   // Excel rejects a workbook with repeated sheet names
    }
}
