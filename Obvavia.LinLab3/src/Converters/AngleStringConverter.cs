/*
 * Turns a double angle into display text such as "At 45°" for Avalonia bindings; ConvertBack
 * returns null.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Obvavia.LinLab3.Converters;

public class AngleStringConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null value or any value that is not a double, even a boxed int, shows as "At 0°".
        if ((value as double?) == null)
        {
            return "At 0°";
        }

        // The 0 format rounds to whole degrees, so 44.6 gives "At 45°".
        return $"At {value:0}°";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return null;
    }
}
