/*
 * User control whose constructor loads its XAML markup to build its content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Obvavia.LinLab3.ViewModels;
using Obvavia.LinLab3.Converters;

namespace Obvavia.LinLab3.UserControls;

public class M8RackSettings : UserControl
{
    public M8RackSettings()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Passing false skips XAML loading, leaving the control empty.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
    }
}
