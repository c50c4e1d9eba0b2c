/*
 * Avalonia user control with no logic beyond loading its markup-defined content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Obvavia.LinLab3.UserControls
{
    public partial class HomeSettings : UserControl
    {
        public HomeSettings()
        {
            // Builds the child controls declared in the paired markup file.
            InitializeComponent();
        }
    }
}
