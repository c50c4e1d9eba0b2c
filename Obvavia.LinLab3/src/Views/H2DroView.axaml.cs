/*
 * Avalonia user control whose constructor only loads its XAML markup.
 */
using Avalonia.Controls;

namespace Obvavia.LinLab3.Views;

public partial class H2DroView: UserControl
{
    public H2DroView()
    {
        // Loads the paired markup; without it the control shows nothing.
        InitializeComponent();
    }
}
