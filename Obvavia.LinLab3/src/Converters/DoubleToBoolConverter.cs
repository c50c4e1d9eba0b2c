using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Obvavia.LinLab3.Converters;

/// <summary>
/// Gives TrueValue for true and FalseValue otherwise, for a size.
/// </summary>
public class DoubleToBoolConverter : IValueConverter
{
    public double TrueValue { get; set; }
    public double FalseValue { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is true ? TrueValue : FalseValue;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return null;
    }
}
