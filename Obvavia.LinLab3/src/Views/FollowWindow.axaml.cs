/*
 * Window code-behind whose layout comes from its paired markup.
 */
using Avalonia.Controls;
using Obvavia.LinLab3.ViewModels;

namespace Obvavia.LinLab3.Views;

public partial class FollowWindow : Window
{
	public FollowWindow()
	{
		// Builds the markup-defined controls; they don't exist before this call.
		InitializeComponent();
	}
}
