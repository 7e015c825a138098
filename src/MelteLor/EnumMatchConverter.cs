/*
 * Binds one enum property to a group of RadioButtons. Each button passes its member name as the
 * ConverterParameter, and Convert compares names ordinally to set IsChecked.
 */
using System;
using System.Globalization;
using System.Windows.Data;
#nullable disable
namespace MelteLor
{

/// <summary>Convierte una enumeración en bool para casar un RadioButton con su valor.</summary>
public sealed class EnumMatchConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value != null && parameter != null &&
               string.Equals(value.ToString(), parameter.ToString(), StringComparison.Ordinal);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Unchecking returns DoNothing, so a button being cleared cannot overwrite the value set
        // by the newly checked one. Names that do not parse are ignored the same way.
        if (value is bool isChecked && isChecked && parameter != null)
        {
            try { return Enum.Parse(targetType, parameter.ToString()); }
            catch (ArgumentException) { return Binding.DoNothing; }
        }
        return Binding.DoNothing;
    }
}

}
