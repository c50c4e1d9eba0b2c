/*
 * Builds Avalonia data-validation exceptions whose messages are looked up by the resource keys
 * NotANumber and MustBePositive.
 */
using Avalonia.Data;
using Avalonia;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Obvavia.LinLab3.Util;

public static class DataValidationHelper
{
    public static DataValidationException NotANumber()
    {
        return new DataValidationException(DynamicResource.GetString("NotANumber"));

    }

    public static DataValidationException MustBePositive()
    {
        return new DataValidationException(DynamicResource.GetString("MustBePositive"));


    }
}
