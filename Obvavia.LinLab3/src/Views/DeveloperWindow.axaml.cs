/*
 * Window code-behind that asks the user for a CSV destination through a save dialog and, when a
 * local path comes back, hands it to the bound view model to start temperature logging.
 */
using System.Collections.Generic;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Obvavia.LinLab3.ViewModels;

namespace Obvavia.LinLab3.Views;

public partial class DeveloperWindow : Window
{
    public DeveloperWindow()
    {
        InitializeComponent();
    }

    private async void TemperatureLog_Click(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the window's DataContext is a DevViewModel.
        if (DataContext is DevViewModel model)
        {
            var saveFile = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save Document As...",
                SuggestedFileName = Path.GetFileName("temperaure-log.csv"),
                FileTypeChoices = new List<FilePickerFileType>
                {
                    new FilePickerFileType("Comma-separated values")
                    {
                        Patterns = new List<string> { "*.csv" }
                    }
                },
                DefaultExtension = "csv"
            });

            // A cancelled dialog gives null, and so does a file with no local path; either way no
            // log starts.
            var destFile = saveFile?.TryGetLocalPath();
            if (destFile != null)
            {
                model.StartTemperatureLog(destFile);
            }
        }
    }
}
