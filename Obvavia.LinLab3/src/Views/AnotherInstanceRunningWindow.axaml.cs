/*
 * Code-behind that only loads the window's XAML-defined layout at construction.
 */
using Avalonia.Controls;

namespace Obvavia.LinLab3.Views
{
    public partial class AnotherInstanceRunningWindow : Window
    {
        public AnotherInstanceRunningWindow()
        {
            InitializeComponent();
        }
    }
}
