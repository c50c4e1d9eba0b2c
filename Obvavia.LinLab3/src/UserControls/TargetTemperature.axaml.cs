/*
 * Creates the TargetTemperature user control and builds its XAML-defined content in the
 * constructor.
 */
using Avalonia.Controls;

namespace Obvavia.LinLab3.UserControls;

public partial class TargetTemperature : UserControl
{
    public TargetTemperature()
    {
        InitializeComponent();
    }
}
