using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Obvavia.LinLab3.Views;
public partial class DroView : UserControl
{
    /// <summary>
    /// Code-behind only builds its layout; behaviour lives in the bound view model.
    /// </summary>
    public DroView()
    {
        InitializeLayout();
    }
}
