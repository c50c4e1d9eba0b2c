/*
 * Builds a window title from a string resource, adding the device description when a device is
 * given.
 */
using Avalonia;
using Avalonia.Controls;
using Obvavia.Motion2;
using Obvavia.Motion8;

namespace Obvavia.LinLab3.Util
{
    public static class WindowTitle
    {
        /// <summary>
        /// Falls back to the key itself when there is no application, no resource under that key,
        /// or the resource's text is null; for example, key "Main" with no resource and device
        /// description "D1" gives "Main - D1".
        /// </summary>
        public static string Get(string windowStringResourceName, Motion8Device? device)
        {
            string? windowName = null;
            object? windowRaw = null;
            if (Application.Current is not null && Application.Current.TryFindResource(windowStringResourceName, out windowRaw) && windowRaw is not null)
            {
                windowName = windowRaw.ToString();
            }

            if (windowName is null) windowName = windowStringResourceName;

            if (device is null) return windowName;

            return $"{windowName} - {device.Description}";
        }

        /// <summary>
        /// Repeats the steps of the Motion8Device overload for a Motion2Device.
        /// </summary>
        public static string Get(string windowStringResourceName, Motion2Device? device)
        {
            string? windowName = null;
            object? windowRaw = null;
            if (Application.Current is not null && Application.Current.TryFindResource(windowStringResourceName, out windowRaw) && windowRaw is not null)
            {
                windowName = windowRaw.ToString();
            }

            if (windowName is null) windowName = windowStringResourceName;

            if (device is null) return windowName;

            return $"{windowName} - {device.Description}";
        }
    }
}
