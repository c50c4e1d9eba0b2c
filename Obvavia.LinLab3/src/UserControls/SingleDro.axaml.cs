/*
 * A user control that loads its markup when constructed and exposes two brush properties,
 * defaulting to red and lime green, which styles or bindings can set per instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Obvavia.LinLab3.UserControls;

public class SingleDro : UserControl
{
    /// <summary>
    /// Registered as styled properties so styles and bindings can supply the value; without one,
    /// GetValue returns the registered default.
    /// </summary>
    public static readonly StyledProperty<ISolidColorBrush> InLimitsProperty
        = AvaloniaProperty.Register<SingleDro, ISolidColorBrush>(nameof(InLimits), Brushes.Red);

    public static readonly StyledProperty<ISolidColorBrush> OutLimitsProperty
        = AvaloniaProperty.Register<SingleDro, ISolidColorBrush>(nameof(OutLimits), Brushes.LimeGreen);

    public SingleDro()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public ISolidColorBrush InLimits
    {
        get { return (ISolidColorBrush)GetValue(InLimitsProperty); }
        set { SetValue(InLimitsProperty, value); }
    }

    public ISolidColorBrush OutLimits
    {
        get { return (ISolidColorBrush)GetValue(OutLimitsProperty); }
        set { SetValue(OutLimitsProperty, value); }
    }

    /// <summary>
    /// Passing false skips loading the markup, so the control is left without its declared content.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
