using Avalonia.Controls;

namespace Obvavia.LinLab3.Views;
public partial class DroView : UserControl
{
}
