/*
 * Entry point. It takes a single-instance lock file, sets up Serilog file and debug logging, logs
 * runtime, registry, libusb and driver diagnostics, installs global exception handlers and then
 * starts Avalonia with AppMain. AppMain shows a splash, then either shows a notice that another
 * instance is running or scans for devices and opens the update or main window. Closing the main
 * window or the notice disposes devices, flushes the log, cancels the token app.Run waits on and
 * exits the process. Closing the update window leads on to the main window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using LibUsbDotNet;
using Microsoft.Win32;
using ReactiveUI;
using Obvavia.LinLab3.Util;
using Obvavia.LinLab3.ViewModels;
using Obvavia.LinLab3.Views;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using SerilogTraceListener;
using Version = System.Version;

namespace Obvavia.LinLab3;

internal class Program
{
    /// <summary>
    /// Set once in Main before logging exists, and read later by AppMain to choose which window to
    /// open.
    /// </summary>
    private static bool _AnotherInstanceRunning;
    /// <summary>
    /// Token passed to app.Run; cancelling it in MainWindow_Closing ends the UI loop.
    /// </summary>
    private static CancellationTokenSource? _MainCancellationTokenSource;

    /// <summary>
    /// Measures the time from process start to the splash being drawn; started in Main, stopped in
    /// AppMain.
    /// </summary>
    static readonly Stopwatch Stopwatch = new Stopwatch();

    [STAThread]
    public static void Main(string[] args)
    {
        // The lock is tried before logging is configured, so the result is only logged after the
        // logger exists below.
        _AnotherInstanceRunning = !LockInstance();
        Stopwatch.Start();
        // The run's start time goes into the file name, so each launch writes its own log in the
        // Documents log folder.
        string DateTimeForLog = DateTime.Now.ToString("(yyyy_MM_dd)_(HH_mm_ss)");
        string logPath = $"ll3-log_{DateTimeForLog}.log";
        string path = Path.Combine(GetLogDirectory(), logPath);

        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(new Serilog.Formatting.Compact.RenderedCompactJsonFormatter(), path, LogEventLevel.Verbose, retainedFileCountLimit: 31)
            .WriteTo.Debug(LogEventLevel.Verbose, outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
        
        if (_AnotherInstanceRunning)
            Log.Error("Another instance of LinLab 3 already running");
        
        try
        {
            GlobalPreferences.Start();

            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException; 
            LogApplicationInformation();

            // Set before the Avalonia app is built, so exceptions from ReactiveUI pipelines reach
            // the logging handler from the start.
            RxApp.DefaultExceptionHandler = new LogObservableExceptionHandler();

            // Routes System.Diagnostics.Trace output, including Avalonia's LogToTrace messages,
            // into Serilog.
            SerilogTraceListener.SerilogTraceListener traceSource = new SerilogTraceListener.SerilogTraceListener();
            System.Diagnostics.Trace.Listeners.Add(traceSource);

            // Start performs Avalonia setup and then calls AppMain with the application instance;
            // the call does not return until AppMain does.
            BuildAvaloniaApp()
                .Start(AppMain, args);
        }
        catch (Exception e)
        {
            _LockFile?.Dispose();
            Log.Fatal(e, "Main catch");
        }
        finally
        {
            _LockFile?.Dispose();
            Log.CloseAndFlush();
        }
    }

    static void AppMain(Avalonia.Application app, string[] args)
    {
        SplashWindow splashWindow = new SplashWindow();
        splashWindow.Show();
        // The device scan below holds the UI thread, so the splash is laid out and drawn first.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Stopwatch.Stop();
        Log.Information("Splash Screen - {@SplashScreen}", Stopwatch.ElapsedMilliseconds);
        _MainCancellationTokenSource = new CancellationTokenSource();

        // A second instance skips device scanning entirely and only shows the notice window, whose
        // closing ends the process.
        if (_AnotherInstanceRunning)
        {
            OpenAnotherInstanceRunning();
        }
        else
        {
            // Both device scans finish before UpdateRequired is read below, so it reflects every
            // device found.
            GlobalDevices.FindAllMotion8();
            GlobalDevices.FindAllLegacy();
            FollowController.Initialize();

            splashWindow.Close();

            if (GlobalDevices.UpdateRequired)
            {
                OpenUpdateWindow();
            }
            else
            {
                OpenMainWindow();
            }
        }

        // Blocks on the dispatcher loop until the token is cancelled.
        app.Run(_MainCancellationTokenSource.Token);
    }

    private static void OpenAnotherInstanceRunning()
    {
        AnotherInstanceRunningWindow runningWindow = new AnotherInstanceRunningWindow();
        // Reuses the main window's closing handler, so dismissing this notice shuts the process
        // down.
        runningWindow.Closing += MainWindow_Closing;
        runningWindow.Show();
    }

    private static void OpenMainWindow()
    {
        MainWindowViewModel mainWindowViewModel = new MainWindowViewModel();
        // The handler is attached before Show, so closing the main window goes through device
        // disposal and process exit.
        GlobalWindows.MainWindow.Closing += MainWindow_Closing;
        GlobalWindows.MainWindow.DataContext = mainWindowViewModel;
        // Topmost is applied here when the window opens; later changes arrive through
        // PreferenceChangedEventArgs.
        GlobalWindows.MainWindow.Topmost = GlobalPreferences.Get<bool>("AlwaysOnTop");
        GlobalWindows.MainWindow.Show();
    }

    private static void OpenUpdateWindow()
    {
        UpdateViewModel uvm = new UpdateViewModel();
        UpdateWindow uw = new UpdateWindow
        {
            DataContext = uvm,
            Topmost = GlobalPreferences.Get<bool>("AlwaysOnTop")
        };
        uw.Closing += UpdateWindow_Closing;
        uw.Show();
    }

    private static void UpdateWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Pauses the calling thread for 2000 ms before opening the main window.
        Thread.Sleep(2000);
        OpenMainWindow();
    }

    private static void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Order matters: devices are released and the log is flushed first, because
        // Environment.Exit ends the process without returning here.
        GlobalDevices.Dispose();

        Log.CloseAndFlush();
        _MainCancellationTokenSource?.Cancel();
        Thread.Sleep(100);
        Environment.Exit(0);
    }

    /// <summary>
    /// Only logs the exception; it is not marked as observed.
    /// </summary>
    private static void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Fatal(e.Exception, "Task Scheduler Unobserved Task Exception");
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .UseReactiveUI();

    /// <summary>
    /// Writes one startup record of the entry assembly and each assembly it references, the runtime
    /// and OS, and the native DLL search path. It then runs the Windows registry, libusb and driver
    /// checks.
    /// </summary>
    private static void LogApplicationInformation()
    {
        var ea = Assembly.GetEntryAssembly();
        if (ea != null)
        {
            Log.Information("Assembly - {@Assembly}", ea.FullName);
            foreach (var referencedAssembly in ea.GetReferencedAssemblies())
            {
                Log.Information("Referenced Assembly - {@Assembly}", referencedAssembly.FullName);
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

        LogRegistryCheck();
        LogLibUsbDll();
        LogDriverInformation();
    }

    /// <summary>
    /// Logs the file version of each libusb-1.0.dll found in the native search directories, then
    /// the version the loaded library reports. Each part has its own catch, so a failure in one
    /// does not stop the other.
    /// </summary>
    private static unsafe void LogLibUsbDll()
    {
        // Log LibUSB file version
        string? nativeFolders = AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") as string;
        if (nativeFolders != null)
        {
            // Entries are separated by ';'. A trailing separator yields an empty entry, which
            // Path.Combine turns into the bare file name, checked relative to the working
            // directory.
            foreach (string dir in nativeFolders.Split(';'))
            {
                try
                {
                    string libUsbFullpath = Path.Combine(dir, "libusb-1.0.dll");
                    if (File.Exists(libUsbFullpath))
                    {
                        var fi = FileVersionInfo.GetVersionInfo(libUsbFullpath);
                        // Built from the four numeric file-version fields; for example, parts 1,
                        // 2, 3 and 4 give Version 1.2.3.4.
                        var version = new Version(
                            $"{fi.FileMajorPart}.{fi.FileMinorPart}.{fi.FileBuildPart}.{fi.FilePrivatePart}");
                        Log.Information("{Path} - {Version}", libUsbFullpath, version);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Exception while logging libusb dll");
                }
            }
        }

        try
        {
            // Reading through the returned pointer is why the method is marked unsafe; a failure
            // to load the native library lands in the catch.
            LibUsbDotNet.Version* v = LibUsbVersion.GetVersion();
            Log.Information("LibUSB loaded version {Major}.{Minor}.{Micro}.{Nano}",
                v->Major, v->Minor, v->Micro, v->Nano);
        }
        catch (Exception e)
        {
            Log.Error(e, "Exception while logging libusb version");
        }
    }

    /// <summary>
    /// Windows only. For each instance under the device's USB registry key, checks that Device
    /// Parameters holds DeviceInterfaceGUIDs as a multi-string with exactly one entry equal to the
    /// expected GUID, in upper or lower case.
    /// </summary>
    private static void LogRegistryCheck()
    {
        if (OperatingSystem.IsWindows())
        {
            /*
             * LinLab should work out-of-the-box, but windows only likes to search the device drivers
             * folder once - at installation. Therefore when you replace the driver using Zadig, it
             * does not get detected. An easy (but unsupported) fix is to add the Zadig GUID to the
             * driver installed at the Current Control Set and under each interface of the device
             * Example: HKLM\SYSTEM\CurrentControlSet\Enum\USB\VID_3592&PID_03F2&MI_00\9&53dff8c&0&0000\Device Parameters
             * Value name of DeviceInterfaceGUIDs: {ecceff35-146c-4ff3-acd9-8f992d09acdd}
             * Value Type: REG_MULTI_SZ
             */
            try
            {
                using RegistryKey? key =
                    Registry.LocalMachine.OpenSubKey(
                        "SYSTEM\\CurrentControlSet\\Enum\\USB\\VID_3592&PID_03F2&MI_00");
                // A missing key, an empty instance list and exceptions are written to the console,
                // not to the Serilog log.
                if (key == null)
                {
                    Console.WriteLine("Cannot find \"SYSTEM\\\\CurrentControlSet\\\\Enum\\USB\\VID_3592&PID_03F2&MI_00");
                    return;
                }

                string[] subKeyNames = key.GetSubKeyNames();
                if (!subKeyNames.Any())
                {
                    Console.WriteLine("No sub key names");
                    return;
                }

                foreach (string subKeyName in subKeyNames)
                {
                    string subKeyPath = subKeyName + "\\Device Parameters";
                    RegistryKey? subKey = key.OpenSubKey(subKeyPath);
                    if (subKey == null)
                    {
                        Console.WriteLine("Cannnot find " + subKeyPath);
                        return;
                    }

                    if (subKey.GetValueNames().Contains("DeviceInterfaceGUIDs"))
                    {
                        // REG_MULTI_SZ values come back as string[]; any other type is logged as
                        // the wrong type.
                        if (subKey.GetValue("DeviceInterfaceGUIDs") is string[] values)
                        {
                            // The GUID comparison is exact text in one of two casings, so mixed
                            // case counts as wrong.
                            if (values.Length == 1 &&
                                (values[0] == "{ECCEFF35-146C-4FF3-ACD9-8F992D09ACDD}" ||
                                 values[0] == "{ecceff35-146c-4ff3-acd9-8f992d09acdd}"))
                                Log.Information(
                                    $"REG CHECK: {key.Name}\\{subKeyName} -> DeviceInterfaceGUIDs value is correct");
                            else
                                Log.Error($"REG CHECK: {key.Name}\\{subKeyName} -> DeviceInterfaceGUIDs value wrong");
                        }
                        else
                        {
                            Log.Error($"REG CHECK: {key.Name}\\{subKeyName} -> DeviceInterfaceGUIDs wrong type");
                        }
                    }
                    else
                    {
                        Log.Error($"REG CHECK: {key.Name}\\{subKeyName} -> missing DeviceInterfaceGUIDs");
                    }

                    subKey.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
    }

    /// <summary>
    /// Windows only. Queries WMI for all signed PnP drivers and logs the selected properties of
    /// those whose hardware ID starts with a USB vendor ID in the accepted list.
    /// </summary>
    private static void LogDriverInformation()
    {
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            ManagementObjectCollection queryCollection =
                new ManagementObjectSearcher("Select * from Win32_PnPSignedDriver").Get();

            // Property names read from each matching driver; each becomes a key in the logged
            // dictionary.
            string[] keysOfInterest = new string[]
            {
                "ClassGuid",
                "CompatID",
                "Description",
                "DeviceClass",
                "DeviceID",
                "DeviceName",
                "DevLoader",
                "DriverDate",
                "DriverName",
                "DriverVersion",
                "FriendlyName",
                "HardWareID",
                "InfName",
                "InstallDate",
                "IsSigned",
                "Location",
                "Manufacturer",
                "Name",
                "PDO",
                "DriverProviderName",
                "Signer",
                "Started",
                "StartMode",
                "Status",
                "SystemCreationClassName",
                "SystemName",
            };
            foreach (ManagementObject item in queryCollection)
            {
                if (item != null)
                {
                    var hardwareId = item["HardwareID"];
                    if (hardwareId != null)
                    {
                        var hwId = hardwareId.ToString();
                        // 3592:03f2 - Motion 8
                        if (hwId != null && hwId.StartsWith("USB\\VID_"))
                        {
                            // The offsets are fixed: USB\VID_ is 8 characters and &PID_ is 5 more,
                            // so for USB\VID_3592&PID_03F2 the slices are 3592 at 8 and 03F2 at
                            // 17, both parsed as hex. A shorter or non-hex ID throws, which leaves
                            // the loop through the outer catch.
                            UInt16 vid = Convert.ToUInt16(hwId.Substring(8, 4), 16);
                            UInt16 pid = Convert.ToUInt16(hwId.Substring(17, 4), 16);
                            if (vid == 0x3592 || vid == 0x403 || vid == 0x10c4)
                            {
                                Dictionary<string, string> driverData = new Dictionary<string, string>();
                                foreach (string key in keysOfInterest)
                                {
                                    object? value = item[key];

                                    // Null or unprintable values are stored as "-", so every key
                                    // appears in the logged entry.
                                    string valueString = "-";
                                    if (value != null)
                                        valueString = value.ToString() ?? "-";

                                    driverData[key] = valueString;
                                }

                                // IDs are logged as four hex digits, so 0x403 appears as 0403; the
                                // @ logs the dictionary as structured data.
                                Log.Information("Driver {vid}:{pid} {@data}",
                                    vid.ToString("X4"), pid.ToString("X4"), driverData);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            Log.Error(e, "Error whilst trying to log driver information");
        }
    }

    /// <summary>
    /// Held open for the whole run, so the exclusive share on the lock file lasts until Main
    /// disposes it.
    /// </summary>
    private static FileStream? _LockFile = null;

    /// <summary>
    /// Returns true when this process gets an exclusive write handle on .lock under
    /// LocalApplicationData\Obvavia\LinLab 3. While the first process holds it, a second process
    /// fails to open it and gets false.
    /// </summary>
    private static bool LockInstance()
    {
        string pth = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "Obvavia", "LinLab 3");
        // CreateDirectory makes any missing parent folders and does nothing if the folder already
        // exists.
        _ = Directory.CreateDirectory(pth);
        try
        {
            _LockFile = File.Open(Path.Combine(pth, ".lock"),
                FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
            return true;
        }
        catch (Exception e)
        {
            return false;
        }
    }
    
    /// <summary>
    /// Creates and returns Documents\Obvavia\LinLab 3\Logs. DoNotVerify returns the Documents path
    /// even if that folder does not exist yet, and CreateDirectory then builds the whole chain.
    /// </summary>
    private static string GetLogDirectory()
    {
        string logsDir = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify),
            "Obvavia", "LinLab 3", "Logs");
        Directory.CreateDirectory(logsDir);
        return logsDir;
    }
}
