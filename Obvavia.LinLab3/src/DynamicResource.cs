using Avalonia;

namespace Obvavia.LinLab3
{
    /// <summary>
    /// Helper class for getting resources that are dynamically set in the C# code rather than pure AXAML
    /// </summary>
    public static class DynamicResource
    {
        /// <summary>
        /// Gets a string resource by name
        /// </summary>
        /// <param name="resourceName">The name of the resource</param>
        /// <returns>The value of the resource</returns>
        public static string GetString(string resourceName)
        {
            // On any lookup failure the resource name itself is returned, so callers never get
            // null and a missing resource shows up as its key.
            string returnString = resourceName;

            object? returnObject;
            // Without a running application there is no resource tree to search.
            if (Avalonia.Application.Current != null &&
                Avalonia.Controls.ResourceNodeExtensions.TryFindResource(Avalonia.Application.Current, resourceName, out returnObject)
                && returnObject != null)
                returnString = returnObject.ToString()!;

            return returnString;
        }
    }
}
