/*
 * Looks up an application resource by key and returns it only when it is found and is a T;
 * otherwise, including when no Application exists, returns default.
 */
using Avalonia;
using Avalonia.Controls;

namespace Obvavia.LinLab3.Util;

public static class ResourceHelper
{
    public static T? TryGetResource<T>(string key)
    {
        T? resource = default;
        object? unknownResource = null;

        if (Application.Current != null && Application.Current.TryFindResource(key, out unknownResource) && unknownResource != null && unknownResource is T)
        {
            var v = (T)unknownResource;
            resource = v;
        }

        return resource;
    }
}
