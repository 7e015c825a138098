/*
 * Converts a local time, a time-zone offset in hours, and a latitude and longitude into the sun's
 * altitude and azimuth in degrees. Posicion first moves the time to UTC. It then derives
 * declination and the equation of time from the Julian day, and combines these with latitude and
 * the hour angle. The class keeps no state.
 */
using System;
using System.Runtime.CompilerServices;

namespace MelteLor.Ubicacion
{
    /// <summary>Fórmulas solares de NOAA* (Meeus), con la latitud como entrada.</summary>
    public static class Sol
    {
        /// <summary>AHORA, DIA, Lat, Lon, ZonaHoraria → AlturaSol, AzimutSol.</summary>
        public static (double Altura, double Azimut) Posicion(
            DateTime horaLocal, double zonaHoraria, double lat, double lon)
        {
            // DateTime(AHORA - ZonaHoraria/24)
            var utc = horaLocal.AddHours(-zonaHoraria);
            // DateTime.ToOADate() es fecha serial (como Excel)
            double jd = utc.ToOADate() + 2415018.5;
            // t counts Julian centuries from jd 2451545, and every series below is evaluated in t.
            double t = (jd - 2451545) / 36525;
            double l0 = (280.46646 + t * (36000.76983 + t * 0.0003032)) % 360;
            double m = 357.52911 + t * (35999.05029 - 0.0001537 * t);
            double e = 0.016708634 - t * (4.2037E-05 + 1.267E-07 * t);
            double c = Math.Sin(ToRadians(m)) * (1.914602 - t * (0.004817 + 1.4E-05 * t))
                + Math.Sin(ToRadians(2 * m)) * (0.019993 - 0.000101 * t)
                + Math.Sin(ToRadians(3 * m)) * 0.000289;
            double omega = 125.04 - 1934.136 * t;
            double lambda = l0 + c - 0.00569 - 0.00478 * Math.Sin(ToRadians(omega));
            double epsilon = 23 + (26 + (21.448 - t * (46.815 + t * (0.00059 - t * 0.001813))) / 60) / 60
                + 0.00256 * Math.Cos(ToRadians(omega));
            double declinacion = Math.Asin(Math.Sin(ToRadians(epsilon)) * Math.Sin(ToRadians(lambda)));
            double y = Math.Pow(Math.Tan(ToRadians(epsilon / 2)), 2);
            double eot = 4 * ToDegrees(
                y * Math.Sin(2 * ToRadians(l0))
                - 2 * e * Math.Sin(ToRadians(m))
                + 4 * e * y * Math.Sin(ToRadians(m)) * Math.Cos(2 * ToRadians(l0))
                - 0.5 * y * y * Math.Sin(4 * ToRadians(l0))
                - 1.25 * e * e * Math.Sin(2 * ToRadians(m)));
            // Minutes of true solar time: UTC minutes plus the equation of time plus four minutes
            // per degree of longitude. C# % keeps the sign, so a western longitude can leave this
            // negative.
            double ts = (utc.TimeOfDay.TotalMinutes + eot + 4 * lon) % 1440;
            // Wraps the value into [0, 1440): -30 becomes (-30 + 1440) % 1440 = 1410.
            double ts2 = (ts % 1440 + 1440) % 1440;
            // Hour angle in degrees. Because ts2 is never negative, 720 minutes (solar noon) gives
            // 720 / 4 - 180 = 0.
            double ang = ts2 / 4 < 0 ? ts2 / 4 + 180 : ts2 / 4 - 180;
            // The cosine is clamped to [-1, 1] so rounding cannot push Acos out of its domain. The
            // result, zenit, is in radians and is reused below.
            double zenit = Math.Acos(global::Annotations.ValueHelpers.Clamp(
                Math.Sin(ToRadians(lat)) * Math.Sin(declinacion) + Math.Cos(ToRadians(lat)) * Math.Cos(declinacion) * Math.Cos(ToRadians(ang)),
                -1,
                1));
            double azimut = ToDegrees(Math.Acos(global::Annotations.ValueHelpers.Clamp(
                (Math.Sin(ToRadians(lat)) * Math.Cos(zenit) - Math.Sin(declinacion))
                / (Math.Cos(ToRadians(lat)) * Math.Sin(zenit)),
                -1,
                1)));
            // Folds the Acos angle into a full-circle bearing: an azimut of 90 gives 270 when ang
            // is positive, and (540 - 90) % 360 = 90 otherwise.
            double az = ang > 0 ? (azimut + 180) % 360 : (540 - azimut) % 360;
            return (90 - ToDegrees(zenit), az);
        }

        // RADIANS / DEGREES
        internal static double ToRadians(double deg)
        {
            return deg * Math.PI / 180;
        }

        internal static double ToDegrees(double rad)
        {
            return rad * 180 / Math.PI;
        }
    }
}
