/*
 * Code-behind for an Avalonia user control that adds no logic beyond loading its markup.
 */
using Avalonia.Controls;

namespace Obvavia.LinLab3.Views;

public partial class FollowCalibrationView : UserControl
{
    public FollowCalibrationView()
    {
        // Builds the controls declared in the paired markup; without this call the view stays
        // empty.
        InitializeComponent();
    }
}
