/*
 * Lee las hojas de un libro .xlsx (un zip con XML): por hoja, su nombre y sus celdas como texto,
 * por fila y columna numeradas desde 1. Los textos compartidos se resuelven; las fórmulas dan su
 * último valor guardado.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace MelteLor.Valorizacion
{
    /// <summary>
    /// Leer opens the package once, resolves shared strings and sheet relationships, then walks
    /// each sheet's cells into a Hoja through Posicion. Celda and Numero only read the finished
    /// Filas and never touch the file.
    /// </summary>
    public static class XlsxLector
    {
        public sealed class Hoja
        {
            public string Nombre { get; init; } = "";
            /// <summary>Filas en orden ascendente; cada una, columna → texto.</summary>
            public SortedDictionary<int, Dictionary<int, string>> Filas { get; } = new();

            /// <summary>
            /// Empty values are never stored, so "" here means the cell is either empty or absent.
            /// </summary>
            public string Celda(int fila, int columna) =>
                Filas.TryGetValue(fila, out var f) && f.TryGetValue(columna, out var v) ? v : "";

            public double? Numero(int fila, int columna)
            {
                string v = Celda(fila, columna).Trim();
                if (v.Length == 0) return null;
                if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
                // The invariant pass rejects group separators, so text such as "1,200" gets a
                // second try under es-PE with thousands allowed. Text that neither culture parses,
                // like "n/a", gives null.
                if (double.TryParse(v, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.GetCultureInfo("es-PE"), out d)) return d;
                return null;
            }
        }

        /// <summary>Todas las hojas del libro, hasta <paramref name="maxFilas"/> filas cada una.</summary>
        public static List<Hoja> Leer(string ruta, int maxFilas)
        {
            XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            XNamespace rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            XNamespace pkg = "http://schemas.openxmlformats.org/package/2006/relationships";
            // The archive stays open until Leer returns, because the local Xml reads every part
            // from it. A part that is not in the archive gives null instead of an exception.
            using var zip = ZipFile.OpenRead(ruta);
            XDocument Xml(string nombre)
            {
                var e = zip.GetEntry(nombre);
                if (e == null) return null;
                using var s = e.Open();
                return XDocument.Load(s);
            }
            // Each si entry joins all the t elements beneath it, so rich-text runs become one
            // string.
            var compartidos = Xml("xl/sharedStrings.xml")?.Root.Elements(ns + "si")
                .Select(si => string.Concat(si.Descendants(ns + "t").Select(t => t.Value))).ToList() ?? new List<string>();
            var destinos = Xml("xl/_rels/workbook.xml.rels")?.Root.Elements(pkg + "Relationship")
                .ToDictionary(r => (string)r.Attribute("Id"), r => (string)r.Attribute("Target")) ?? new Dictionary<string, string>();
            var hojas = new List<Hoja>();
            // Sheets come in workbook order. A sheet whose relationship id has no target, or whose
            // part is not in the archive, is skipped and adds no Hoja.
            foreach (var sh in Xml("xl/workbook.xml").Root.Element(ns + "sheets").Elements(ns + "sheet"))
            {
                if (!destinos.TryGetValue((string)sh.Attribute(rel + "id") ?? "", out string destino)) continue;
                // Targets are relative to xl/ unless they start with a slash:
                // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml", and
                // "/xl/worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml".
                destino = destino.StartsWith("/") ? destino.TrimStart('/') : "xl/" + destino;
                var xml = Xml(destino);
                if (xml == null) continue;
                var hoja = new Hoja { Nombre = (string)sh.Attribute("name") ?? "" };
                foreach (var c in xml.Descendants(ns + "c"))
                {
                    var (fila, col) = Posicion((string)c.Attribute("r") ?? "");
                    // Rows past maxFilas are dropped, but their cells are still scanned. A
                    // reference that Posicion cannot read gives row 0, so it is dropped too.
                    if (fila < 1 || fila > maxFilas) continue;
                    string tipo = (string)c.Attribute("t") ?? "";
                    string valor = tipo == "inlineStr"
                        ? string.Concat(c.Descendants(ns + "t").Select(t => t.Value))
                        : c.Element(ns + "v")?.Value ?? "";
                    // Only t="s" holds an index into the shared strings. An index outside the list
                    // keeps the number as text.
                    if (tipo == "s" && int.TryParse(valor, out int i) && i >= 0 && i < compartidos.Count) valor = compartidos[i];
                    if (valor.Length == 0) continue;
                    // A later cell with the same reference overwrites the earlier value.
                    if (!hoja.Filas.TryGetValue(fila, out var f)) hoja.Filas[fila] = f = new Dictionary<int, string>();
                    f[col] = valor;
                }
                hojas.Add(hoja);
            }
            return hojas;
        }

        /// <summary>"B12" → (12, 2).</summary>
        private static (int, int) Posicion(string r)
        {
            int col = 0, i = 0;
            // Letters are read in base 26 with A = 1, so "AB7" gives 1×26 + 2 = 28 and row 7. A
            // reference with no digits after the letters gives (0, 0).
            for (; i < r.Length && char.IsLetter(r[i]); i++) col = col * 26 + (char.ToUpperInvariant(r[i]) - 'A' + 1);
            return int.TryParse(r.Substring(i), out int fila) ? (fila, col) : (0, 0);
        }
    }
}
