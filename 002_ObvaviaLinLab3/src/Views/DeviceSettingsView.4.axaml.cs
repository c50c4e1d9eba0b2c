using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Obvavia.LinLab3.Views;

public partial class DeviceSettingsView : UserControl
{
    /// <summary>
    /// Avalonia calls this public parameterless constructor when it creates the view.
    /// </summary>
    public DeviceSettingsView()
    {
        // Loads the view's XAML layout, so named controls exist only afterwards.
        InitializeComponent();
    }
}
