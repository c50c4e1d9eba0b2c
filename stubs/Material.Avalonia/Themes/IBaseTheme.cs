// Stand-in for the Material.Avalonia package (Material.Styles.Themes.Base): only the members LinLab 3 calls.
// The program only names this namespace in a using line; this interface is the type of Theme.Light.
using Avalonia.Media;

namespace Material.Styles.Themes.Base;

/// <summary>The plain colours behind a theme (background, cards, text, dividers).</summary>
public interface IBaseTheme
{
    Color Background { get; }
    Color Paper { get; }
    Color Foreground { get; }
    Color Divider { get; }
}
