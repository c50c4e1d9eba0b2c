using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Obvavia.LinLab3;

// The tests share one simulated rack and one UI thread, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LinLab3.Tests;

/// <summary>
/// One headless Avalonia UI thread running the program's own App (its theme, resources and view
/// locator), for the tests of the program's view models and windows.
/// </summary>
internal static class Ui
{
    private static HeadlessUnitTestSession? _Session;

    /// <summary>Preferences and logs of the tests go to a folder of their own, not the user's.</summary>
    [ModuleInitializer]
    internal static void UseTestFolders()
    {
        string root = Path.Combine(Path.GetTempPath(), "linlab3-tests");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("HOME", root);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseReactiveUI().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private static HeadlessUnitTestSession Session
    {
        get
        {
            lock (typeof(Ui))
            {
                return _Session ??= HeadlessUnitTestSession.StartNew(typeof(Ui));
            }
        }
    }

    public static void Run(Action action) => Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    public static T Run<T>(Func<T> func) => Session.Dispatch(func, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>Answers the dialogs that have opened (AnswerDialogs), while WaitFor waits.</summary>
    private static Action? _Answer;

    /// <summary>On the UI thread: runs its queued work until the condition holds; fails after the timeout.</summary>
    public static void WaitFor(Func<bool> condition, int timeoutMs = 10000)
    {
        var until = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.Now > until)
                throw new TimeoutException("condition not met");
            Dispatcher.UIThread.RunJobs();
            _Answer?.Invoke();
            Thread.Sleep(20);
        }
    }

    /// <summary>The program's main window, shown, as the owner its dialogs need.</summary>
    public static Window ShowMainWindow()
    {
        GlobalWindows.MainWindow.Show();
        return GlobalWindows.MainWindow;
    }

    /// <summary>
    /// Answers each dialog that opens from now on (a window the main or the settings window owns)
    /// with the next of these results, clicking the dialog's button as a user would; typed, when
    /// given, goes first into its text field, if any. Returns the dialogs seen; the one seen after
    /// the last result stays open.
    /// </summary>
    public static List<Window> AnswerDialogs(params string[] results) => AnswerDialogs(null, results);

    /// <remarks>No params here: with it, C# binds AnswerDialogs("yes") to this overload as typed text.</remarks>
    public static List<Window> AnswerDialogs(string? typed, string[] results)
    {
        var seen = new List<Window>();
        var queue = new Queue<string>(results);
        _Answer = () =>
        {
            var open = new Window?[] { GlobalWindows.MainWindow, GlobalWindows.SettingsWindow }.SelectMany(w => w?.OwnedWindows ?? []);
            foreach (var window in open.Where(w => w.IsVisible).Except(seen).ToList())
            {
                seen.Add(window);
                if (queue.Count == 0)
                {
                    _Answer = null;
                    return;
                }
                string result = queue.Dequeue();
                var descendants = window.GetVisualDescendants().ToList();
                if (typed != null && descendants.OfType<TextBox>().FirstOrDefault() is { } box)
                    box.Text = typed;
                var button = descendants.OfType<Button>().First(b => Equals(b.Tag, result));
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        };
        return seen;
    }
}
