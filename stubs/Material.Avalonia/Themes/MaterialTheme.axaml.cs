// Stand-in for the Material.Avalonia package (Material.Styles.Themes): only the members LinLab 3 calls.
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Material.Styles.Themes;

/// <summary>
/// Used as &lt;themes:MaterialTheme /&gt; in App.axaml's Application.Styles. It includes Avalonia's
/// FluentTheme itself, so the app needs no separate FluentTheme.
/// </summary>
public partial class MaterialTheme : MaterialThemeBase
{
    public MaterialTheme()
    {
        AvaloniaXamlLoader.Load(this);

        // MaterialFilledComboBox (used with StaticResource in H2SettingsView) is simply Fluent's own
        // ComboBox theme under the Material key.
        if (TryGetResource(typeof(ComboBox), null, out object? comboTheme) && comboTheme is ControlTheme theme)
            Resources["MaterialFilledComboBox"] = theme;
    }
}
