/*
 * One worksheet of an Xlsx workbook: rows of cells in order, column widths and frozen panes.
 * BuildSheetXml writes it as a SpreadsheetML worksheet part with inline strings, so the workbook
 * needs no shared-strings part. Numbers are written with the invariant culture; null leaves the
 * cell empty. The writing methods return the sheet so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MelteLor.Comun
{
    /// <summary>Una hoja del libro: filas, anchos de columna y paneles fijos.</summary>
    public sealed class Hoja
    {
        private readonly List<object?[]> _filas = new List<object?[]>();
        /// <summary>
        /// Sorted by column index so the col elements come out in ascending order; setting the same
        /// column twice keeps the last width.
        /// </summary>
        private readonly SortedDictionary<int, double> _anchos = new SortedDictionary<int, double>();
        private int _filasFijas, _columnasFijas;

        public Hoja(string nombre) { Nombre = nombre; }

        public string Nombre { get; }

        public Hoja Titulo(string texto) => Fila(texto);
        public Hoja Encabezado(params object?[] celdas) => Fila(celdas);
        public Hoja Grupo(params object?[] celdas) => Fila(celdas);
        public Hoja Total(params object?[] celdas) => Fila(celdas);
        public Hoja Vacia() => Fila();

        public Hoja Fila(params object?[] celdas)
        {
            // A null array (from Fila((object?[])null)) still adds a row holding one empty cell,
            // and Vacia() adds a row with no cells, so later rows keep their numbers: list index f
            // is always written as row f+1.
            _filas.Add(celdas ?? new object?[] { null });
            return this;
        }

        /// <summary>Ancho de la columna (desde 0) en caracteres.</summary>
        public Hoja Ancho(int columna, double ancho)
        {
            // The column is 0-based and is written as min = max = columna + 1.
            _anchos[columna] = ancho;
            return this;
        }

        /// <summary>Deja fijas las primeras filas y columnas al desplazarse.</summary>
        public Hoja Congelar(int filas, int columnas)
        {
            // Zero on an axis means no split there; zero on both means BuildSheetXml writes no
            // sheetViews element at all.
            _filasFijas = filas;
            _columnasFijas = columnas;
            return this;
        }

        public string BuildSheetXml()
        {
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            sb.Append("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
            if (_filasFijas > 0 || _columnasFijas > 0)
            {
                // The active pane follows which axes are frozen: rows and columns give
                // bottomRight, rows only bottomLeft, columns only topRight.
                string panel = _filasFijas > 0 && _columnasFijas > 0 ? "bottomRight" : _filasFijas > 0 ? "bottomLeft" : "topRight";
                sb.Append("<sheetViews><sheetView workbookViewId=\"0\"><pane");
                if (_columnasFijas > 0) sb.Append(" xSplit=\"").Append(_columnasFijas).Append('"');
                if (_filasFijas > 0) sb.Append(" ySplit=\"").Append(_filasFijas).Append('"');
                // topLeftCell is the first cell past the frozen block: Xlsx.ColumnName of index
                // _columnasFijas in row _filasFijas + 1, so Congelar(2, 1) gives column index 1 in
                // row 3.
                sb.Append(" topLeftCell=\"").Append(Xlsx.ColumnName(_columnasFijas)).Append(_filasFijas + 1)
                  .Append("\" activePane=\"").Append(panel).Append("\" state=\"frozen\"/></sheetView></sheetViews>");
            }
            if (_anchos.Count > 0)
            {
                sb.Append("<cols>");
                foreach (var a in _anchos)
                    sb.Append("<col min=\"").Append(a.Key + 1).Append("\" max=\"").Append(a.Key + 1).Append("\" width=\"")
                      .Append(a.Value.ToString(CultureInfo.InvariantCulture)).Append("\" customWidth=\"1\"/>");
                sb.Append("</cols>");
            }
            sb.Append("<sheetData>");
            for (int f = 0; f < _filas.Count; f++)
            {
                sb.Append("<row r=\"").Append(f + 1).Append("\">");
                for (int c = 0; c < _filas[f].Length; c++)
                {
                    object? v = _filas[f][c];
                    // Null cells produce no c element; the explicit r reference on the others
                    // keeps them in their own columns.
                    if (v == null) continue;
                    string r = Xlsx.ColumnName(c) + (f + 1);
                    switch (v)
                    {
                        case bool b:
                            // Booleans are written as t="b" with 1 or 0.
                            sb.Append("<c r=\"").Append(r).Append("\" t=\"b\"><v>").Append(b ? 1 : 0).Append("</v></c>");
                            break;
                        // Every numeric type is widened to double and written with "R" in the
                        // invariant culture, so it reads back the same.
                        case double or float or decimal or int or long or short or byte or uint or ulong:
                            double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                            // NaN and infinities have no numeric cell form, so they fall through
                            // and become text, as Convert.ToString gives them.
                            if (double.IsNaN(d) || double.IsInfinity(d)) goto default;
                            sb.Append("<c r=\"").Append(r).Append("\"><v>").Append(d.ToString("R", CultureInfo.InvariantCulture)).Append("</v></c>");
                            break;
                        default:
                            // Strings and any other type become inline strings; Escape turns XML
                            // special characters into entities, and xml:space="preserve" keeps
                            // leading and trailing spaces.
                            string texto = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
                            sb.Append("<c r=\"").Append(r).Append("\" t=\"inlineStr\"><is><t xml:space=\"preserve\">")
                              .Append(System.Security.SecurityElement.Escape(texto)).Append("</t></is></c>");
                            break;
                    }
                }
                sb.Append("</row>");
            }
            sb.Append("</sheetData></worksheet>");
            return sb.ToString();
        }
    }
}
