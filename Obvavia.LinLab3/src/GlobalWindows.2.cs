/*
 * Keeps one instance each of the settings and follow windows, and opens the help document. Each
 * Show method first tries to reshow the stored window. If that throws InvalidOperationException,
 * the window is treated as unusable: the reference is dropped and a fresh window with a new view
 * model is built, shown and activated. OpenHelp extracts an embedded help resource to a temp file
 * once, caches its path in HelpFile, and asks the operating system to open it.
 */
using System;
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
    #region Fields

    /// <summary>
    /// Path of the extracted help file; null until extraction completes, after which later calls
    /// reopen the same file without rewriting it.
    /// </summary>
    private static string HelpFile;

    #endregion

    #region Properties

    public static SettingsWindow SettingsWindow { get; private set; }

    public static FollowWindow FollowWindow { get; private set; }

    #endregion

    #region Methods

    public static void ShowSettingsWindow()
    {
        // Reshowing the existing window keeps its state; the catch clears the reference so the
        // block below builds a replacement.
        try { SettingsWindow?.Show(); }
        catch (InvalidOperationException) { SettingsWindow = null; }

        if (SettingsWindow is null)
        {
            SettingsWindow = new SettingsWindow { DataContext = new SettingsViewModel() };
        }

        // Calling Activate after Show also brings an already open window to the front.
        SettingsWindow.Show();
        SettingsWindow.Activate();
    }

    public static void ShowFollowWindow()
    {
        try { FollowWindow?.Show(); }
        catch (InvalidOperationException) { FollowWindow = null; }

        if (FollowWindow is null)
        {
            FollowWindow = new FollowWindow { DataContext = new FollowViewModel() };
        }

        FollowWindow.Show();
        FollowWindow.Activate();
    }

    public static void OpenHelp()
    {
        try
        {
            if (HelpFile is null)
            {
                // Windows gets the CHM help and other platforms the PDF. The resource name must
                // match the embedded name exactly, or GetManifestResourceStream returns null and
                // stream?.CopyTo copies nothing.
                var isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

                var directory = Path.Combine(Path.GetTempPath(), "Obvavia", "LinLab 3");

                Stream stream = null;
                var extension = string.Empty;

                if (isWindows)
                {
                    stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Obvavia.LinLab3.Help.Output.CHM.LinLab3.chm");
                    extension = "chm";
                }
                else
                {
                    stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Obvavia.LinLab3.Help.Output.PDF.LinLab 3.pdf");
                    extension = "pdf";
                }

                var names = Assembly.GetExecutingAssembly().GetManifestResourceNames();

                var tempPath = Path.GetTempPath();
                // A new GUID gives each extraction its own name, such as "<guid>.pdf" in the temp
                // folder.
                var fileName = Path.ChangeExtension(Guid.NewGuid().ToString(), extension);
                var outputPath = Path.Combine(tempPath, fileName);

                // A using block accepts a null stream, so this disposes the resource stream only
                // when one was found.
                using (stream)
                {
                    using (var fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                    {
                        stream?.CopyTo(fileStream);
                    }
                }

                HelpFile = outputPath;
            }

            // UseShellExecute = true lets the operating system open the file in the viewer
            // registered for its extension instead of trying to run it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(HelpFile) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            // Any failure in extraction or launch is logged and swallowed, so the caller never
            // receives an exception.
            Log.Error(exception, "Opening help file excepption");
        }
    }

    #endregion
}
