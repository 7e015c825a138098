/*
 * Converts feet to metres and returns a warning only above 9.005 m; for NaN it returns null.
 */
namespace Geometry
{
    internal static class LengthFormatter
    {
        public const double Metros = 9;

        public static string FormatOverLimit(string etiqueta, double pies)
        {
            double metros = pies * 0.3048;
            if (!(metros > 9.005)) return null;
            return string.Format("{0}: {1:0.00} m, mayor que {2} m.", etiqueta, metros, Metros);
        }
    }
}
