/*
 * Formats areas, percentages, decimals, metres, coordinates, degrees and floor counts with the
 * invariant culture, so the decimal separator never depends on machine settings. Most methods
 * share one format string and add a unit suffix. Pisos prints a plain integer when the value is
 * within 1e-9 of a whole number; for instance, 3.0000000001 becomes 3. Otherwise it uses its own
 * format string.
 */
using System;
using System.Globalization;

namespace MelteLor.Ubicacion;

/// <summary>Formatos numéricos con cultura invariante.</summary>
public static class Formato
{
    public static readonly CultureInfo Cultura = CultureInfo.InvariantCulture;
    public static string Area(double m2) => m2.ToString(Resources.Messages.JO(), Cultura) + Resources.Messages.apL();
    public static string AreaNumero(double m2) => m2.ToString(Resources.Messages.JO(), Cultura);
    public static string Porcentaje(double v) => v.ToString(Resources.Messages.JO(), Cultura) + Resources.Messages.aGM();
    public static string Decimal(double v) => v.ToString(Resources.Messages.JO(), Cultura);
    public static string Metros(double v) => v.ToString(Resources.Messages.JO(), Cultura) + Resources.Messages.Rx();
    public static string Coordenada(double v) => v.ToString(Resources.Messages.JO(), Cultura);
    public static string Grados(double v) => v.ToString(Resources.Messages.apl(), Cultura) + Resources.Messages.apM();

    /// <summary>Número de pisos: entero sin decimales y unidad en singular para 1, nunca «1 pisos».</summary>
    public static string Pisos(double v) =>
        (Math.Abs(v - Math.Round(v)) < 1e-9 ? ((int)Math.Round(v)).ToString(Cultura) : v.ToString(Resources.Messages.ic(), Cultura))
        + (Math.Abs(v - 1) < 1e-9 ? Resources.Messages.aPv() : Resources.Messages.apm());
}
