/*
 * Converts a UTM point back to geodetic latitude/longitude in degrees on the WGS84 ellipsoid,
 * using closed series with no iteration. The northing gives a footpoint latitude. The easting's
 * offset from the central meridian then corrects both latitude and longitude, and the zone number
 * fixes that meridian.
 */
using MelteLor.Topografia;

namespace MelteLor.Ubicacion
{
    /// <summary>
    /// Inversa WGS84 / Transversal de Mercator: Norte/Este UTM de la zona y
    /// hemisferio del punto a latitud/longitud geodésicas.
    /// </summary>
    public static class UtmInversa
    {
        /// <summary>
        /// Semi-major axis in meters, flattening, and the scale factor on the central meridian.
        /// </summary>
        private const double A = 6378137.0, F = 0.0033528106647474805, K0 = 0.9996;

        /// <summary>Latitud/longitud (grados) del punto UTM de su zona/hemisferio.</summary>
        public static (double Lat, double Lon) ALatLon(PuntoUtm p)
        {
            const double EteRef = 500000.0;                 // falso Este del meridiano central
            const double NteRef = 10000000.0;               // falso Norte del hemisferio sur
            // e2 is the first eccentricity squared and ep2 the second.
            double e2 = 2 * F - F * F, ep2 = e2 / (1 - e2);
            // Southern points carry a false northing, which is removed here so their distance from
            // the equator becomes negative.
            double zonaSigned = p.Sur ? p.Norte - NteRef : p.Norte;
            // mu is the rectifying latitude: the northing divided by the scale factor and by the
            // meridian arc length per radian.
            double mu = zonaSigned / K0
                / (A * (1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256));
            double n = (1 - System.Math.Sqrt(1 - e2)) / (1 + System.Math.Sqrt(1 - e2));
            // phi1, the footpoint latitude whose meridian arc equals the northing, comes from a
            // series in n.
            double phi1 = mu
                + (3 * n / 2 - 27 * System.Math.Pow(n, 3) / 32) * System.Math.Sin(2 * mu)
                + (21 * n * n / 16 - 55 * System.Math.Pow(n, 4) / 32) * System.Math.Sin(4 * mu)
                + (151 * System.Math.Pow(n, 3) / 96) * System.Math.Sin(6 * mu)
                + (1097 * System.Math.Pow(n, 4) / 512) * System.Math.Sin(8 * mu);
            double sin1 = System.Math.Sin(phi1), cos1 = System.Math.Cos(phi1), tan1 = System.Math.Tan(phi1);
            double C1 = ep2 * cos1 * cos1, T1 = tan1 * tan1;
            double N1 = A / System.Math.Sqrt(1 - e2 * sin1 * sin1);
            double R1 = A * (1 - e2) / System.Math.Pow(1 - e2 * sin1 * sin1, 1.5);
            // D is the distance east of the central meridian, scaled by the radius of curvature,
            // and it drives both correction series.
            double D = (p.Este - EteRef) / (N1 * K0);
            double lat = phi1 - (N1 * tan1 / R1) * (D * D / 2
                - (5 + 3 * T1 + 10 * C1 - 4 * C1 * C1 - 9 * ep2) * System.Math.Pow(D, 4) / 24
                + (61 + 90 * T1 + 298 * C1 + 45 * T1 * T1 - 252 * ep2 - 3 * C1 * C1) * System.Math.Pow(D, 6) / 720);
            // The central meridian in degrees is 6·(zone − 1) − 180 + 3, so zone 19 gives −69°.
            double lon = ((p.Zona - 1) * 6 - 180 + 3) * System.Math.PI / 180
                + (D - (1 + 2 * T1 + C1) * System.Math.Pow(D, 3) / 6
                    + (5 - 2 * C1 + 28 * T1 - 3 * C1 * C1 + 8 * ep2 + 24 * T1 * T1) * System.Math.Pow(D, 5) / 120) / cos1;
            return (lat * 180 / System.Math.PI, lon * 180 / System.Math.PI);
        }
    }
}
