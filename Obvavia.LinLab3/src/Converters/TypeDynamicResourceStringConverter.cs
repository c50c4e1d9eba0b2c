using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Obvavia.LinLab3.Converters;

/// <summary>
/// Shows an enum value as the string resource named "{EnumType}_{Member}"; a value with no such
/// resource shows as that key.
/// </summary>
public class TypeDynamicResourceStringConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null)
        {
            return null;
        }

        return DynamicResource.GetString($"{value.GetType().Name}_{value}");
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return null;
    }
}
