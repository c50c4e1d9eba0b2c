/*
 * Builds this user control's visual tree by loading its associated XAML through the Avalonia
 * loader during construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Obvavia.LinLab3.Resources;
using Obvavia.LinLab3.Services;
using Obvavia.LinLab3.ViewModels;

namespace Obvavia.LinLab3.Views;

public partial class M2SettingsView : UserControl
{
    public M2SettingsView()
    {
        InitializeComponent(true);
    }

    /// <summary>
    /// Passing false skips loading, leaving the control without its XAML-defined content.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
