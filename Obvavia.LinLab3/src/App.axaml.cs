/*
 * Loads the application's XAML, then applies a light Material theme whose primary and secondary
 * colors come from the ObvaviaPurple and ObvaviaDarkGrey resources, falling back to fixed ARGB
 * colors when either is absent.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Material.Styles;
using Material.Styles.Themes;
using Obvavia.LinLab3.Util;

namespace Obvavia.LinLab3;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();

        Avalonia.Media.Color primaryColor = Avalonia.Media.Color.FromArgb(255, 95, 45, 145);
        Avalonia.Media.Color secondaryColor = Avalonia.Media.Color.FromArgb(255, 138, 138, 138);

        // A null result leaves the matching fallback color in place.
        Avalonia.Media.Color? tempPrimaryColor = ResourceHelper.TryGetResource<Avalonia.Media.Color>("ObvaviaPurple");
        Avalonia.Media.Color? tempSecondaryColor = ResourceHelper.TryGetResource<Avalonia.Media.Color>("ObvaviaDarkGrey");

        if (tempPrimaryColor.HasValue)
            primaryColor = tempPrimaryColor.Value;
        if (tempSecondaryColor.HasValue)
            secondaryColor = tempSecondaryColor.Value;

        ITheme theme = Theme.Create(Theme.Light, primaryColor, secondaryColor);
        // The theme only takes effect once assigned to the Material theme found in the
        // application's styles.
        this.LocateMaterialTheme<MaterialThemeBase>().CurrentTheme = theme;

        base.OnFrameworkInitializationCompleted();
    }
}
