using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace Obvavia.LinLab3.Views;

public partial class DeviceSettingsView : UserControl
{
    /// <summary>
    /// The page's item templates: its string combo boxes, axis-profile list and axis list.
    /// </summary>
    public static readonly FuncDataTemplate<object> StringTemplate = new((_, _) => BuildStringTextBlock());

    public static readonly FuncDataTemplate<object> AxisProfileTemplate = new((_, _) => BuildAxisProfileCard());

    public static readonly FuncDataTemplate<object> AxisTemplate = new((_, _) => BuildAxisCard());

    /// <summary>
    /// Avalonia calls this public parameterless constructor when it creates the view.
    /// </summary>
    public DeviceSettingsView()
    {
        // Loads the view's XAML layout, so named controls exist only afterwards.
        InitializeComponent();
    }
}
