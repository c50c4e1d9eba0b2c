/*
 * Avalonia window whose content comes from its paired XAML, loaded when the window is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Obvavia.LinLab3.Views
{
    public partial class JogWindow : Window
    {
        #region Constructors

        public JogWindow()
        {
            // Controls declared in the XAML exist only after this load runs.
            InitializeComponent();
        }

        #endregion

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
