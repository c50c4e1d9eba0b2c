using Avalonia.Controls;

namespace Obvavia.LinLab3.Views
{
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Shown instead of the main window when a device needs new firmware; its view model runs
        /// the update, and closing it opens the main window.
        /// </summary>
        public UpdateWindow()
        {
            InitializeComponent();
        }
    }
}
