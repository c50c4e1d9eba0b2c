/*
 * A window whose content and controls are built from its XAML markup when it is constructed.
 */
using Avalonia.Controls;

namespace Obvavia.LinLab3.Views;
/// <summary>
/// Interaction logic for SettingsWindow.axaml
/// </summary>
public class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
