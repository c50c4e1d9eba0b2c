using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using System.CodeDom.Compiler;

namespace Obvavia.LinLab3.UserControls;
public class Objective : UserControl
{
    internal Path HighRear;
    internal Path LowRear;
    internal Path HighFront;
    internal Path LowFront;

    public Objective()
    {
        this.InitializeComponent();
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator", "11.1.0.0")]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        AvaloniaXamlLoader.Load(this);
        HighRear = this.FindNameScope()?.Find<Path>("HighRear");
        LowRear = this.FindNameScope()?.Find<Path>("LowRear");
        HighFront = this.FindNameScope()?.Find<Path>("HighFront");
        LowFront = this.FindNameScope()?.Find<Path>("LowFront");
    }
}
