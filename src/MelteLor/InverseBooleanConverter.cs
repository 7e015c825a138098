/*
 * Binding converter that flips a true/false value in both directions.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MelteLor;

public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true gives false; false, null or any non-bool value gives true.
        return !(value is bool b && b);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return !(value is bool b && b);
    }
}
