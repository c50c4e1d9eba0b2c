// Stand-in for the Material.Avalonia package (Material.Styles.Themes): only the members LinLab 3 calls.
using Avalonia.Media;
using Material.Styles.Themes.Base;

namespace Material.Styles.Themes;

/// <summary>A colour set: a base (light) palette plus the primary and secondary colours.</summary>
public interface ITheme
{
    IBaseTheme BaseTheme { get; }
    Color PrimaryColor { get; }
    Color SecondaryColor { get; }
}

/// <summary>Builds themes; called as Theme.Create(Theme.Light, primary, secondary).</summary>
public class Theme : ITheme
{
    public static IBaseTheme Light { get; } = new LightBaseTheme();

    public IBaseTheme BaseTheme { get; init; } = Light;
    public Color PrimaryColor { get; init; }
    public Color SecondaryColor { get; init; }

    public static ITheme Create(IBaseTheme baseTheme, Color primary, Color secondary)
    {
        return new Theme { BaseTheme = baseTheme, PrimaryColor = primary, SecondaryColor = secondary };
    }

    private class LightBaseTheme : IBaseTheme
    {
        public Color Background => Color.FromRgb(0xFA, 0xFA, 0xFA);
        public Color Paper => Colors.White;
        public Color Foreground => Color.FromArgb(0xDE, 0, 0, 0);
        public Color Divider => Color.FromArgb(0x1F, 0, 0, 0);
    }
}
