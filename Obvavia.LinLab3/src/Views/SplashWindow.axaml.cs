#pragma warning disable SA1636, SA1649, SA1652

namespace Obvavia.LinLab3.Views
{
    using Avalonia.Controls;
    using Avalonia.Markup.Xaml;

    /// <summary>
    /// Interaction logic for SplashWindow.axaml.
    /// </summary>
    public class SplashWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SplashWindow"/> class.
        /// </summary>
        public SplashWindow()
        {
            // Loads the markup that sets the 500x300 borderless, topmost, centred layout and logo;
            // without it none of that applies.
            this.InitializeComponent();
        }

        /// <summary>
        /// Initializes xaml.
        /// </summary>
        /// <param name="loadXaml">Whether the xaml is loaded.</param>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
