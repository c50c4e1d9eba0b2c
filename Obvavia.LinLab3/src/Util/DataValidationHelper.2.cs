/*
 * Builds the validation exceptions returned for non-numeric or non-positive input, with messages
 * looked up as localized resources by key.
 */
using Avalonia.Data;

namespace Obvavia.LinLab3.Util
{
    public static class DataValidationHelper
    {
        public static DataValidationException NotANumber()
            => new DataValidationException(DynamicResource.GetString("NotANumber"));

        public static DataValidationException MustBePositive()
            => new DataValidationException(DynamicResource.GetString("MustBePositive"));
    }
}
