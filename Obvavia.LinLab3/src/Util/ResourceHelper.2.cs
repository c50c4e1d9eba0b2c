using Avalonia;
using Avalonia.Media;

namespace Obvavia.LinLab3.Util
{
    public static class ResourceHelper
    {
        /// <summary>
        /// Atempt to get a application resource. If it is not present or found as not T, a default is returned.
        /// </summary>
        /// <typeparam name="T">The type of resource.</typeparam>
        /// <param name="key">The resource key.</param>
        /// <returns>The resource, or a default if not found.</returns>
        public static T? TryGetResource<T>(string key)
        {
            T? resource = default(T);

            if (Application.Current != null)
            {
                if (Application.Current.TryFindResource(key, out object? objRes))
                {
                    // A resource of the wrong type is treated the same as a missing one.
                    if (objRes != null && objRes is T)
                    {
                        T typedRes = (T)objRes;
                        resource = typedRes;
                    }
                }
            }

            return resource;
        }
    }
}
