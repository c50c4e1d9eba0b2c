/*
 * Creates the StepSize user control and loads its XAML layout when it is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Obvavia.LinLab3.UserControls;

public partial class StepSize : UserControl
{
    public StepSize()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
