/*
 * Holds the app's shared windows and opens the settings and follow windows on demand, giving each
 * a view model and the AlwaysOnTop preference. Either window is recreated when showing it fails.
 * The main and settings windows are created when the class is first used; the follow window only
 * on first request. OpenHelp extracts an embedded help document to the temp folder once per
 * process, CHM on Windows and PDF elsewhere, and asks the OS shell to open it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Obvavia.LinLab3.ViewModels;
using Obvavia.LinLab3.Views;
using Serilog;

namespace Obvavia.LinLab3;

public static class GlobalWindows
{
    public static MainWindow MainWindow { get; } = new MainWindow();
    private static SettingsWindow? _SettingsWindow = new SettingsWindow();
    public static SettingsWindow? SettingsWindow => _SettingsWindow;

    public static FollowWindow? FollowWindow { get; private set; }



    public static void ShowSettingsWindow()
    {
        // A closed window throws InvalidOperationException when shown again; the catch swaps in a
        // fresh instance, which then gets a view model below.
        try
        {
            _SettingsWindow?.Show();
        }
        catch (InvalidOperationException)
        {
            _SettingsWindow = new SettingsWindow();
        }

        if (_SettingsWindow?.DataContext == null && _SettingsWindow != null)
        {
            _SettingsWindow.DataContext = new SettingsViewModel();
        }

        _SettingsWindow?.Show();
        _SettingsWindow?.Activate();
        if (_SettingsWindow != null)
            _SettingsWindow.Topmost = GlobalPreferences.Get<bool>("AlwaysOnTop");
    }

    public static void ShowFollowWindow()
    {
        try
        {
             FollowWindow?.Show();
        }
        catch (InvalidOperationException)
        {
            // Clearing the reference makes the next block build a new window with a new
            // FollowViewModel.
            FollowWindow = null;
        }

        if (FollowWindow == null)
        {
            FollowWindow = new FollowWindow();
            FollowWindow.DataContext = new FollowViewModel();
        }

        FollowWindow.Show();
        FollowWindow.Activate();
        FollowWindow.Topmost = GlobalPreferences.Get<bool>("AlwaysOnTop");
    }

    private static string? _HelpFile;

    public static void OpenHelp()
    {
        try
        {
            // The extracted path is cached, so later calls reopen the same file instead of writing
            // another copy.
            if (_HelpFile == null)
            {
                bool isWin = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
                string tmpLoc = Path.Combine(Path.GetTempPath(), "Obvavia", "LinLab 3");
                Stream? stream = null;
                string ext;
                if (isWin)
                {
                    stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Obvavia.LinLab3.Help.Output.CHM.LinLab3.chm");
                    ext = "chm";
                }
                else
                {
                    stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Obvavia.LinLab3.Help.Output.PDF.LinLab 3.pdf");
                    ext = "pdf";
                }

                Assembly.GetExecutingAssembly().GetManifestResourceNames();
                string path = Path.GetTempPath();
                // The file gets a fresh GUID name with the chosen extension, such as <guid>.pdf,
                // directly in the temp folder.
                string filename = Path.ChangeExtension(Guid.NewGuid().ToString(), ext);
                string outputFile = Path.Combine(path, filename);
                using (stream)
                    using (FileStream fileStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
                    {
                        stream?.CopyTo(fileStream);
                    }

                _HelpFile = outputFile;
            }

            // UseShellExecute hands the file to whatever program is associated with its extension;
            // any failure along the way is only logged.
            Process.Start(new ProcessStartInfo(_HelpFile) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Log.Error(e, "Opening help file excepption");
        }
    }
}
