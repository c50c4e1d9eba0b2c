using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace Obvavia.LinLab3.Converters;

/// <summary>
/// A position indicator value in [0, 1] as the star width of the column on its right.
/// </summary>
public class PosIndConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return new GridLength(value is double d ? Math.Clamp(d, 0, 1) : 0, GridUnitType.Star);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return null;
    }
}

/// <summary>
/// A position indicator value in [0, 1] as the star width of the column on its left (1 - value).
/// </summary>
public class PosIndInvConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return new GridLength(1 - (value is double d ? Math.Clamp(d, 0, 1) : 0), GridUnitType.Star);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return null;
    }
}
