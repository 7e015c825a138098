/*
 * Turns the lines of a point file into a LecturaPuntos that holds PuntoTopo values and warnings.
 * Leer drops blank and comment lines and picks the separator with DetectarSeparador from a sample
 * of up to 30 lines. It runs the decimal-comma check on that same sample, then splits each line
 * with Partir and parses it with Numero. Valorar adds warnings once every line is read. Detection
 * and reading share Partir and Numero, so the chosen separator splits lines during reading exactly
 * as it did when it was scored. SinDuplicados is a separate pass over any list of points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelteLor.Topografia
{
    /// <summary>
    /// Transforma el texto de un archivo de puntos (código, Norte, Este, cota y
    /// descripción) en <see cref="PuntoTopo"/>.
    /// </summary>
    /// <remarks>
    /// El separador se detecta analizando las propias líneas del archivo, sin
    /// fiarse de una cabecera: gana el que deja más campos numéricos y más líneas
    /// con el mismo número de columnas.
    /// </remarks>
    public static class LectorPuntos
    {
        /// <summary>Separadores que se prueban, por este orden.</summary>
        private static readonly char[] Candidatos = { ';', '\t', ',', ' ' };

        /// <summary>Lee un punto por línea, en el orden indicado por el usuario.</summary>
        public static LecturaPuntos Leer(IEnumerable<string> lineasArchivo, OrdenColumnas orden)
        {
            var resultado = new LecturaPuntos();

            // Trimming removes surrounding whitespace and a leading byte-order mark, so the first
            // field of the first line can still parse; lines starting with # or // are dropped as
            // comments together with blank lines.
            var lineas = lineasArchivo
                .Select(l => l.Trim().TrimStart('\uFEFF'))
                .Where(l => l.Length > 0 && !l.StartsWith("#") && !l.StartsWith("//"))
                .ToList();

            // Returning here keeps DetectarSeparador from getting an empty list, where
            // GroupBy(...).First() would throw.
            if (lineas.Count == 0)
            {
                resultado.Avisos.Add("El archivo está vacío.");
                return resultado;
            }

            resultado.Separador = DetectarSeparador(lineas);
            // A comma separator rules out decimal commas. Otherwise a single field such as 102,3
            // (digit, comma, digit, no dot) in the first 30 lines switches the whole file to
            // decimal commas.
            resultado.ComaDecimal = resultado.Separador != ','
                && lineas.Take(30).Any(l => TieneComaDecimal(l, resultado.Separador));

            // Automatico behaves like PENZD for the code column and like NEZ for the axis order,
            // so it expects code, Norte, Este, cota; only PENZD and Automatico have a code column,
            // and only NEZ and Automatico put Norte before Este.
            bool primeraEsCodigo = orden == OrdenColumnas.Automatico || orden == OrdenColumnas.PENZD;
            bool primeraEsNorte  = orden == OrdenColumnas.Automatico || orden == OrdenColumnas.NEZ;

            // Four required fields with a code, three without; any further columns become the
            // description.
            int columnasCabecera = (primeraEsCodigo ? 1 : 0) + 3;
            var ignoradas = new List<int>();

            for (int i = 0; i < lineas.Count; i++)
            {
                string[] c = Partir(lineas[i], resultado.Separador);

                // For example, P1;4500123,5;312456,7;102,3;Valla with ';' and decimal comma in
                // Automatico order gives code P1, Norte 4500123.5, Este 312456.7, cota 102.3 and
                // description Valla.
                if (c.Length < columnasCabecera
                    || !Numero(c[primeraEsCodigo ? 1 : 0], resultado.ComaDecimal, out double h1)
                    || !Numero(c[primeraEsCodigo ? 2 : 1], resultado.ComaDecimal, out double h2)
                    || !Numero(c[primeraEsCodigo ? 3 : 2], resultado.ComaDecimal, out double h3))
                {
                    // La primera fila que no se entiende se toma como cabecera; en
                    // las demás se anota y se sigue.
                    if (i == 0 && resultado.Puntos.Count == 0)
                        resultado.TeniaEncabezado = true;
                    else
                        ignoradas.Add(i + 1);
                    continue;
                }

                // Without a code column the code counts accepted points, so rejected lines leave
                // no gaps: the third accepted point gets 3.
                string codigo = primeraEsCodigo ? c[0] : (resultado.Puntos.Count + 1).ToString(CultureInfo.InvariantCulture);
                // Extra columns are joined with single spaces, which also rebuilds a description
                // that the space separator had split into words.
                string descripcion = c.Length > columnasCabecera
                    ? string.Join(" ", c.Skip(columnasCabecera))
                    : "";

                // h1 and h2 are the first two coordinate fields in file order; the axis flag
                // decides which of them is Norte.
                double norte = primeraEsNorte ? h1 : h2;
                double este  = primeraEsNorte ? h2 : h1;

                resultado.Puntos.Add(new PuntoTopo(codigo, norte, este, h3, descripcion));
            }

            // The reported numbers are 1-based positions in the filtered list, so they differ from
            // file line numbers once blank or comment lines were removed; only the first five are
            // listed.
            resultado.LineasIgnoradas = ignoradas.Count;
            if (ignoradas.Count > 0)
                resultado.Avisos.Add($"{ignoradas.Count} líneas no se han entendido y se han ignorado "
                    + $"(la {string.Join(", ", ignoradas.Take(5))}…).");

            Valorar(resultado);

            return resultado;
        }

        /// <summary>
        /// Elige el separador que deja más campos numéricos y más líneas con el
        /// número de columnas más frecuente, siempre que ese número sea al menos
        /// tres.
        /// </summary>
        public static char DetectarSeparador(IReadOnlyList<string> lineas)
        {
            // Only the first 30 lines are scored, the same sample the decimal-comma check uses.
            var muestra = lineas.Take(30).ToList();
            // If no candidate reaches a most frequent count of at least three columns, space is
            // returned.
            char mejor = ' ';
            int mejorPuntuacion = -1;

            foreach (char candidato in Candidatos)
            {
                // Each candidate is tried with commas read as decimal marks, unless the candidate
                // is the comma itself.
                bool comaDecimal = candidato != ',';
                var conteos = muestra.Select(l => Partir(l, candidato)).ToList();

                // On a tie in frequency the stable ordering keeps the column count that appeared
                // first.
                int moda = conteos
                    .GroupBy(c => c.Length)
                    .OrderByDescending(g => g.Count())
                    .First().Key;

                if (moda < 3) continue;

                // For ten lines P1;4500123,5;312456,7;102,3, ';' gives four columns with three
                // numbers each (10·3·10+10 = 310). ',' splits each line into P1;4500123 | 5;312456
                // | 7;102 | 3, where only 3 is numeric (10·1·10+10 = 110), so ';' wins.
                int camposNumericos = conteos.Sum(c => Math.Min(4, c.Count(x => Numero(x, comaDecimal, out _))));
                int lineasConModa = conteos.Count(c => c.Length == moda);

                // Pesan más los campos numéricos (hasta cuatro por línea) que las
                // líneas con el número de columnas más frecuente.
                int puntuacion = camposNumericos * 10 + lineasConModa;
                // Strict greater-than lets a tie keep the earlier candidate in the order ; tab ,
                // space.
                if (puntuacion > mejorPuntuacion)
                {
                    mejorPuntuacion = puntuacion;
                    mejor = candidato;
                }
            }

            return mejor;
        }

        /// <summary>Parte una línea por el separador indicado.</summary>
        public static string[] Partir(string linea, char separador)
        {
            // Space mode treats runs of spaces and tabs as one separator and drops empty fields;
            // other separators keep empty fields, so positions stay aligned with columns, and
            // strip surrounding quotes.
            if (separador == ' ')
                return linea.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            return linea.Split(separador).Select(c => c.Trim().Trim('"')).ToArray();
        }

        /// <summary>Convierte un número, admitiendo coma o punto decimal.</summary>
        public static bool Numero(string texto, bool comaDecimal, out double valor)
        {
            string t = texto.Trim().Trim('"');
            // Every comma becomes a dot before the invariant-culture parse, so 102,3 reads as
            // 102.3; text that parses to NaN is rejected.
            if (comaDecimal) t = t.Replace(',', '.');
            return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out valor)
                && !double.IsNaN(valor);
        }

        /// <summary>
        /// Indica si algún campo de la línea lleva una coma entre dos cifras y
        /// ningún punto.
        /// </summary>
        private static bool TieneComaDecimal(string linea, char separador)
        {
            foreach (string parte in Partir(linea, separador))
            {
                // Only the first comma of each field is checked: 1,5 counts, while ,5 or 5, or
                // 1,5.0 do not.
                int i = parte.IndexOf(',');
                if (i > 0 && i < parte.Length - 1
                    && char.IsDigit(parte[i - 1]) && char.IsDigit(parte[i + 1])
                    && parte.IndexOf('.') < 0)
                    return true;
            }
            return false;
        }

        /// <summary>Anota lo que conviene saber antes de crear los puntos.</summary>
        private static void Valorar(LecturaPuntos r)
        {
            // An empty list gets one warning and returns before the averages, which would throw on
            // an empty sequence.
            if (r.Puntos.Count == 0)
            {
                r.Avisos.Add("No se ha encontrado ningún punto. Compruebe el orden de columnas "
                    + "y si los decimales usan coma o punto.");
                return;
            }

            if (r.Puntos.Count < 3)
                r.Avisos.Add("Hay muy pocos puntos: la malla sale con su separación mínima.");

            // Un Este medio de millones con un Norte medio menor delata columnas cambiadas.
            double mediaNorte = r.Puntos.Average(p => p.Norte);
            // The warning needs both an average Este above one million and an average Norte below
            // it.
            if (r.Puntos.Average(p => p.Este) > 1_000_000 && mediaNorte < 1_000_000)
                r.Avisos.Add("Las coordenadas parecen latitud/longitud (grados), no UTM en metros.");

            // Puntos repetidos al milímetro.
            int repetidos = r.Puntos
                .GroupBy(p => (Math.Round(p.Norte, 3), Math.Round(p.Este, 3)))
                .Count(g => g.Count() > 1);
            // This counts groups of points sharing Norte and Este rounded to three decimals, not
            // the points in them: three copies of one spot count as 1.
            if (repetidos > 0)
                r.Avisos.Add(repetidos.ToString() + " punto(s) repetidos o casi repetidos: "
                    + "cada uno mantiene su altura y crean pliegues artificiales en la malla.");

            // Cotas disparatadas: casi siempre es un componente de más o de menos.
            if (r.CotaMaxima - r.CotaMinima > 2000)
                r.Avisos.Add("La diferencia de cotas supera los 2000 m. Compruebe que el tercer "
                    + "componente es la cota y no otra medida.");
        }

        /// <summary>Quita los puntos repetidos, conservando el primero.</summary>
        public static List<PuntoTopo> SinDuplicados(IEnumerable<PuntoTopo> puntos, double tolerancia = 0.001)
        {
            // The key is each coordinate divided by the tolerance and rounded: with 0.001, a Norte
            // of 4500123.4567 keys as 4500123457. The first point with a key is kept and later
            // ones are dropped, so input order is preserved.
            var vistos = new HashSet<(long, long)>();
            var resultado = new List<PuntoTopo>();

            foreach (var p in puntos)
            {
                var clave = ((long)Math.Round(p.Norte / tolerancia), (long)Math.Round(p.Este / tolerancia));
                if (vistos.Add(clave))
                    resultado.Add(p);
            }

            return resultado;
        }
    }
}
