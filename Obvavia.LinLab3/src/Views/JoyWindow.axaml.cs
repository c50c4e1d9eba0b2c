/*
 * Defines an Avalonia window whose constructor loads the XAML markup paired with this class.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Obvavia.LinLab3.Views
{
    public partial class JoyWindow : Avalonia.Controls.Window
    {
        public JoyWindow()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
