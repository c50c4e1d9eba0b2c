/*
 * Avalonia user control code-behind whose constructor only loads the control's markup-defined
 * layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Obvavia.LinLab3.AppSettings;

namespace Obvavia.LinLab3.Views
{
    public partial class DeviceSettingsView : UserControl
    {
        public DeviceSettingsView()
        {
            InitializeComponent();
        }
    }
}
