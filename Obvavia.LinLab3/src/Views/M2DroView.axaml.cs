/*
 * Code-behind for a user control whose layout comes from its paired markup; the class adds no
 * logic beyond building that markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Obvavia.LinLab3.ViewModels;
using AvaloniaStyles = Material.Styles;
using Material.Icons.Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Data.Converters;
using TextBlock = Avalonia.Controls.TextBlock;
using Avalonia;
using Obvavia.LinLab3.Converters;
using Avalonia.Controls.Primitives;
using Obvavia.LinLab3.UserControls;
using Button = Avalonia.Controls.Button;
using System.Reactive.Linq;

namespace Obvavia.LinLab3.Views;

/// <summary>
/// Display DRO values in at most 5 axes.
/// </summary>
public partial class M2DroView : UserControl
{
    public M2DroView()
    {
        // Loads the paired markup so its child controls exist before the control is used.
        InitializeComponent();
    }
}
