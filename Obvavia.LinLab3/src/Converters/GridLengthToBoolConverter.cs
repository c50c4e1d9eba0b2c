using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace Obvavia.LinLab3.Converters;

/// <summary>
/// Gives TrueValue for true and FalseValue otherwise, for a row height or column width.
/// </summary>
public class GridLengthToBoolConverter : IValueConverter
{
    public GridLength TrueValue { get; set; } = GridLength.Star;
    public GridLength FalseValue { get; set; } = new GridLength(0);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is true ? TrueValue : FalseValue;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return null;
    }
}
