/*
 * Avalonia window whose content comes from its XAML, loaded once in the constructor.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Obvavia.LinLab3.Views;

public partial class GotoWindow : Window
{
    public GotoWindow()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
