// The Motion 2 tab (M2DroViewModel) and the windows it opens (jog, go to, joystick, snail mode,
// stored points) with their Motion 2 view models, over the Motion 2 stand-in (stubs/SerialDevices).
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using LinLab.SerialDevices;
using Obvavia;
using Obvavia.LinLab3.Util;
using Obvavia.LinLab3.ViewModels;
using Obvavia.LinLab3.Views;
using Obvavia.Motion2;
using System.Globalization;

namespace LinLab3.Tests;

public class Motion2TabTests
{
    /// <summary>A Motion 2 on a fresh stand-in, with its tab's readout selected (shown).</summary>
    private sealed class Tab : IDisposable
    {
        /// <summary>
        /// Each Tab starts its own simulated device, and the tests rely on every position starting
        /// at zero.
        /// </summary>
        public readonly SimDevice Sim = SimDevice.Start("m2");
        public readonly Motion2Device Device;
        public readonly M2DroViewModel Dro;

        public Tab()
        {
            Device = new Motion2Device(new DeviceConnection(new SerialBasicConnection(Sim.PortName)));
            // Selected is set so the readout is shown. XEnabled turning true is taken as the sign
            // that the device is ready for a test.
            Dro = new M2DroViewModel(Device) { Selected = true };
            Ui.WaitFor(() => Dro.XEnabled);
        }

        /// <summary>
        /// Readout positions are in micrometres: a device value of 10000 reads here as 100.
        /// </summary>
        public double X => Dro.XDroViewModel.Position;
        public double Y => Dro.YDroViewModel.Position;
        public double Z => Dro.ZDroViewModel.Position;

        /// <summary>Waits until the stand-in has stopped and the readout shows where it is.</summary>
        public void WaitAt(double x, double y, double z) =>
            Ui.WaitFor(() => Device.VolatileInfo is { IsMoving: false } && X == x && Y == y && Z == z);

        public void Dispose()
        {
            Device.Dispose();
            Sim.Dispose();
        }
    }

    /// <summary>
    /// Shows the window, waits until it is visible and returns it so calls can be chained.
    /// </summary>
    private static T Show<T>(T window) where T : Window
    {
        window.Show();
        Ui.WaitFor(() => window.IsVisible);
        return window;
    }

    /// <summary>
    /// Returns the text boxes in visual-tree order. Tests pick boxes by index, so reordering the
    /// boxes in a window changes which box a test writes to.
    /// </summary>
    private static List<TextBox> Boxes(Window window) => window.GetVisualDescendants().OfType<TextBox>().ToList();

    private static void Press(Window window, System.Windows.Input.ICommand command)
    {
        // First throws if no button is bound to the command. The enabled check fails the test when
        // a user could not press the button, and the command is then run directly instead of
        // through a click.
        var button = window.GetVisualDescendants().OfType<Button>().First(b => b.Command == command);
        Assert.True(button.IsEffectivelyEnabled);
        command.Execute(null);
    }

    [Fact]
    public void Jog_up_with_a_100_um_step_moves_Y_by_100_um()
    {
        Ui.Run(() =>
        {
            using var tab = new Tab();
            var vm = new M2JogViewModel(tab.Device);
            var window = Show(new JogWindow { DataContext = vm });

            Boxes(window)[1].Text = "100";   // Y step, written to the device's step control
            // The 100 um step is stored as 10000, the same 100-times scale that the positions use.
            Assert.Equal("10000", tab.Sim.Get("SSY"));
            Press(window, vm.XyUpCommand);

            tab.WaitAt(0, 100, 0);
            window.Close();
        });
    }

    [Fact]
    public void Goto_X_500_moves_there()
    {
        Ui.Run(() =>
        {
            using var tab = new Tab();
            var vm = new M2GotoViewModel(tab.Device);
            var window = Show(new GotoWindow { DataContext = vm });

            // The first box is the X target, in micrometres.
            Boxes(window)[0].Text = "500";
            Press(window, vm.MoveXyzCommand);

            tab.WaitAt(500, 0, 0);
            window.Close();
        });
    }

    [Fact]
    public void Joystick_pushed_right_moves_X_until_released()
    {
        Ui.Run(() =>
        {
            using var tab = new Tab();
            var vm = new M2JoyViewModel(tab.Device);

            // Deflects the joystick halfway to the right. X keeps moving while it is held, and
            // sending (0, 0) releases it.
            vm.XYViewModel.NewData(0.5, 0);
            Ui.WaitFor(() => tab.X > 50);
            vm.XYViewModel.NewData(0, 0);

            Ui.WaitFor(() => tab.Device.VolatileInfo is { IsMoving: false });
            // A purely horizontal push must leave Y untouched.
            Assert.Equal(0, tab.Y);
        });
    }

    [Fact]
    public void Snail_mode_moves_200_um_at_its_speed()
    {
        Ui.Run(() =>
        {
            using var tab = new Tab();
            var vm = new M2SnailModeViewModel(tab.Device);
            var window = Show(new SnailModeWindow { DataContext = vm });

            vm.AxisSelectedIndex = 1;   // Y
            vm.Velocity = "400";
            vm.MoveDistance = "200";
            Press(window, vm.PlayPauseCommand);

            // Catching Y strictly between 0 and 200 shows that the move runs gradually at the set
            // velocity rather than as one jump.
            Ui.WaitFor(() => tab.Y > 0 && tab.Y < 200);
            tab.WaitAt(0, 200, 0);
            // Progress reaches 100 once the distance has been covered, and the Stop button must
            // still be enabled afterwards.
            Ui.WaitFor(() => vm.Progress == 100);
            Press(window, vm.StopCommand);
            window.Close();
        });
    }

    [Fact]
    public void Step_in_and_out_move_Z_by_the_step_size()
    {
        Ui.Run(() =>
        {
            using var tab = new Tab();
            tab.Dro.StepSize = "25";

            // StepIn lowers Z by the step size, here to −25, and StepOut raises it by the same
            // amount.
            tab.Dro.StepInCommand.Execute().Subscribe();
            tab.WaitAt(0, 0, -25);
            tab.Dro.StepOutCommand.Execute().Subscribe();
            tab.WaitAt(0, 0, 0);
        });
    }

    [Fact]
    public void Zero_one_axis_then_zero_all()
    {
        Ui.Run(() =>
        {
            using var tab = new Tab();
            // Device units of 10000, 20000 and 30000 read as 100, 200 and 300 um.
            tab.Device.AbsoluteXYZ(10000, 20000, 30000);
            tab.WaitAt(100, 200, 300);

            // Only Y is zeroed, so X and Z keep their readouts.
            tab.Dro.YDroViewModel.ZeroCommand.Execute().Subscribe();
            tab.WaitAt(100, 0, 300);
            tab.Dro.ZeroAllCommand.Execute().Subscribe();
            tab.WaitAt(0, 0, 0);
        });
    }

    [Fact]
    public void Home_out_returns_to_the_position_set_and_stop_halts_it()
    {
        Ui.Run(() =>
        {
            using var tab = new Tab();
            tab.Device.AbsoluteXYZ(300000, 0, 0);   // 3 mm
            tab.WaitAt(3000, 0, 0);
            // Records the current X of 3000 um as the home-out position before moving away from
            // it.
            tab.Dro.SetHomeOutCommand.Execute().Subscribe();
            tab.Device.AbsoluteXYZ(0, 0, 0);
            tab.WaitAt(0, 0, 0);

            tab.Dro.HomeOutCommand.Execute().Subscribe();
            Ui.WaitFor(() => tab.X > 0);
            // Stopping during the return leaves X strictly between the two ends. A second Home out
            // then completes the move.
            tab.Dro.StopCommand.Execute().Subscribe();
            Ui.WaitFor(() => tab.Device.VolatileInfo is { IsMoving: false });
            Assert.InRange(tab.X, 1, 2999);

            tab.Dro.HomeOutCommand.Execute().Subscribe();
            tab.WaitAt(3000, 0, 0);
        });
    }

    [Fact]
    public void Angle_settings_open_with_the_device_values_and_write_XLeftR()
    {
        Ui.Run(() =>
        {
            using var tab = new Tab();
            tab.Dro.AngleSettingsOpenedCommand.Execute().Subscribe();
            // These are the fresh device's values, read when the angle settings open.
            Assert.Equal("45", tab.Dro.FixedAngle);
            Assert.False(tab.Dro.XLeftR);

            // The setter writes to the device at once, which is why XLEFTR is checked without
            // waiting.
            tab.Dro.XLeftR = true;
            Assert.Equal("1", tab.Sim.Get("XLEFTR"));
        });
    }

    [Fact]
    public void Quick_stored_points_add_go_to_next_and_clear()
    {
        Ui.Run(() =>
        {
            using var tab = new Tab();
            // The first point is stored at the origin and the second at X 100.
            tab.Dro.AddStoredPointCommand.Execute().Subscribe();
            tab.Device.AbsoluteXYZ(10000, 0, 0);
            tab.WaitAt(100, 0, 0);
            tab.Dro.AddStoredPointCommand.Execute().Subscribe();

            // The first Next goes to the point at 100, and the second goes back to the origin.
            tab.Dro.GotoNextStoredPointCommand.Execute().Subscribe();
            tab.WaitAt(100, 0, 0);
            tab.Dro.GotoNextStoredPointCommand.Execute().Subscribe();
            tab.WaitAt(0, 0, 0);

            tab.Dro.ClearStoredPointsCommand.Execute().Subscribe();
            // Clearing must empty both the host's list and the device's memory count.
            Ui.WaitFor(() => tab.Device.StoredPoints.Count == 0 && tab.Device.VolatileInfo!.MemoryCount == 0);
        });
    }

    /// <summary>The stored points window as the tab opens it, over three points.</summary>
    private static (M2StoredPointsViewModel, M2StoredPointsWindow) StoredPoints(Tab tab)
    {
        // Adds three points at 100, 200 and 300 um on both X and Y, with Z at 0.
        foreach (var x in new[] { 10000, 20000, 30000 })
            tab.Device.AddStoredPoint(new Xyz<int>(x, x, 0));
        var vm = new M2StoredPointsViewModel(tab.Device);
        var window = Show(new M2StoredPointsWindow { DataContext = vm });
        // The view model fills its list asynchronously, so the test waits for all three points.
        Ui.WaitFor(() => vm.Points.Count == 3);
        return (vm, window);
    }

    [Fact]
    public void Tour_visits_the_three_points_in_order_for_one_cycle()
    {
        Ui.Run(() =>
        {
            using var tab = new Tab();
            var (vm, window) = StoredPoints(tab);
            // With no delay and a single cycle, the tour ends by itself.
            vm.DelayMilliSeconds = "0";
            vm.AutoRunIndefinitely = false;
            vm.NumberOfCyclesToRun = "1";
            var seen = new List<double>();   // X of the stand-in while the tour waits at a point
            foreach (var p in vm.Points)
                p.PropertyChanged += (_, e) =>
                {
                    // Records the simulated X, converted to micrometres, each time a point starts
                    // waiting, so the list shows the order of visits.
                    if (e.PropertyName == nameof(p.IsAutoRunWaitingAt) && p.IsAutoRunWaitingAt)
                        seen.Add(((Motion2Sim)tab.Sim).Position[0] / 100.0);
                };

            Press(window, vm.PlayPauseCommand);
            Ui.WaitFor(() => vm.AutoRunRunning);
            // A longer timeout is given because this wait covers the whole tour of three moves.
            Ui.WaitFor(() => !vm.AutoRunRunning, 20000);

            Assert.Equal(new double[] { 100, 200, 300 }, seen);
            window.Close();
        });
    }

    [Fact]
    public void Export_then_import_adds_the_points_again_with_their_names()
    {
        Ui.Run(() =>
        {
            using var tab = new Tab();
            var (vm, window) = StoredPoints(tab);
            vm.Points[1].Name = "middle";
            var file = PathFile(Path.GetTempFileName());

            M2StoredPointsFile.WriteFile(file, vm);
            // The file holds a header plus three point lines. Index 2 is the second point, written
            // as name, X, Y, Z, category and a trailing comma.
            Ui.WaitFor(() => File.ReadAllLines(file.Path.LocalPath).Length == 4);
            Assert.Equal("middle, 200, 200, 0, 0,", File.ReadAllLines(file.Path.LocalPath)[2]);

            // a file in a folder that is gone: the failure reaches the window's catch
            var failed = M2StoredPointsFile.WriteFile(PathFile(Path.Combine(Path.GetTempPath(), $"linlab3-gone-{Guid.NewGuid():N}", "points.csv")), vm);
            // WriteFile returns a task, and its failure is carried as a fault on that task rather
            // than thrown here.
            Ui.WaitFor(() => failed.IsCompleted);
            Assert.True(failed.IsFaulted);

            var imported = new M2StoredPointsFile();
            // Load is started on a pool thread, so blocking on Result here on the UI thread does
            // not wait on work that needs this thread.
            Assert.True(Task.Run(() => imported.Load(file)).Result);
            // Upload adds the loaded points after the three already on the device. Their names
            // come back only through the dictionaries set before ReloadPoints.
            imported.Upload(tab.Device);
            vm.SetNameDictionary(imported.GetNameDictionary());
            vm.SetCategoryDictionary(imported.GetCategoryDictionary());
            vm.ReloadPoints();

            Ui.WaitFor(() => vm.Points.Count == 6);
            Assert.Equal(new double[] { 100, 200, 300, 100, 200, 300 }, vm.Points.Select(p => p.X));
            // Index 4 holds the imported copy of the point named middle.
            Assert.Equal("middle", vm.Points[4].Name);
            window.Close();
        });
    }

    [Fact]
    public void Export_under_a_decimal_comma_reads_back_the_same_point()
    {
        Ui.Run(() =>
        {
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE a decimal is written with a comma, which is also the field separator of
            // the file.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            try
            {
                using var tab = new Tab();
                tab.Device.AddStoredPoint(new Xyz<int>(10050, 20025, 0));
                var vm = new M2StoredPointsViewModel(tab.Device);
                Ui.WaitFor(() => vm.Points.Count == 1);
                var file = PathFile(Path.GetTempFileName());

                M2StoredPointsFile.WriteFile(file, vm);
                Ui.WaitFor(() => File.ReadAllLines(file.Path.LocalPath).Length == 2);
                var imported = new M2StoredPointsFile();
                Assert.True(Task.Run(() => imported.Load(file)).Result);
                // Device values of 10050 and 20025 must read back as 100.5 and 200.25 um, so the
                // written numbers do not follow the current culture.
                Assert.Equal((100.5, 200.25), (imported.Points[0].Position0, imported.Points[0].Position1));
            }
            finally { CultureInfo.CurrentCulture = culture; }
        });
    }

    /// <summary>
    /// Rules shown by the cases: blank lines are skipped, a trailing comma is optional and a header
    /// with units is accepted. A four-column header is rejected as an invalid line, and any other
    /// first header word is rejected as an invalid header. Error positions count lines and columns
    /// from 1, a category must fit in a byte so 256 fails, and points before the failing line are
    /// kept.
    /// </summary>
    [Theory]
    [InlineData("Name, X, Y, Z, Category,\nA, 1, 2, 3, 4,\n\nB, 5.5, 6, 7, 8", null, 2)]
    [InlineData("Name, X (um), Y (um), Z (um), Category\nA, 1, 2, 3, 4", null, 1)]
    [InlineData("Name, X, Y, Z\nA, 1, 2, 3", "Invalid line: Name, X, Y, Z", 0)]
    [InlineData("Nom, X, Y, Z, Category\nA, 1, 2, 3, 4", "Invalid header", 0)]
    [InlineData("Name, X, Y, Z, Category\nA, 1, 2, 3, 4\nB, 1, two, 3, 4", "Invalid floating point number (Line 3, Column 3)", 1)]
    [InlineData("Name, X, Y, Z, Category\nA, 1, 2, 3, 256", "Invalid byte (Line 2, Column 5)", 0)]
    [InlineData("Name, X, Y, Z, Category\nA, 1, 2, 3, 4\nB, 1, 2, 3", "Invalid line: B, 1, 2, 3", 1)]
    public void File_format_rules(string text, string? error, int points)
    {
        var file = PathFile(Path.GetTempFileName());
        File.WriteAllText(file.Path.LocalPath, text);
        var loaded = new M2StoredPointsFile();

        // Load returns false when it records an error, and the first error message is compared. No
        // UI thread runs this test, so Result is read directly.
        Assert.Equal(error == null, loaded.Load(file).Result);
        Assert.Equal(error, loaded.Errors.FirstOrDefault());
        Assert.Equal(points, loaded.Points.Count);
    }

    /// <summary>A file on disk as the window's file pickers hand one over (Avalonia's own file type).</summary>
    private static IStorageFile PathFile(string path) => (IStorageFile)Activator.CreateInstance(
        Type.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile, Avalonia.Base", true)!, new FileInfo(path))!;
}
