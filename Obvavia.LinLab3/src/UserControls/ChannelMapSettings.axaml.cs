/*
 * Avalonia user control that loads its associated XAML markup during construction.
 */
using System.Collections.Immutable;
using Avalonia.Controls;
using Material.Styles.Controls;
using Obvavia.LinLab3.ViewModels;

namespace Obvavia.LinLab3.UserControls;

public class ChannelMapSettings : UserControl
{
    public ChannelMapSettings()
    {
        this.InitializeComponent();
    }
    
    /// <summary>
    /// Passing false skips the load, so the control is left without its markup-defined content.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
