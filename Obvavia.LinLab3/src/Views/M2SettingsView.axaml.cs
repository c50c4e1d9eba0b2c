/*
 * Avalonia user control whose constructor loads its content from the paired AXAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Obvavia.LinLab3.Views;

public partial class M2SettingsView : UserControl
{
    public M2SettingsView()
    {
        InitializeComponent();
    }
}
