/*
 * Parses a typed coordinate pair into latitude and longitude in decimal degrees. Text containing a
 * degree sign goes through the degree-minute-second path; any other text is read as two plain
 * numbers. Both paths end in the same ±90/±180 range check, and a helper reads each number with
 * either comma or dot as the decimal separator.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelteLor.Ubicacion;

/// <summary>
/// Lectura de un punto geográfico: grados decimales con coma o punto, o
/// grados-minutos-segundos con el signo de grado y el punto cardinal (N, S, E,
/// O, W). Con «°», los hemisferios dicen cuál valor es la latitud; sin «°», el
/// primer número es la latitud y el segundo la longitud.
/// </summary>
public static class LatLon
{
    private static readonly Regex Numero = new(
        @"[-+]?\d+(?:[.,]\d+)?", RegexOptions.CultureInvariant);

    private static readonly Regex Gms = new(
        @"(?<d>[-+]?\d+(?:[.,]\d+)?)\s*°\s*(?:(?<m>\d+(?:[.,]\d+)?)\s*[\u2018\u2032'′]?\s*)?(?:(?<s>\d+(?:[.,]\d+)?)\s*[\u201d\u2033""″]?\s*)?(?<h>N|S|E|O|W)?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Convierte el texto en latitud y longitud. Falso si no hay dos valores válidos.</summary>
    public static bool TryLeer(string? texto, out double latitud, out double longitud, out string error)
    {
        latitud = longitud = 0;
        error = "";
        string t = (texto ?? "").Trim();
        if (t.Length == 0) { error = "línea vacía"; return false; }

        if (t.Contains('°'))
        {
            var gms = Gms.Matches(t);
            if (gms.Count != 2) { error = "se necesitan exactamente dos valores (latitud y longitud)"; return false; }

            var valores = new double[2];
            var esLat = new bool[2];
            for (int i = 0; i < 2; i++)
            {
                var g = gms[i];
                double gr = LeerNumero(g.Groups["d"].Value);
                double mi = g.Groups["m"].Success ? LeerNumero(g.Groups["m"].Value) : 0;
                double se = g.Groups["s"].Success ? LeerNumero(g.Groups["s"].Value) : 0;
                // Minutes and seconds are optional and default to zero; for example, 12°30'36"
                // gives 12 + 0.5 + 0.01 = 12.51.
                double v = Math.Abs(gr) + mi / 60 + se / 3600;
                string h = g.Groups["h"].Success ? g.Groups["h"].Value.ToUpperInvariant() : "";
                if (h is "S" or "O" or "W") v = -v;
                // A hyphen leading the degrees forces a negative value.
                if (g.Groups["d"].Value.StartsWith('-')) v = -Math.Abs(v);
                valores[i] = v;
                // N or S marks a latitude, and with no letter only the first value counts as
                // latitude. So 12°30'S 77°W gives -12.5 and -77, while two N/S values are rejected
                // below.
                esLat[i] = h is "N" or "S" || (h == "" && i == 0);
            }
            if (esLat[0] == esLat[1]) { error = "el par no dice cuál es la latitud, y cuál la longitud"; return false; }
            latitud = esLat[0] ? valores[0] : valores[1];
            longitud = esLat[0] ? valores[1] : valores[0];
        }
        else
        {
            // A comma directly followed by digits is read as a decimal separator, so "12,77" is
            // one value and fails the count.
            var ns = Numero.Matches(t);
            if (ns.Count != 2) { error = "se necesitan exactamente dos valores (latitud y longitud)"; return false; }
            latitud = LeerNumero(ns[0].Value);
            longitud = LeerNumero(ns[1].Value);
        }

        if (latitud is < -90 or > 90 || longitud is < -180 or > 180)
        { error = "fuera del intervalo válido (lat ±90, lon ±180)"; return false; }

        return true;
    }

    /// <summary>
    /// Caja aproximada de Latinoamérica: latitud de –56 a 33 y longitud de
    /// –118.5 a –34.
    /// </summary>
    public static bool EnLatinoamerica(double latitud, double longitud) =>
        latitud is >= -56 and <= 33 && longitud is >= -118.5 and <= -34;

    /// <summary>
    /// Commas become dots before an invariant-culture parse, so the result does not depend on the
    /// machine's locale.
    /// </summary>
    private static double LeerNumero(string s) =>
        double.Parse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
}
