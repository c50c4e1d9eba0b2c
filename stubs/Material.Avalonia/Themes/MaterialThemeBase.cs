// Stand-in for the Material.Avalonia package (Material.Styles.Themes): only the members LinLab 3 calls.
using Avalonia.Media;

namespace Material.Styles.Themes;

/// <summary>
/// A Styles whose CurrentTheme fills the brush resources the views use (MaterialDesignBackground,
/// MaterialDesignPaper, MaterialDesignBody, MaterialDesignDivider, PrimaryHueMidBrush,
/// PrimaryHueMidForegroundBrush, SecondaryHueMidBrush).
/// </summary>
public class MaterialThemeBase : Avalonia.Styling.Styles
{
    private ITheme _CurrentTheme = Theme.Create(Theme.Light, Color.FromRgb(0x67, 0x3A, 0xB7), Color.FromRgb(0x00, 0x96, 0x88));

    public MaterialThemeBase()
    {
        ApplyTheme(_CurrentTheme);
    }

    public ITheme CurrentTheme
    {
        get => _CurrentTheme;
        set
        {
            _CurrentTheme = value ?? throw new ArgumentNullException(nameof(value));
            ApplyTheme(value);
        }
    }

    private void ApplyTheme(ITheme theme)
    {
        Resources["MaterialDesignBackground"] = new SolidColorBrush(theme.BaseTheme.Background);
        Resources["MaterialDesignPaper"] = new SolidColorBrush(theme.BaseTheme.Paper);
        Resources["MaterialDesignBody"] = new SolidColorBrush(theme.BaseTheme.Foreground);
        Resources["MaterialDesignDivider"] = new SolidColorBrush(theme.BaseTheme.Divider);
        Resources["PrimaryHueMidBrush"] = new SolidColorBrush(theme.PrimaryColor);
        Resources["PrimaryHueMidForegroundBrush"] = new SolidColorBrush(Colors.White);
        Resources["SecondaryHueMidBrush"] = new SolidColorBrush(theme.SecondaryColor);
    }
}
