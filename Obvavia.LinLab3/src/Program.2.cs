/*
 * Starts the application. Main takes a single-instance file lock, sets up Serilog file and debug
 * logging, and installs global exception hooks. It then starts Avalonia with AppMain as the
 * startup callback. AppMain shows a splash, then either shows the another-instance notice or scans
 * for devices and opens the update or main window. Closing the main or notice window ends the
 * process: devices are disposed, logs flushed, the token that keeps app.Run alive is cancelled and
 * Environment.Exit is called.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.ReactiveUI;
using ReactiveUI;
using Obvavia.LinLab3.ViewModels;
using Obvavia.LinLab3.Views;
using SerilogTraceListener;
using ObvaviaLibrary.Helpers;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Compact;

namespace Obvavia.LinLab3;

class Program
{
    #region Fields

    /// <summary>
    /// True when LockInstance could not open the lock file. It is set before logging exists, so the
    /// error is logged once the logger is built.
    /// </summary>
    private static bool _AnotherInstanceRunning;
    /// <summary>
    /// Measures time from the start of Main until the splash window is shown.
    /// </summary>
    private static Stopwatch _Stopwatch;
    /// <summary>
    /// Token passed to app.Run; cancelling it ends the UI loop.
    /// </summary>
    private static CancellationTokenSource _MainCancellationTokenSource;
    /// <summary>
    /// Held open with FileShare.None for the life of the process; disposing it releases the lock.
    /// </summary>
    private static FileStream _LockFile;

    #endregion

    #region Methods

    [STAThread]
    public static void Main(string[] args)
    {
        // The lock is tried first so AppMain later knows which window to open.
        _AnotherInstanceRunning = !LockInstance();

        _Stopwatch = new Stopwatch();
        _Stopwatch.Start();

        // Gives each run its own file, named like ll3-log_(yyyy_MM_dd)_(HH_mm_ss).log.
        var date = DateTime.Now.ToString("(yyyy_MM_dd)_(HH_mm_ss)");
        var fileName = $"ll3-log_{date}.log";
        var filePath = Path.Combine(GetLogDirectory(), fileName);

        // Both sinks record every level from Verbose up, and the file sink keeps at most 31 log
        // files.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(
                new RenderedCompactJsonFormatter(),
                filePath,
                LogEventLevel.Verbose,
                retainedFileCountLimit: 31,
                fileSizeLimitBytes: 1073741824 ) //1gig
            .WriteTo.Debug(
                LogEventLevel.Verbose,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        if (_AnotherInstanceRunning) { Log.Error("Another instance of LinLab 3 already running"); }

        try
        {
            // Creates the preference store and its defaults before any window reads them.
            GlobalPreferences.Start();

            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            LogApplicationInformation();

            RxApp.DefaultExceptionHandler = new LogObservableExceptionHandler();

            var listener = new SerilogTraceListener.SerilogTraceListener();
            // Forwards System.Diagnostics.Trace output, including Avalonia's own LogToTrace
            // output, into Serilog.
            Trace.Listeners.Add(listener);

            // AppMain runs the UI loop itself through app.Run, so this call returns only after
            // that loop ends.
            BuildAvaloniaApp().Start(AppMain, args);
        }
        catch(Exception exception)
        {
            _LockFile?.Dispose();

            Log.Fatal(exception, "Main catch");
        }
        finally
        {
            _LockFile?.Dispose();

            Log.CloseAndFlush();
        }
    }

    private static void AppMain(Application app, string[] args)
    {
        var splashWindow = new SplashWindow();
        splashWindow.Show();

        // The stopwatch stops once the splash is visible, so the logged figure is startup time up
        // to the splash.
        _Stopwatch.Stop();
        Log.Information("Splash Screen - {@SplashScreen}", _Stopwatch.ElapsedMilliseconds);

        // Created before any window opens, because both closing handlers rely on it to stop
        // app.Run.
        _MainCancellationTokenSource = new CancellationTokenSource();

        if (_AnotherInstanceRunning)
        {
            OpenAnotherInstanceRunning();
        }
        else
        {
            // Device discovery runs while the splash is visible, and UpdateRequired is read only
            // after both searches finish.
            GlobalDevices.FindAllMotion8();
            GlobalDevices.FindAllLegacy();

            FollowController.Initialize();

            splashWindow.Close();

            if (GlobalDevices.UpdateRequired) { OpenUpdateWindow(); }
            else { OpenMainWindow(); }
        }

        app.Run(_MainCancellationTokenSource.Token);
    }

    private static void OpenAnotherInstanceRunning()
    {
        var anotherInstanceRunningWindow = new AnotherInstanceRunningWindow();
        // Closing this notice shuts the application down through the same handler as the main
        // window.
        anotherInstanceRunningWindow.Closing += MainWindow_Closing;
        anotherInstanceRunningWindow.Show();
    }

    private static void OpenMainWindow()
    {
        var mainWindowViewModel = new MainWindowViewModel();

        var mainWindow = GlobalWindows.MainWindow;
        mainWindow.Closing += MainWindow_Closing;
        mainWindow.DataContext = mainWindowViewModel;
        mainWindow.Show();
    }

    private static void OpenUpdateWindow()
    {
        var updateWindowViewModel = new UpdateViewModel();
        var updateWindow = new UpdateWindow { DataContext = updateWindowViewModel };
        // Closing the update window leads to the main window rather than to shutdown.
        updateWindow.Closing += UpdateWindow_Closing;
        updateWindow.Show();
    }

    /// <summary>
    /// Blocks the UI thread for 2000 ms, then opens the main window.
    /// </summary>
    private static void UpdateWindow_Closing(object sender, CancelEventArgs e)
    {
        Thread.Sleep(2000);

        OpenMainWindow();
    }

    /// <summary>
    /// Devices are released and logs flushed before the loop is cancelled. After a 100 ms pause,
    /// Environment.Exit(0) terminates the process, so nothing after this point is relied on for
    /// cleanup.
    /// </summary>
    private static void MainWindow_Closing(object sender, CancelEventArgs e)
    {
        GlobalDevices.Dispose();

        Log.CloseAndFlush();

        _MainCancellationTokenSource?.Cancel();

        Thread.Sleep(100);

        Environment.Exit(0);
    }

    /// <summary>
    /// Exceptions from faulted tasks that nothing awaited are logged at Fatal level but not
    /// rethrown.
    /// </summary>
    private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Fatal(e.Exception, "Task Scheduler Unobserved Task Exception");
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .LogToTrace()
        .UseReactiveUI();

    /// <summary>
    /// Writes assembly, runtime and OS details at Information level to help diagnose a log. The
    /// assembly lines are skipped when GetEntryAssembly returns null.
    /// </summary>
    private static void LogApplicationInformation()
    {
        var entry = Assembly.GetEntryAssembly();

        if (entry != null)
        {
            Log.Information("Assembly - {@Assembly}", entry.FullName);

            foreach (var assemblyName in entry.GetReferencedAssemblies())
            {
                Log.Information("Referenced Assembly - {@Assembly}", assemblyName.FullName);
            }
        }

        Log.Information("Framework - {@Framework}", RuntimeInformation.FrameworkDescription);

        Log.Information("OS - {@OS}", RuntimeInformation.OSDescription);
        Log.Information("OS Arcitecture - {@OSArcitecture}", RuntimeInformation.OSArchitecture);
        Log.Information("Process Arcitecture - {@ProcessArcitecture}", RuntimeInformation.ProcessArchitecture);

        Log.Information("Runtime Identifier - {@RuntimeIdentifier}", RuntimeInformation.RuntimeIdentifier);

        Log.Information("Process Path - {@ProcessPath}", Path.GetDirectoryName(Environment.ProcessPath));

        Log.Information("Native Dll Search Directory - {@NativeDllDirectory}",
            AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") as string);
    }

    /// <summary>
    /// Opens a .lock file under local application data with FileShare.None, so a second process
    /// fails to open it while the first holds it. The bare catch turns any failure into false,
    /// which Main treats as another instance running.
    /// </summary>
    private static bool LockInstance()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obvavia", "LinLab 3");

        // CreateDirectory does nothing when the folder already exists, and it ensures File.Open
        // has a folder to write into.
        Directory.CreateDirectory(path);

        try
        {
            _LockFile = File.Open(Path.Combine(path, ".lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
            return true;
        }
        catch { return false; }
    }

    private static string GetLogDirectory()
    {
        // DoNotVerify returns the Documents path even if that folder does not exist yet, and
        // CreateDirectory then builds the whole chain.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "Obvavia", "LinLab 3", "Logs");

        Directory.CreateDirectory(path);
        return path;
    }

    #endregion
}
