/*
 * Code-behind for a window that lists stored points in a data grid and moves them to and from CSV
 * files. Grid gestures and edits are passed to the window's view model, which is reached only
 * through DataContext. The grid stays read-only except during an edit that a context-menu item
 * starts; when that edit ends it is locked again. Export picks a save target and writes the view
 * model's points through M2StoredPointsFile. Import loads a chosen file, uploads it to the view
 * model's device, hands the file's name and category dictionaries to the view model and reloads
 * the points. Failures are shown in a modal message box and logged.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;
using Obvavia.LinLab3.Util;
using System;
using System.Collections.Generic;

namespace Obvavia.LinLab3.Views
{
    public partial class M2StoredPointsWindow : Window
    {
        public M2StoredPointsWindow()
        {
            // Loads the window's markup and sets its named controls, so storedPointsDataGrid is
            // only usable after this call.
            InitializeComponent();
        }

        /// <summary>
        /// A double-tap on a grid row asks the view model to go to the selected point; nothing
        /// happens when DataContext is some other type.
        /// </summary>
        private void StoredPointsDataGrid_DoubleTapped(object sender, TappedEventArgs e)
        {
            if (DataContext is ViewModels.M2StoredPointsViewModel viewModel)
            {
                viewModel.DoubleTapGoto();
            }
        }

        /// <summary>
        /// Runs after a cell edit is committed or cancelled. The view model finishes the edit
        /// first, then the grid is locked again, so only the menu item can start the next edit. The
        /// lock is restored even when DataContext is not the view model.
        /// </summary>
        private void DataGrid_CellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
        {
            if (DataContext is ViewModels.M2StoredPointsViewModel viewModel)
            {
                viewModel.EndEdit();
            }
            storedPointsDataGrid.IsReadOnly = true;
        }

        /// <summary>
        /// Unlocks the grid for one edit of the current cell; CellEditEnded locks it again.
        /// </summary>
        private void MenuItem_Click(object? sender, RoutedEventArgs e)
        {
            storedPointsDataGrid.IsReadOnly = false;
            // begun once the context menu has closed, or the menu's closing ends the edit at once
            Avalonia.Threading.Dispatcher.UIThread.Post(() => storedPointsDataGrid.BeginEdit(), Avalonia.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Builds a new file type on each call and is used by both pickers, so save and open both
        /// offer only CSV files.
        /// </summary>
        private Avalonia.Platform.Storage.FilePickerFileType CsvFilePickerFileType() => new Avalonia.Platform.Storage.FilePickerFileType("Comma Seperated Values")
        {
            Patterns = new string[] { "*.csv" },  // Windows extensions
            AppleUniformTypeIdentifiers = new string[] { "public.comma-separated-values-text" },  // Apple UTIs
            MimeTypes = new string[] { "text/csv" }  // MIME types for Linux and others
        };

        /// <summary>
        /// As an async void handler, nothing awaits this method, so the catch below has to handle
        /// any failure from the picker or the file write.
        /// </summary>
        private async void ExportButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is ViewModels.M2StoredPointsViewModel vm)
                {
                    // The top level owns the StorageProvider that supplies the platform file
                    // pickers. Without it the method only logs and returns, and no message box is
                    // shown.
                    var topLevel = GetTopLevel(this);
                    if (topLevel == null)
                    {
                        Serilog.Log.Error("Failed to get top level from the current control.");
                        return;
                    }

                    var provider = topLevel.StorageProvider;
                    var file = await provider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions()
                    {
                        Title = "Save CSV File",
                        FileTypeChoices = new Avalonia.Platform.Storage.FilePickerFileType[] { CsvFilePickerFileType() },
                        SuggestedFileName = "LinLab_M2_Stored_Points_Export.csv"
                    });
                    // A null result means the save dialog was cancelled, so nothing is written.
                    if (file != null)
                    {
                        await M2StoredPointsFile.WriteFile(file, vm);
                    }
                }

            }
            catch(Exception ex)
            {
                string msg = "An error occurred while exporting stored points.";
                var box = MessageBoxManager
                .GetMessageBoxCustom(
                    new MessageBoxCustomParams
                    {
                        ButtonDefinitions = new List<ButtonDefinition> { new ButtonDefinition { Name = "OK" } },
                        ContentTitle = "Upload Error",
                        ContentMessage = msg,
                        Icon = MsBox.Avalonia.Enums.Icon.Error,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        CanResize = true,
                        MaxWidth = 800,
                        MaxHeight = 800,
                        SizeToContent = SizeToContent.WidthAndHeight,
                        ShowInCenter = true,
                        Topmost = true,
                    });

                // The user must close the dialog before the exception is logged on the next line.
                await box.ShowWindowDialogAsync(this);
                Serilog.Log.Error(ex, "Error exporting M2 stored points.");
            }
        }

        /// <summary>
        /// Import order: check for a device, pick a file, load and validate it, then push it to the
        /// device and the view model.
        /// </summary>
        private async void ImportButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is ViewModels.M2StoredPointsViewModel vm)
                {
                    // Checked before the picker opens, so no dialog appears when there is no
                    // device to upload to.
                    if (vm.Device is null)
                    {
                        Serilog.Log.Error("No Motion2Device available to upload stored points.");
                        return;
                    }
                    var topLevel = GetTopLevel(this);
                    if (topLevel == null)
                    {
                        Serilog.Log.Error("Failed to get top level from the current control.");
                        return;
                    }

                    var provider = topLevel.StorageProvider;
                    var file = await provider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions()
                    {
                        Title = "Open CSV File",
                        AllowMultiple = false,
                        FileTypeFilter = new Avalonia.Platform.Storage.FilePickerFileType[] { CsvFilePickerFileType() }
                    });

                    // A cancelled picker returns an empty list. AllowMultiple is false, so at most
                    // the first entry is used.
                    if (file.Count >= 1)
                    {
                        M2StoredPointsFile importedFile = new M2StoredPointsFile();
                        // When Load returns false, the device and view model are left unchanged
                        // and the collected errors are shown instead.
                        if (await importedFile.Load(file[0]))
                        {
                            // The device is written first. Both dictionaries are set before
                            // ReloadPoints, so the reload runs after every part of the import has
                            // been applied.
                            importedFile.Upload(vm.Device);
                            vm.SetNameDictionary(importedFile.GetNameDictionary());
                            vm.SetCategoryDictionary(importedFile.GetCategoryDictionary());
                            vm.ReloadPoints();
                        }
                        else
                        {
                            // Puts each load error on its own line of the message.
                            string msg = string.Join("\n\r", importedFile.Errors);
                            var box = MessageBoxManager
                                .GetMessageBoxCustom(
                                    new MessageBoxCustomParams
                                    {
                                        ButtonDefinitions = new List<ButtonDefinition> { new ButtonDefinition { Name = "OK" } },
                                        ContentTitle = "Upload Error",
                                        ContentMessage = msg,
                                        Icon = MsBox.Avalonia.Enums.Icon.Error,
                                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                        CanResize = true,
                                        MaxWidth = 800,
                                        MaxHeight = 800,
                                        SizeToContent = SizeToContent.WidthAndHeight,
                                        ShowInCenter = true,
                                        Topmost = true,
                                    });

                            await box.ShowWindowDialogAsync(this);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only a generic message is shown here; the exception details go to the log after
                // the dialog closes.
                string msg = "An error occurred while importing stored points.";
                var box = MessageBoxManager
                .GetMessageBoxCustom(
                    new MessageBoxCustomParams
                    {
                        ButtonDefinitions = new List<ButtonDefinition> { new ButtonDefinition { Name = "OK" } },
                        ContentTitle = "Upload Error",
                        ContentMessage = msg,
                        Icon = MsBox.Avalonia.Enums.Icon.Error,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        CanResize = true,
                        MaxWidth = 800,
                        MaxHeight = 800,
                        SizeToContent = SizeToContent.WidthAndHeight,
                        ShowInCenter = true,
                        Topmost = true,
                    });

                await box.ShowWindowDialogAsync(this);
                Serilog.Log.Error(ex, "Error importing M2 stored points.");
            }
        }
    }
}
