/*
 * Defines a window that loads its markup on construction, unless InitializeComponent is called
 * with false.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Media;
using Avalonia.Metadata;
using Material.Icons.Avalonia;
using Material.Icons;
using Avalonia.Data;

namespace Obvavia.LinLab3.Views;

public class SnailModeWindow
    : Window
{
    public SnailModeWindow()
    {
        InitializeComponent();
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(
                sp: null,
                obj: this
            );
        }
    }
}
