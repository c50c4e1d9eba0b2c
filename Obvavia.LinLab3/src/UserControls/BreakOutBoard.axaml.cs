/*
 * Avalonia user control whose constructor just loads its markup-defined layout via
 * InitializeComponent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Obvavia.LinLab3.UserControls
{
	public partial class BreakOutBoard : UserControl
	{
		public BreakOutBoard()
		{
			InitializeComponent();
		}
	}
}
