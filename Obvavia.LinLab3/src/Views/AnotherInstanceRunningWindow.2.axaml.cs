/*
 * Code-behind for the window shown when the single-instance lock is already held; it only loads
 * its XAML.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;

namespace Obvavia.LinLab3.Views;

public partial class AnotherInstanceRunningWindow : Window
{
    public AnotherInstanceRunningWindow()
    {
        InitializeComponent();
    }
}
