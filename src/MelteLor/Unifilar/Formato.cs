/*
 * Turns panel and circuit values into the short strings used in diagram labels and table cells.
 * Every format uses the invariant culture, so the output is the same on any machine locale. Each
 * formatter maps a missing, blank or non-positive value to an em dash, so a cell is never left
 * empty. CompararNumeros orders circuit numbers naturally: it compares runs of digits by their
 * value, not one character at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelteLor.Unifilar
{
    /// <summary>
    /// Traduce los valores comunes de los datos de carga a texto para las
    /// celdas. Todo va en formato neutro para que el resultado sea igual sin
    /// importar la cultura del equipo.
    /// </summary>
    internal static class Formato
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // "#,##0" pero separando por punto, no con la coma de la cultura del equipo.
        public static string Miles(double v) =>
            Math.Round(v).ToString("#,##0", Inv).Replace(",", ".");

        // Potencia con su unidad, neutro de cultura.
        public static string Potencia(double? v, string unidad) =>
            v.HasValue ? Miles(v.Value) + " " + unidad : "—";

        // 127 V, 240 V, 480 V …
        public static string Tension(double? v) =>
            v.HasValue && v.Value > 0 ? Math.Round(v.Value).ToString("##0", Inv) + " V" : "—";

        // Polos primero, como se lee en una etiqueta de breaker.
        // Sin amperaje sale "—". Un valor fraccionario se escribe con un decimal.
        public static string Interruptor(int? polos, double? amperios)
        {
            if (!amperios.HasValue || amperios.Value <= 0) return "—";
            // A value within 0.05 of a whole number prints as an integer, so 20.02 gives "20". Any
            // other value keeps one decimal, so 15.5 gives "15.5".
            var a = Math.Abs(amperios.Value - Math.Round(amperios.Value)) < 0.05
                ? Math.Round(amperios.Value).ToString("##0", Inv)
                : amperios.Value.ToString("0.#", Inv);
            // A null pole count fails the lifted comparison, so the "P" prefix is dropped. With 2
            // poles and 20 A the result is "2P 20 A".
            return (polos > 0 ? polos + "P " : "") + a + " A";
        }

        public static string Texto(string s) =>
            string.IsNullOrWhiteSpace(s) ? "—" : s.Trim();

        // Cuando la etiqueta empieza con un número se le antepone el prefijo.
        public static string Etiqueta(string numero)
        {
            string s = (numero ?? "").Trim();
            if (s.Length == 0) return "—";
            // Only the first character is tested, so "12" becomes "1/12" while "A3" stays
            // unchanged.
            return char.IsDigit(s[0]) ? "1/" + s : s;
        }

        public static string Descripcion(DatosCircuito c)
        {
            if (!string.IsNullOrWhiteSpace(c.Descripcion)) return c.Descripcion.Trim();
            // A blank description on a spare circuit prints "(Reserva)" instead of the dash.
            return c.Reserva ? "(Reserva)" : "—";
        }

        // "Polos / Tensión / Salidas" para el detalle que acompaña a cada
        // circuito del diagrama, con cada dato nombrado explícitamente.
        public static string Detalle(DatosCircuito c)
        {
            var p = new List<string>();
            // A null or zero pole count shows "— polos". Zero outlets is still a valid value and
            // prints "0 salidas"; only null or negative counts get the dash.
            p.Add(c.Polos.HasValue && c.Polos > 0
                ? c.Polos + (c.Polos == 1 ? " polo" : " polos") : "— polos");
            p.Add(Tension(c.Tension));
            p.Add(c.Salidas.HasValue && c.Salidas >= 0
                ? c.Salidas + (c.Salidas == 1 ? " salida" : " salidas") : "— salidas");
            return string.Join(" · ", p);
        }

        public static int CompararNumeros(string a, string b)
        {
            a = a ?? ""; b = b ?? "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                bool da = char.IsDigit(a[i]), db = char.IsDigit(b[j]);
                if (da && db)
                {
                    int i0 = i, j0 = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Leading zeros are stripped, so "007" equals "7". After that, the shorter
                    // digit run is the smaller number, and runs of equal length compare ordinally,
                    // which never parses and so cannot overflow. For example "C2" sorts before
                    // "C10".
                    string na = a.Substring(i0, i - i0).TrimStart('0');
                    string nb = b.Substring(j0, j - j0).TrimStart('0');
                    int c = na.Length.CompareTo(nb.Length);
                    if (c != 0) return c;
                    c = string.CompareOrdinal(na, nb);
                    if (c != 0) return c;
                }
                else
                {
                    // Characters other than digits are compared one pair at a time, ignoring case.
                    int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // If every compared part is equal, the string with characters left over sorts after
            // the other, so "C1" comes before "C1A".
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }
}
