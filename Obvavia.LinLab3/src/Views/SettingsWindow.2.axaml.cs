/*
 * Builds the settings window's content when it is constructed, by loading the window's XAML
 * markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Obvavia.LinLab3.UserControls;

namespace Obvavia.LinLab3.Views
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Avalonia's XAML loader populates this window instance from its markup, so controls exist
        /// after construction.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
