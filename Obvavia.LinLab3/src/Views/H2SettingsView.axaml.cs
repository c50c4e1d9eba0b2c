/*
 * Avalonia user control whose constructor just loads the layout from its paired XAML.
 */
using Avalonia.Controls;
using Obvavia.LinLab3.ViewModels;

namespace Obvavia.LinLab3.Views;

public partial class H2SettingsView : UserControl
{
    public H2SettingsView()
    {
        // Builds the child controls from the markup, so it must run before they are used.
        InitializeComponent();
    }
}
