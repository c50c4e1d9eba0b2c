/*
 * Code-behind for an Avalonia user control whose constructor builds the controls declared in the
 * paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

using System;

using ReactiveUI;

using Obvavia.LinLab3.ViewModels;

#pragma warning disable CA1416

namespace Obvavia.LinLab3.Views;

public partial class PpeSettingsView : UserControl
{
	public PpeSettingsView()
	{
		InitializeComponent();
	}

	private void ComboBoxItem_ActualThemeVariantChanged(object sender, EventArgs e)
	{
	}

	private void cb1_Checked(object sender, RoutedEventArgs e)
	{
	}
}
