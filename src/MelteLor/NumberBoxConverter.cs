/*
 * Two-way WPF converter between numbers in the view model and TextBox text. It always uses the
 * invariant culture and ignores the culture argument, so the point is the decimal separator.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MelteLor;

/// <summary>
/// Convierte un número de la ViewModel al texto editable de un TextBox y
/// viceversa, en la convención de la aplicación: la coma decimal se acepta
/// como punto.
/// </summary>
public sealed class NumberBoxConverter : IValueConverter
{
    public int Decimals { get; set; } = 2;

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string format = "F" + Math.Max(0, Decimals).ToString(CultureInfo.InvariantCulture);
        // Any value other than double or int, null included, shows as empty text.
        return value switch
        {
            double d => d.ToString(format, CultureInfo.InvariantCulture),
            int i    => i.ToString(CultureInfo.InvariantCulture),
            _        => string.Empty,
        };
    }

    public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // "1,5" becomes "1.5" and parses as 1.5. Text that still fails to parse, such as "1,234.5"
        // turning into "1.234.5", returns Binding.DoNothing, so the source keeps its old value.
        string s = (value as string ?? string.Empty).Trim().Replace(',', '.');
        // Clearing the box leaves the bound value unchanged; it does not write zero.
        if (s.Length == 0) return Binding.DoNothing;

        // Nullable targets are unwrapped so that int? parses like int. Every target other than int
        // is parsed as a double.
        Type target = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (target == typeof(int))
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)
                ? i
                : Binding.DoNothing;
        }

        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            ? parsed
            : Binding.DoNothing;
    }
}
