using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace Obvavia.LinLab3.Converters;

/// <summary>
/// A row shown (true) takes its share of the height; a row hidden (false) collapses to 0.
/// </summary>
public class GridRowHeightBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is true ? GridLength.Star : new GridLength(0);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return null;
    }
}
