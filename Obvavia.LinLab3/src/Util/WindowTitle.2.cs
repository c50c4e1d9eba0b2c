/*
 * Builds a window title from an application resource. The two overloads differ only in the device
 * type they accept. Each looks up the resource key in the current Avalonia application, falls back
 * to the key text itself, and appends the device's Description after a dash when a device is
 * passed.
 */
using Obvavia.Motion2;
using Obvavia.Motion8;
using Avalonia;

namespace Obvavia.LinLab3.Util
{
    public static class WindowTitle
    {
        public static string Get(string windowStringResourceName, Motion8Device device)
        {
            string? applicationName = null;

            if ( (Application.Current != null) && Application.Current.TryFindResource(
                        windowStringResourceName, out object? resource) && (resource != null))
            {
                applicationName = resource.ToString();
            }

            // Covers a missing application, a missing key, a null resource and a null ToString
            // result alike.
            if (applicationName == null)
            {
                applicationName = windowStringResourceName;
            }

            // For example, resource text "Lab" with a device gives "Lab - " plus its Description,
            // while a null device gives just "Lab".
            if (device == null)
            {
                return applicationName;
            }
            else
            {
                return string.Format("{0} - {1}", applicationName, device.Description);
            }
        }

        public static string Get(string windowStringResourceName, Motion2Device device)
        {
            string? applicationName = null;

            if ((Application.Current != null) && Application.Current.TryFindResource(
                        windowStringResourceName, out object? resource) && (resource != null))
            {
                applicationName = resource.ToString();
            }

            if (applicationName == null)
            {
                applicationName = windowStringResourceName;
            }

            if (device == null)
            {
                return applicationName;
            }
            else
            {
                return string.Format("{0} - {1}", applicationName, device.Description);
            }
        }
    }
}
