// Stand-in for the Material.Avalonia package (Material.Styles): only the members LinLab 3 calls.
using Avalonia;
using Avalonia.Styling;
using Material.Styles.Themes;

namespace Material.Styles;

public static class MaterialThemeExtensions
{
    /// <summary>Finds the first T (e.g. MaterialThemeBase) among the application's styles.</summary>
    public static T LocateMaterialTheme<T>(this Application application) where T : MaterialThemeBase
    {
        T? found = Find<T>(application.Styles);
        return found ?? throw new InvalidOperationException(
            $"No {typeof(T).Name} in Application.Styles; add <themes:MaterialTheme /> to App.axaml.");
    }

    private static T? Find<T>(IEnumerable<IStyle> styles) where T : class
    {
        foreach (IStyle style in styles)
        {
            if (style is T match)
                return match;
            if (style is Avalonia.Styling.Styles children && Find<T>(children) is T inner)
                return inner;
        }
        return null;
    }
}
