/*
 * Avalonia user control code-behind whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;
using Obvavia.Motion8;

namespace Obvavia.LinLab3.UserControls
{
    public partial class AngleSettings : UserControl
    {
        public AngleSettings()
        {
            InitializeComponent();
        }
    }
}
