/*
 * Length conversions to and from Revit's internal unit, the foot (1 ft = 30.48 cm).
 */
namespace MelteLor.Comun
{
    /// <summary>Conversión de longitudes a pies (la unidad interna de Revit) y de vuelta.</summary>
    public static class Unidades
    {
        public static double Cm(double cm) => cm / 30.48;
        public static double Mm(double mm) => mm / 304.8;
        public static double Metros(double m) => m / 0.3048;
        public static double ACm(double pies) => pies * 30.48;
    }
}
