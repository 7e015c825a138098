/*
 * Converts between latitude/longitude in degrees and UTM easting/northing, using series expansions
 * of a transverse Mercator projection on the ellipsoid given by SemiejeMayor and E2. DesdeLatLon
 * projects forward. It takes the standard zone from the longitude and the hemisphere from the
 * latitude's sign unless the caller forces either. ALatLon inverts the projection through the
 * footpoint latitude mu. Both share the constants and NormalizarLongitud, which wraps longitudes
 * into -180..180 before any zone or meridian arithmetic. PuntoUtm keeps zone and hemisphere with
 * the coordinates, so the inverse can be called with the same values.
 */
using System;

namespace MelteLor.Topografia;

/// <summary>Punto en UTM.</summary><param name="Este">Este en metros</param><param name="Norte">Norte en metros</param><param name="Zona">Zona UTM 1-60</param><param name="Sur">Norte falso de 10 000 000 m (solo hemisferio sur)</param>
public readonly record struct PuntoUtm(double Este, double Norte, int Zona, bool Sur)
{
    /// <summary>
    /// Zone number followed by one of two resource suffixes, chosen by Sur.
    /// </summary>
    public string ZonaTexto => Zona + (Sur ? Resources.Messages.aBe() : Resources.Messages.aBE());
}

/// <summary>Conversión geodésica ↔ UTM (WGS-84), sin dependencias de Revit.</summary>
public static class Utm
{
    private const double SemiejeMayor = 6378137d;
    private static readonly double E2 = 0.0066943799901413165d;
    /// <summary>
    /// Derived from E2 as E2/(1−E2); the series terms below use both forms.
    /// </summary>
    private static readonly double Ep2 = E2 / (1d - E2);
    private const double K0 = 0.9996d;
    private const double FalsoEste = 500000d;
    private const double FalsoNorteSur = 10000000d;

    /// <summary>Zona UTM estándar (1-60) de una longitud en grados.</summary>
    public static int ZonaDe(double longitud)
    {
        // Six-degree bands counted from -180. Longitude -3.7 gives 176.3/6 = 29.38, floored to 29,
        // plus 1, so zone 30. Longitude 180 wraps to -180 and falls in zone 1.
        int z = (int)Math.Floor((NormalizarLongitud(longitud) + 180d) / 6d) + 1;
        return Math.Max(1, Math.Min(60, z));
    }

    /// <summary>Geodésicas (grados) → UTM. Zona y hemisferio pueden forzarse (proyecto).</summary>
    /// <param name="latitud">Latitud WGS-84 en grados (positivo al norte)</param>
    /// <param name="longitud">Longitud WGS-84 en grados (positivo al este)</param>
    /// <param name="zonaForzada">Zona UTM 1-60; null = la estándar de la longitud</param>
    /// <param name="surForzado">Hemisferio sur; null = latitud negativa</param>
    public static PuntoUtm DesdeLatLon(double latitud, double longitud, int? zonaForzada = null, bool? surForzado = null)
    {
        // Latitudes outside -80..84 degrees throw before any zone or hemisphere is chosen.
        if (latitud < -80d || latitud > 84d) throw new ArgumentOutOfRangeException(Resources.Messages.aBh(), Resources.Messages.aBI());
        int zona = zonaForzada ?? ZonaDe(longitud);
        bool sur = surForzado ?? latitud < 0d;
        double lat = latitud * Math.PI / 180d, lon = NormalizarLongitud(longitud) * Math.PI / 180d;
        // Central meridian of the zone in radians; zone 30 gives (29·6 − 180 + 3) = -3 degrees.
        double meridianoCentral = ((zona - 1) * 6 - 180 + 3) * Math.PI / 180d;
        double sinLat = Math.Sin(lat), cosLat = Math.Cos(lat), tanLat = Math.Tan(lat);
        double N = SemiejeMayor / Math.Sqrt(1d - E2 * sinLat * sinLat);
        double T = tanLat * tanLat, C = Ep2 * cosLat * cosLat, A = cosLat * (lon - meridianoCentral);
        double e2 = E2 * E2, e3 = e2 * E2;
        // Meridian arc length from the equator to lat, as a series in powers of E2 and sines of
        // multiples of lat.
        double M = SemiejeMayor * ((1d - E2 / 4d - 3d * e2 / 64d - 5d * e3 / 256d) * lat
            - (3d * E2 / 8d + 3d * e2 / 32d + 45d * e3 / 1024d) * Math.Sin(2d * lat)
            + (15d * e2 / 256d + 45d * e3 / 1024d) * Math.Sin(4d * lat)
            - (35d * e3 / 3072d) * Math.Sin(6d * lat));
        double a2 = A * A, a3 = a2 * A, a4 = a3 * A, a5 = a4 * A, a6 = a5 * A;
        double este = K0 * N * (A + (1d - T + C) * a3 / 6d + (5d - 18d * T + T * T + 72d * C - 58d * Ep2) * a5 / 120d) + FalsoEste;
        double norte = K0 * (M + N * tanLat * (a2 / 2d + (5d - T + 9d * C + 4d * C * C) * a4 / 24d + (61d - 58d * T + T * T + 600d * C - 330d * Ep2) * a6 / 720d));
        // The false northing is added whenever sur is true, including a forced southern hemisphere
        // for a northern latitude.
        if (sur) norte += FalsoNorteSur;
        return new PuntoUtm(este, norte, zona, sur);
    }

    /// <summary>UTM → geodésicas (grados).</summary>
    public static (double Latitud, double Longitud) ALatLon(double este, double norte, int zona, bool sur)
    {
        // Removes the false easting and, in the south, the false northing, so the inverse works on
        // offsets from the central meridian and the equator.
        double x = este - FalsoEste;
        double y = sur ? norte - FalsoNorteSur : norte;
        double e2 = E2 * E2, e3 = e2 * E2;
        // Rectifying latitude from the arc length, dividing by the same leading coefficient that M
        // uses in DesdeLatLon.
        double m = y / K0 / (SemiejeMayor * (1d - E2 / 4d - 3d * e2 / 64d - 5d * e3 / 256d));
        double n = (1d - Math.Sqrt(1d - E2)) / (1d + Math.Sqrt(1d - E2));
        double mu = m + (3d * n / 2d - 27d * Math.Pow(n, 3) / 32d) * Math.Sin(2d * m)
            + (21d * n * n / 16d - 55d * Math.Pow(n, 4) / 32d) * Math.Sin(4d * m)
            + (151d * Math.Pow(n, 3) / 96d) * Math.Sin(6d * m)
            + (1097d * Math.Pow(n, 4) / 512d) * Math.Sin(8d * m);
        double sinMu = Math.Sin(mu), cosMu = Math.Cos(mu), tanMu = Math.Tan(mu);
        double N = SemiejeMayor / Math.Sqrt(1d - E2 * sinMu * sinMu);
        double T = tanMu * tanMu, C = Ep2 * cosMu * cosMu;
        double R = SemiejeMayor * (1d - E2) / Math.Pow(1d - E2 * sinMu * sinMu, 1.5);
        double d = x / (N * K0);
        double d2 = d * d;
        double lat = mu - (N * tanMu / R) * (d2 / 2d - (5d + 3d * T + 10d * C - 4d * C * C - 9d * Ep2) * d2 * d2 / 24d
            + (61d + 90d * T + 298d * C + 45d * T * T - 252d * Ep2 - 3d * C * C) * d2 * d2 * d2 / 720d);
        double lon = (d - (1d + 2d * T + C) * d2 * d / 6d + (5d - 2d * C + 28d * T - 3d * C * C + 8d * Ep2 + 24d * T * T) * d2 * d2 * d / 120d) / cosMu;
        // Longitude is the zone's central meridian plus the computed offset, wrapped back into
        // -180..180.
        return (lat * 180d / Math.PI, NormalizarLongitud((zona - 1) * 6 - 180 + 3 + lon * 180d / Math.PI));
    }

    /// <summary>Normaliza una longitud a -180..180 grados.</summary>
    private static double NormalizarLongitud(double longitud)
    {
        // C#'s % keeps the sign of the dividend, so a negative remainder is shifted up. For
        // example, -190 gives -10, then 350, and is returned as 170.
        double a = (longitud + 180d) % 360d;
        if (a < 0d) a += 360d;
        return a - 180d;
    }
}
