/*
 * Lays out text and ruled tables for a drawing sheet in millimetres, with a per-character width
 * estimate instead of real font metrics. AnchoCaracter feeds AnchoLinea, which feeds MedirTexto,
 * and every measurement and wrap goes through that chain. MedirTabla computes column widths, row
 * heights and wrapped notes into a Medida, and DibujarTabla must then receive that same Medida,
 * tabla and h to emit matching lines and texts. EnCelda fits free text into a Caja, shrinking the
 * height and then truncating, with EnvolverAncho doing width-based wrapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelteLor.Ubicacion
{
    /// <summary>
    /// Composición geométrica de piezas auxiliares de lámina. Mide el texto con un mapa de
    /// anchos por carácter propio de este módulo (<see cref="AnchoCaracter"/>) y envuelve por
    /// palabras. Mide y dibuja tablas con su bloque de notas, y ajusta texto dentro de una caja.
    /// <see cref="MedirTabla"/> mide la MISMA geometría que dibuja <see cref="DibujarTabla"/>.
    /// </summary>
    public static class DiagramaLamina
    {
        #region Constantes y métrica

        /// <summary>Separación mínima de dibujo (mm).</summary>
        public const double Separacion = 8;

        /// <summary>Factor de ancho por carácter, en unidades de altura, con que se calcula la
        /// cuota de caracteres por línea de las notas.</summary>
        public const double FactorAncho = 0.86;

        /// <summary>Interlineado del texto (múltiplo de la altura).</summary>
        public const double Interlineado = 1.65;

        /// <summary>Normalización del mapa de anchos: peso / 0.716 × 1.06.</summary>
        const double AlturaMayuscula = 0.716;
        const double Holgura = 1.06;

        /// <summary>Ancho de un carácter en unidades de altura, según su peso en em: letras
        /// mayúsculas y minúsculas, letras estrechas y anchas, dígitos y signos; la negrita es
        /// algo más ancha y un carácter fuera del mapa pesa 0.62 em.</summary>
        static double AnchoCaracter(char c, bool negrita)
        {
            double peso;
            // Checks run in order and the first match sets the weight; for regular lowercase, 0.54
            // / 0.716 × 1.06 ≈ 0.799 height units, and a space gives 0.28 / 0.716 × 1.06 ≈ 0.415.
            if (char.IsUpper(c)) peso = negrita ? 0.74 : 0.69;
            else if (c == 'I' || c == 'i' || c == 'j' || c == 'l' || c == 'í' || c == 'ï') peso = negrita ? 0.28 : 0.23;
            else if (c == 'M' || c == 'W' || c == 'm' || c == 'w') peso = negrita ? 0.89 : 0.83;
            else if (char.IsLower(c)) peso = negrita ? 0.60 : 0.54;
            else if (char.IsDigit(c)) peso = 0.556;
            else if (c == ' ' || c == '.' || c == ',' || c == ':' || c == ';' || c == '!' || c == '\'' || c == '|') peso = 0.28;
            else if (c == '-' || c == '/' || c == '(' || c == ')' || c == '°' || c == '"') peso = 0.36;
            else if (c == '%' || c == '²' || c == '—') peso = c == '²' ? 0.34 : 0.90;
            else peso = 0.62;
            // Dividing by the capital height and multiplying by the slack factor turns an em
            // weight into a multiple of the text height, which AnchoLinea then scales to mm.
            return peso / AlturaMayuscula * Holgura;
        }

        /// <summary>Ancho de UNA línea en mm con el mapa de caracteres (<see cref="AnchoCaracter"/>).</summary>
        public static double AnchoLinea(string linea, double altura, bool negrita)
        {
            // The result is a plain sum with no kerning, so "ab" in regular weight at 2.5 mm
            // measures 2 × 0.799 × 2.5 ≈ 4.0 mm.
            return linea.Sum(c => AnchoCaracter(c, negrita)) * altura;
        }

        /// <summary>(ancho, alto) del bloque: la línea más larga × líneas × interlineado.</summary>
        public static (double Ancho, double Alto) MedirTexto(string texto, double altura, bool negrita)
        {
            // An empty string still splits into one empty line, so Max never sees an empty
            // sequence; the block is 0 wide and one height tall.
            var lineas = texto.Split('\n');
            double ancho = lineas.Max(l => AnchoLinea(l, altura, negrita));
            // The first line counts its own height and each further line adds height × 1.65; three
            // lines at 2.5 mm give 2.5 + 2 × 4.125 = 10.75 mm, the same for bold or regular.
            double alto = altura + (lineas.Length - 1) * altura * Interlineado;
            return (ancho, alto);
        }

        /// <summary>Inserta '\n' antes de una palabra cuando ésta rebasaría la cuota de
        /// caracteres; una palabra que no cabe entera se rompe por caracteres.</summary>
        public static string Envolver(string texto, int maxCaracteres)
        {
            // Quotas under 4 and texts whose whole length, newlines included, fits the quota come
            // back unchanged.
            if (maxCaracteres < 4 || texto.Length <= maxCaracteres) return texto;
            var builder = new System.Text.StringBuilder();
            foreach (var original in texto.Split('\n'))
            {
                // Existing line breaks are kept: each source line is wrapped on its own and
                // rejoined with '\n'.
                if (builder.Length > 0) builder.Append('\n');
                string linea = "";
                foreach (var palabra in original.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var trozo = palabra;
                    // With a quota of 4, "abcdefghij" emits "abcd" and "efgh" as full lines and
                    // leaves "ij" as the start of the current line; any pending line is flushed
                    // first so word order is kept.
                    while (trozo.Length > maxCaracteres)
                    {
                        if (linea.Length > 0) builder.Append(linea).Append('\n');
                        linea = "";
                        builder.Append(trozo.Substring(0, maxCaracteres)).Append('\n');
                        trozo = trozo.Substring(maxCaracteres);
                    }
                    // The extra 1 counts the joining space, so a word is added only if the line
                    // stays within the quota including that space.
                    if (linea.Length == 0) linea = trozo;
                    else if (linea.Length + 1 + trozo.Length <= maxCaracteres) { linea += " " + trozo; }
                    else { builder.Append(linea).Append('\n'); linea = trozo; }
                }
                // The last open line of every source line is always written, even when empty, so
                // blank source lines survive.
                builder.Append(linea);
            }
            return builder.ToString();
        }

        #endregion

        #region Medición y composición de la TABLA

        /// <summary>
        /// Medida de una tabla a altura <c>h</c> (mm): ancho total y de cada columna, alto del
        /// título, del encabezado, de cada fila y de las notas ya envueltas.
        /// </summary>
        public sealed class Medida
        {
            public double Ancho;
            public double Alto;
            public double AltoTitulo;
            public double AltoEncabezado;
            public double AltoNotas;
            public double[] Columnas = System.Array.Empty<double>();
            public double[] AltoFilas = System.Array.Empty<double>();
            public List<string> Notas = new List<string>();
        }

        /// <summary>
        /// Mide una tabla a la altura <c>h</c>: el ancho de cada columna sale de su contenido
        /// (cabecera y celdas); el bloque de notas suma su altura en la franja inferior. Mide LA
        /// MISMA geometría que dibuja <see cref="DibujarTabla"/>.
        /// </summary>
        public static Medida MedirTabla(Tabla t, double h)
        {
            // The column count is the longest of the header and every row, and at least 1 when
            // there are no rows, so ragged rows get empty trailing columns.
            int nc = Math.Max(t.Encabezados?.Length ?? 0, t.Filas.Count == 0 ? 1
                : t.Filas.Max(f => f.Length));
            var m = new Medida { Columnas = new double[nc] };
            double padX = h * 0.8;
            for (int c = 0; c < nc; c++)
            {
                double ancho = 0;
                if (t.Encabezados != null && c < t.Encabezados.Length)
                    ancho = Math.Max(ancho, MedirTexto(t.Encabezados[c], h, true).Ancho);
                for (int r = 0; r < t.Filas.Count; r++)
                    if (c < t.Filas[r].Length)
                        ancho = Math.Max(ancho,
                            MedirTexto(t.Filas[r][c], h, t.Resaltadas.Contains(r)).Ancho);
                // Each column is its widest content plus 0.8 h of padding on each side; at h =
                // 2.5, text 10 mm wide gives a 14 mm column.
                m.Columnas[c] = ancho + 2 * padX;
            }
            // El título de la tabla debe caber dentro del ancho de la tabla: se ensancha la última
            // columna si hiciera falta.
            double alturaTitulo = ALturaTitulo(h);
            double anchoTitulo = MedirTexto(t.Titulo, alturaTitulo, true).Ancho + 2 * padX;
            double anchoOriginal = m.Columnas.Sum();
            // Only the last column absorbs the shortfall, so the other columns keep their
            // content-based widths.
            if (anchoTitulo > anchoOriginal) m.Columnas[m.Columnas.Length - 1] +=
                anchoTitulo - anchoOriginal;
            m.Ancho = m.Columnas.Sum();
            // The title band is its bold text height at 1.3 h plus 0.6 h above and below, and
            // DibujarTabla places the title 0.6 h from the top to match.
            m.AltoTitulo = MedirTexto(t.Titulo, alturaTitulo, true).Alto + 2 * h * 0.6;
            m.AltoEncabezado = t.Encabezados == null ? 0
                : t.Encabezados.Max(e => AltoCelda(e, h));
            m.AltoFilas = t.Filas.Select(f => f.Max(s => AltoCelda(s, h)))
                .ToArray();

            double hn = EscalaNota(h);
            // The character quota comes from the table width; at width 100 and h = 2.5, the note
            // height is 2 and the quota is floor(100 / 1.72) = 58 characters.
            int maxCar = (int)Math.Floor(m.Ancho / (hn * FactorAncho));
            m.Notas = t.Notas.Select(n => Envolver(n, maxCar)).ToList();
            // Each note takes its wrapped height plus 0.8 of the note height as a gap, and one
            // extra 0.4 is added once when any note exists.
            m.AltoNotas = m.Notas.Sum(n => MedirTexto(n, hn, false).Alto + hn * 0.8);
            if (m.Notas.Count > 0) m.AltoNotas += hn * 0.4;
            m.Alto = m.AltoTitulo + m.AltoEncabezado + m.AltoFilas.Sum() + m.AltoNotas;
            return m;
        }

        /// <summary>Dibuja la tabla medida con <see cref="MedirTabla"/> desde (x, y): marco,
        /// título, divisiones de columnas y filas, celdas y, debajo del marco, las notas.</summary>
        public static void DibujarTabla(Tabla t, Medida m, double x, double y, double h,
            List<Primitiva> salida)
        {
            double padX = h * 0.8;
            // yFin is the bottom of the ruled frame, and the frame excludes the notes, which sit
            // below it at larger y.
            double yFin = y + m.AltoTitulo + m.AltoEncabezado + m.AltoFilas.Sum();
            salida.Add(new Linea(x, y, x + m.Ancho, y, Grosor.Media));
            salida.Add(new Linea(x, yFin, x + m.Ancho, yFin, Grosor.Media));
            salida.Add(new Linea(x, y, x, yFin, Grosor.Media));
            salida.Add(new Linea(x + m.Ancho, y, x + m.Ancho, yFin, Grosor.Media));
            // The title starts inside the left padding and at the same 0.6 h offset that
            // MedirTabla added to the title band.
            salida.Add(new Texto(x + padX, y + h * 0.6, t.Titulo, ALturaTitulo(h), true));

            double yActual = y + m.AltoTitulo;
            salida.Add(new Linea(x, yActual, x + m.Ancho, yActual, Grosor.Media));
            double xColumna = x;
            // Column dividers start under the title band, leaving the title one undivided
            // full-width cell, and no divider is drawn after the last column.
            for (int c = 0; c < m.Columnas.Length - 1; c++)
            {
                xColumna += m.Columnas[c];
                salida.Add(new Linea(xColumna, yActual, xColumna, yFin, Grosor.Fina));
            }

            if (t.Encabezados != null)
            {
                DibujarFila(t.Encabezados, m, x, yActual, m.AltoEncabezado, h, true, salida);
                yActual += m.AltoEncabezado;
                salida.Add(new Linea(x, yActual, x + m.Ancho, yActual, Grosor.Media));
            }
            for (int r = 0; r < t.Filas.Count; r++)
            {
                // Highlighted row indexes switch a row to bold, with the same index test
                // MedirTabla used to widen columns.
                DibujarFila(t.Filas[r], m, x, yActual, m.AltoFilas[r], h, t.Resaltadas.Contains(r), salida);
                yActual += m.AltoFilas[r];
                if (r < t.Filas.Count - 1)
                    salida.Add(new Linea(x, yActual, x + m.Ancho, yActual, Grosor.Fina));
            }

            double hn = EscalaNota(h);
            // Notes advance by the same height-plus-gap step that MedirTabla summed and are placed
            // at the frame's left edge with no padding.
            yActual = yFin + hn * 0.6;
            foreach (var nota in m.Notas)
            {
                salida.Add(new Texto(x, yActual, nota, hn, false));
                yActual += MedirTexto(nota, hn, false).Alto + hn * 0.8;
            }
        }

        /// <summary>Escribe las celdas no vacías de una fila, centradas en vertical.</summary>
        static void DibujarFila(string[] celdas, Medida m, double x, double y, double alto,
            double h, bool negrita, List<Primitiva> salida)
        {
            double padX = h * 0.8;
            double xCelda = x;
            for (int c = 0; c < m.Columnas.Length; c++)
            {
                // Empty or missing cells draw nothing but still advance x, so the next cell stays
                // in its own column.
                if (c < celdas.Length && !string.IsNullOrEmpty(celdas[c]))
                {
                    double altoTexto = MedirTexto(celdas[c], h, negrita).Alto;
                    // Centring offsets by half the spare height; since AltoCelda adds 1.1 h to the
                    // text height, a single-height row leaves 0.55 h above the text.
                    salida.Add(new Texto(xCelda + padX, y + (alto - altoTexto) / 2, celdas[c], h, negrita));
                }
                xCelda += m.Columnas[c];
            }
        }

        /// <summary>Alto de una celda: su texto más el margen vertical.</summary>
        static double AltoCelda(string texto, double h) => MedirTexto(texto, h, false).Alto + 2 * h * 0.55;

        /// <summary>Altura del título (1.3 h) y de las notas (0.8 h) respecto de la altura
        /// base.</summary>
        static double ALturaTitulo(double h) => h * 1.3;
        static double EscalaNota(double h) => h * 0.8;
        #endregion

        #region Caja-celda

        /// <summary>Texto dentro de un compartimento. Se envuelve por palabras
        /// (<see cref="EnvolverAncho"/>) y la altura baja hasta el 60 % si no cabe. Si aún sobran
        /// líneas, se recorta y la última termina en puntos suspensivos. Devuelve null si el
        /// texto está vacío o no queda ancho útil.</summary>
        public static Texto EnCelda(Caja c, string texto, double altura, bool negrita,
            bool centrado, double margen = -1)
        {
            if (string.IsNullOrWhiteSpace(texto)) return null;
            // A negative margin, the default, means 0.6 × altura on each side.
            double m = margen >= 0 ? margen : altura * 0.6;
            double ancho = c.Ancho - 2 * m;
            if (ancho <= 0) return null;

            // 1) Reduce la altura mientras el bloque no quepa en la caja, hasta el 60 %.
            double h = altura;
            var lineas = EnvolverAncho(texto, ancho, h, negrita);
            // The height shrinks 10% per attempt, never below 60%, with at most 8 attempts; from
            // altura 3 the steps are 2.7, 2.43, 2.187, 1.968 and then the 1.8 floor.
            for (int intento = 0; intento < 8; intento++)
            {
                double anchoBloque = h + (lineas.Count - 1) * h * Interlineado;
                bool todasCaben = lineas.All(l => AnchoLinea(l, h, negrita) <= ancho + 1e-9);
                // The text fits when the block height leaves half a text height of room in the box
                // and every wrapped line fits the usable width.
                if (anchoBloque <= c.Alto - h * 0.5 && todasCaben) break;
                if (h <= altura * 0.6 + 1e-9) break;
                h = Math.Max(altura * 0.6, h * 0.9);
                lineas = EnvolverAncho(texto, ancho, h, negrita);
            }

            // 2) Si aún sobran líneas, recorta y marca la última.
            int maxLineas = Math.Max(1, (int)Math.Floor((c.Alto - h * 0.5 - h)
                / (h * Interlineado)) + 1);
            if (lineas.Count > maxLineas)
            {
                lineas = lineas.Take(maxLineas).ToList();
                // Trailing dots, commas and spaces are stripped before the ellipsis so the cut
                // does not show doubled punctuation.
                lineas[lineas.Count - 1] = lineas[lineas.Count - 1].TrimEnd('.', ',', ' ') + "…";
            }

            string probado = string.Join("\n", lineas);
            var (anchoTexto, altoTexto) = MedirTexto(probado, h, negrita);
            // Centred text is never placed closer than the margin to the left edge, even when it
            // is wider than the box.
            double xt = centrado
                ? c.X0 + Math.Max(m, (c.Ancho - anchoTexto) / 2)
                : c.X0 + m;
            double yt = c.Y0 + (c.Alto - altoTexto) / 2;
            return new Texto(xt, yt, probado, h, negrita);
        }

        /// <summary>Envuelve un texto (que puede traer '\n') a un ancho en mm medido con
        /// <see cref="AnchoLinea"/>: la línea cierra en cuanto la siguiente palabra lo rebasa.
        /// Una palabra más larga que el ancho queda sola en su línea, sin corte.</summary>
        public static List<string> EnvolverAncho(string texto, double anchoMm, double altura,
            bool negrita)
        {
            var resultado = new List<string>();
            foreach (var original in texto.Split('\n'))
            {
                string linea = "";
                foreach (var palabra in original.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    string candidata = linea.Length == 0 ? palabra : linea + " " + palabra;
                    // The first word of a line is always accepted, so a word wider than the limit
                    // is never dropped or split.
                    if (linea.Length > 0 && AnchoLinea(candidata, altura, negrita) > anchoMm)
                    { resultado.Add(linea); linea = palabra; }
                    else linea = candidata;
                }
                // Every source line adds at least one entry, so an empty source line becomes an
                // empty string in the result.
                resultado.Add(linea);
            }
            return resultado;
        }
        #endregion
    }
}
