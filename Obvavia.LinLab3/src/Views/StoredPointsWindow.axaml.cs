/*
 * Code-behind for the window that lists a Motion 8 rack's stored points. It keeps the four
 * position columns' visibility and headers in step with the view model's Axis0 to Axis3, turns a
 * double tap into a goto, opens cell editing from a context menu item, and exports or imports the
 * points as CSV through the platform file pickers. Headers are refreshed on every DataContext
 * change and on every "Axis…" property change, posted to the UI thread. An imported file goes
 * through StoredPointsFile; a failed load shows that file's errors, and any exception shows a
 * message and is logged.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Models;
using Obvavia.LinLab3.Util;
using Obvavia.LinLab3.ViewModels;
using Obvavia.Motion8;
using System;
using System.Collections.Generic;

namespace Obvavia.LinLab3.Views
{
    /// <summary>
    /// The Motion 8 stored points: the twin of M2StoredPointsWindow, with one position column per
    /// stored axis, headed by the axis it holds.
    /// </summary>
    public partial class StoredPointsWindow : Window
    {
        public StoredPointsWindow()
        {
            InitializeComponent();
            // Headers are set as soon as a view model arrives, before any axis change is reported.
            DataContextChanged += (s, e) => SetAxisHeaders();
            // the axes come with the rack's first stored-points report, on its polling thread
            DataContextChanged += (s, e) =>
            {
                if (DataContext is StoredPointsViewModel vm)
                    vm.PropertyChanged += (_, a) => { if (a.PropertyName?.StartsWith("Axis") == true) Dispatcher.UIThread.Post(SetAxisHeaders); };
            };
        }

        /// <summary>
        /// Columns 2 to 5 show Position0 to Position3; a column whose axis is not stored is hidden.
        /// </summary>
        private void SetAxisHeaders()
        {
            if (DataContext is StoredPointsViewModel vm)
            {
                var axes = new[] { vm.Axis0, vm.Axis1, vm.Axis2, vm.Axis3 };
                for (int i = 0; i < axes.Length; i++)
                {
                    // Columns 0 and 1 are never touched here; axis i drives column i + 2, so Axis1
                    // sets column 3.
                    var column = storedPointsDataGrid.Columns[i + 2];
                    // A null axis and Axis.None both hide the column.
                    column.IsVisible = axes[i] is Axis axis && axis != Axis.None;
                    // The header text comes from the resource key "Axis_" plus the axis name, and
                    // a hidden column gets an empty header.
                    column.Header = column.IsVisible ? DynamicResource.GetString($"Axis_{axes[i]}") : "";
                }
            }
        }

        private void StoredPointsDataGrid_DoubleTapped(object sender, TappedEventArgs e)
        {
            if (DataContext is StoredPointsViewModel viewModel)
            {
                viewModel.DoubleTapGoto();
            }
        }

        private void DataGrid_CellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
        {
            if (DataContext is StoredPointsViewModel viewModel)
            {
                // The view model finishes its edit before the grid is locked again.
                viewModel.EndEdit();
            }
            // Only the context menu item turns editing back on, so the grid stays read-only
            // between edits.
            storedPointsDataGrid.IsReadOnly = true;
        }

        private void MenuItem_Click(object? sender, RoutedEventArgs e)
        {
            storedPointsDataGrid.IsReadOnly = false;
            // begun once the context menu has closed, or the menu's closing ends the edit at once
            Dispatcher.UIThread.Post(() => storedPointsDataGrid.BeginEdit(), DispatcherPriority.Background);
        }

        private static FilePickerFileType CsvFilePickerFileType() => new("Comma Seperated Values")
        {
            Patterns = new string[] { "*.csv" },
            AppleUniformTypeIdentifiers = new string[] { "public.comma-separated-values-text" },
            MimeTypes = new string[] { "text/csv" }
        };

        private async void ExportButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is StoredPointsViewModel vm)
                {
                    var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions()
                    {
                        Title = "Save CSV File",
                        FileTypeChoices = new FilePickerFileType[] { CsvFilePickerFileType() },
                        SuggestedFileName = "LinLab_Stored_Points_Export.csv"
                    });
                    // The picker returns null when the user cancels, and then nothing is written.
                    if (file != null)
                    {
                        await StoredPointsFile.WriteFile(file, vm);
                    }
                }
            }
            catch (Exception ex)
            {
                // The user sees a fixed message while the exception itself goes only to the log.
                await ShowError("An error occurred while exporting stored points.");
                Serilog.Log.Error(ex, "Error exporting stored points.");
            }
        }

        private async void ImportButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Without a device there is nowhere to upload to, so the click does nothing.
                if (DataContext is StoredPointsViewModel vm && vm.Motion8Device != null)
                {
                    var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions()
                    {
                        Title = "Open CSV File",
                        AllowMultiple = false,
                        FileTypeFilter = new FilePickerFileType[] { CsvFilePickerFileType() }
                    });

                    // An empty list means the picker was cancelled.
                    if (files.Count >= 1)
                    {
                        StoredPointsFile importedFile = new StoredPointsFile();
                        if (await importedFile.Load(files[0]))
                        {
                            // The device gets the points first, then the view model takes the
                            // imported names and reloads its list.
                            importedFile.Upload(vm.Motion8Device);
                            vm.SetNameDictionary(importedFile.GetNameDictionary());
                            vm.ReloadPoints();
                        }
                        else
                        {
                            // A load that fails shows every error the file recorded, one per line.
                            await ShowError(string.Join("\n\r", importedFile.Errors));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await ShowError("An error occurred while importing stored points.");
                Serilog.Log.Error(ex, "Error importing stored points.");
            }
        }

        private async System.Threading.Tasks.Task ShowError(string message)
        {
            // One OK button; the box is centred on this window and kept on top.
            var box = MessageBoxManager.GetMessageBoxCustom(new MessageBoxCustomParams
            {
                ButtonDefinitions = new List<ButtonDefinition> { new ButtonDefinition { Name = "OK" } },
                ContentTitle = "Upload Error",
                ContentMessage = message,
                Icon = MsBox.Avalonia.Enums.Icon.Error,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.WidthAndHeight,
                Topmost = true,
            });
            // Awaited as a dialog owned by this window, so the calling handler resumes only after
            // the box closes.
            await box.ShowWindowDialogAsync(this);
        }
    }
}
