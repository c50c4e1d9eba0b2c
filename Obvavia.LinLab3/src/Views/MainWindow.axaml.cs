/*
 * Loads the main window's layout from markup and handles global keys: F1 opens help, and Ctrl+F10
 * asks the view model to toggle hiding empty tabs.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Obvavia.LinLab3.ViewModels;

namespace Obvavia.LinLab3.Views;

public class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        KeyDown += MainWindow_KeyDown;
    }


    /// <summary>
    /// Ctrl+F10 needs exactly Control held, so Ctrl+Shift+F10 is ignored.
    /// </summary>
    private void MainWindow_KeyDown(object? sender, KeyEventArgs e)
    {
        //Handle F1
        if (e.Key == Key.F1)
            GlobalWindows.OpenHelp();

        //Handle ctrl + F10
        if (e.Key == Key.F10 && e.KeyModifiers == KeyModifiers.Control)
        {
            // If the data context is unset or another type, the shortcut does nothing.
            if(DataContext is MainWindowViewModel vm)
            {
                vm.ToggleHideEmptyTabs();
            }
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
