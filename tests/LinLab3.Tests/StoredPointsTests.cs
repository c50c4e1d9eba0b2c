/*
 * Each test drives the stored points window on the headless UI thread, over device 0 of the shared
 * rack fixture. Open empties the rack's list and shows a new window over a new view model. The
 * helpers move the device, press the window's buttons through their bound commands, and edit grid
 * cells; each of them waits with Ui.WaitFor, because the window's list follows the rack through
 * the UI thread. The file tests write and read CSV through StoredPointsFile, using temporary files
 * that the headless storage provider hands over as IStorageFile.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Obvavia.LinLab3.Util;
using Obvavia.LinLab3.ViewModels;
using Obvavia.LinLab3.Views;
using Obvavia.Motion8;

namespace LinLab3.Tests;

/// <summary>The Motion 8 stored points window, its view model and its CSV file over the simulated rack (device 0: X, Y, Z, A).</summary>
[Collection("Motion8 rack")]
public class StoredPointsTests(Motion8RackFixture fixture)
{
    /// <summary>
    /// Every test works on the rack's first device, and Open empties its list, so points from one
    /// test do not carry into the next.
    /// </summary>
    private readonly Motion8Device _Device = fixture.Rack.Devices[0];

    /// <summary>A file on disk, as the file pickers hand one over.</summary>
    private static IStorageFile StorageFile(string path)
    {
        // The file is created empty when absent, so the provider has a file on disk to return; the
        // result is then assumed to be non-null.
        if (!File.Exists(path)) File.WriteAllText(path, "");
        return Done(new Window().StorageProvider.TryGetFileFromPathAsync(path))!;
    }

    /// <summary>On the UI thread: its work runs until the task is done.</summary>
    private static T Done<T>(Task<T> task)
    {
        // WaitFor runs the dispatcher's jobs until the task completes, so work the task needs on
        // the UI thread can proceed. Result then returns at once, or rethrows the task's failure
        // wrapped in an AggregateException.
        Ui.WaitFor(() => task.IsCompleted);
        return task.Result;
    }

    private static string TempCsv(string? text = null)
    {
        // A new GUID in each name gives every call its own file in the temp folder. When no text
        // is given, no file is created here.
        string path = Path.Combine(Path.GetTempPath(), $"linlab3-points-{Guid.NewGuid():N}.csv");
        if (text != null) File.WriteAllText(path, text);
        return path;
    }

    /// <summary>The window over a fresh view model, the rack's list emptied first.</summary>
    private (StoredPointsViewModel vm, StoredPointsWindow window, DataGrid grid) Open()
    {
        _Device.ClearStoredPoints();
        var vm = new StoredPointsViewModel(_Device);
        var window = new StoredPointsWindow { DataContext = vm };
        window.Show();
        // The wait also lets the view model's first load run, so both lists are known to be empty
        // before the test adds points.
        Ui.WaitFor(() => vm.Points.Count == 0 && _Device.StoredPoints.Count == 0);
        return (vm, window, window.GetVisualDescendants().OfType<DataGrid>().Single());
    }

    private static void Close(Window window)
    {
        window.Close();
        // Clearing DataContext after Close detaches the view model from the closed window.
        window.DataContext = null;
    }

    private void MoveTo(int x, int y, int z)
    {
        // AbsoluteXYZ takes hundredths of a micron, so 100 µm is sent as 10000. The wait then
        // needs the DRO to show these exact micron values on all three axes with the device
        // stopped.
        _Device.AbsoluteXYZ(x * 100, y * 100, z * 100);
        Ui.WaitFor(() => !_Device.IsMoving && _Device.DroData.X.PositionMicrons == x && _Device.DroData.Y.PositionMicrons == y && _Device.DroData.Z.PositionMicrons == z);
    }

    /// <summary>
    /// The three places are in microns, as X, Y and Z. AddThree stores them in this order, so point
    /// i holds Places[i].
    /// </summary>
    private static readonly int[][] Places = { new[] { 100, 200, 30 }, new[] { -400, 500, 60 }, new[] { 700, -800, 90 } };

    /// <summary>Three points added with the window's Add button, at the three places.</summary>
    private void AddThree(StoredPointsWindow window, StoredPointsViewModel vm)
    {
        foreach (var p in Places)
        {
            MoveTo(p[0], p[1], p[2]);
            Press(window, vm.AddStoredPointCommand);
            // Array.IndexOf(Places, p) + 1 is the count expected after each add: 1, then 2, then
            // 3.
            Ui.WaitFor(() => vm.Points.Count == Array.IndexOf(Places, p) + 1);
        }
    }

    private static void Press(Window window, System.Windows.Input.ICommand command)
    {
        // Single requires exactly one button bound to the command. The assert makes the press fail
        // when a user could not click that button, because it is hidden or disabled.
        var button = window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == command);
        Assert.True(button.IsEffectivelyVisible && button.IsEffectivelyEnabled);
        button.Command!.Execute(null);
    }

    /// <summary>
    /// Only the first three positions (X, Y, Z) are compared; A is left out.
    /// </summary>
    private static double[] Place(StoredPointViewModel p) => new[] { p.Position0, p.Position1, p.Position2 };

    /// <summary>Edits a cell as the row's Edit menu item does, and commits it.</summary>
    private static void EditCell(DataGrid grid, object row, int column, string text)
    {
        // BeginEdit needs a current row and column, and the grid is made editable for this edit.
        // Column 1 is the name and column 6 the category, as the tests below use them.
        grid.SelectedItem = row;
        grid.CurrentColumn = grid.Columns[column];
        grid.IsReadOnly = false;
        Assert.True(grid.BeginEdit());
        // The edit box appears only after the UI thread has run, so the test waits for it, sets
        // its text and commits, as a user's edit would.
        Ui.WaitFor(() => grid.GetVisualDescendants().OfType<TextBox>().Any(t => t.IsVisible));
        grid.GetVisualDescendants().OfType<TextBox>().Single(t => t.IsVisible).Text = text;
        Assert.True(grid.CommitEdit());
    }

    [Fact]
    public void List_FollowsTheRack_PointsAddedFromTheDeviceTabAppear()
    {
        Ui.Run(() =>
        {
            var (vm, window, grid) = Open();
            MoveTo(250, 350, 45);
            // The point is added on the device and not through the view model, so the window has
            // to pick it up from the rack.
            _Device.AddStoredPoint(); // as the tab's "add stored point" button

            Ui.WaitFor(() => vm.Points.Count == 1 && grid.GetVisualDescendants().OfType<DataGridRow>().Count(r => r.IsVisible) == 1);
            Assert.Equal(new double[] { 250, 350, 45 }, Place(vm.Points[0]));
            // Columns 2 to 5 are the axis columns, headed with the device's axis letters.
            Ui.WaitFor(() => grid.Columns.Skip(2).Take(4).Select(c => c.Header).SequenceEqual(new[] { "X", "Y", "Z", "A" }));
            Close(window);
        });
    }

    [Fact]
    public void AddThree_RenameOne_GotoSecond_LandsThere()
    {
        Ui.Run(() =>
        {
            var (vm, window, grid) = Open();
            AddThree(window, vm);
            // Places holds ints, so they are converted to double to match the view model's
            // positions in the sequence comparison.
            Assert.Equal(Places.Select(p => p.Select(v => (double)v)), vm.Points.Select(Place));

            EditCell(grid, vm.Points[0], 1, "Slice edge");
            // The rename is written through to the rack's first stored point.
            Assert.Equal("Slice edge", _Device.StoredPoints.First().Name);

            grid.SelectedItem = vm.Points[1];
            Ui.WaitFor(() => vm.HasSelection);
            Press(window, vm.GotoStoredPointCommand);
            Ui.WaitFor(() => !_Device.IsMoving && _Device.DroData.X.PositionMicrons == -400 && _Device.DroData.Y.PositionMicrons == 500);
            Assert.Equal("Slice edge", vm.Points[0].Name);
            Close(window);
        });
    }

    [Fact]
    public void CategorySetInTheGrid_IsWrittenToTheRack_AndTheNameStays()
    {
        Ui.Run(() =>
        {
            var (vm, window, grid) = Open();
            AddThree(window, vm);
            EditCell(grid, vm.Points[2], 1, "Cell 3");
            // The row's point object is kept here, so the wait below can see that the rack's edit
            // replaces it with a new one while the name survives.
            var edited = vm.Points[2].Point;
            EditCell(grid, vm.Points[2], 6, "4");

            Ui.WaitFor(() => _Device.GetStoredPoint(2).CategoryId == 4);
            // the rack's Edit comes back as a new point on the next poll
            Ui.WaitFor(() => vm.Points.Count == 3 && vm.Points[2].Point != edited && vm.Points[2].CategoryID == 4);
            Assert.Equal("Cell 3", vm.Points[2].Name);
            Close(window);
        });
    }

    [Fact]
    public void DoubleTapGoesToSelected_DeleteRemovesIt_ClearEmptiesTheRack()
    {
        Ui.Run(() =>
        {
            var (vm, window, grid) = Open();
            AddThree(window, vm);
            grid.SelectedItem = vm.Points[2];
            // DoubleTapGoto moves to the grid's selected point, here the third one at X 700.
            vm.DoubleTapGoto();
            Ui.WaitFor(() => !_Device.IsMoving && _Device.DroData.X.PositionMicrons == 700);

            grid.SelectedItem = vm.Points[0];
            Press(window, vm.DeleteStoredPointCommand);
            Ui.WaitFor(() => vm.Points.Count == 2 && _Device.StoredPoints.Count == 2);
            // With the first point deleted, the former second point is now first.
            Assert.Equal(new double[] { -400, 500, 60 }, Place(vm.Points[0]));

            Press(window, vm.ClearStoredPointsCommand);
            Ui.WaitFor(() => vm.Points.Count == 0 && _Device.StoredPoints.Count == 0);
            Close(window);
        });
    }

    [Fact]
    public void Tour_TwoCycles_VisitsAllThreeTwiceWaitingForIdle_ThenStops()
    {
        Ui.Run(() =>
        {
            var (vm, window, _) = Open();
            AddThree(window, vm);
            // Delay and cycle count are set as text, the way the window's boxes pass them on.
            vm.DelayMilliSeconds = "50";
            window.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = false;
            vm.NumberOfCyclesToRun = "2";

            var visits = new ConcurrentQueue<int>();
            var waits = new ConcurrentQueue<bool>(); // still and at the point when the wait begins
            var messages = new ConcurrentQueue<string>();
            for (int i = 0; i < vm.Points.Count; i++)
            {
                // Fresh copies of i and the point are captured, because the for loop's i is one
                // shared variable and every handler would otherwise read its final value.
                var (index, point) = (i, vm.Points[i]);
                point.PropertyChanged += (_, e) =>
                {
                    // Each time a point becomes the target, its index is queued, which records the
                    // visit order. Each time a wait starts, the queue records whether the device
                    // had already stopped at that point's X.
                    if (e.PropertyName == nameof(point.IsAutoRunTarget) && point.IsAutoRunTarget) visits.Enqueue(index);
                    if (e.PropertyName == nameof(point.IsAutoRunWaitingAt) && point.IsAutoRunWaitingAt)
                        waits.Enqueue(!_Device.IsMoving && _Device.DroData.X.PositionMicrons == Places[index][0]);
                };
            }
            vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.CyclesMessage)) messages.Enqueue(vm.CyclesMessage); };

            Press(window, vm.PlayPauseCommand);
            Assert.True(vm.AutoRunRunning);
            // Three points over two cycles, with moves and 50 ms delays, need the longer 20 s
            // timeout.
            Ui.WaitFor(() => !vm.AutoRunRunning, 20000);

            // Two cycles over three points give six visits in list order, and all six waits must
            // start with the device already stopped at the point.
            Assert.Equal(new[] { 0, 1, 2, 0, 1, 2 }, visits);
            Assert.Equal(6, waits.Count(w => w));
            Assert.Contains("1 of 2 Cycles Complete", messages);
            Assert.All(vm.Points, p => Assert.False(p.IsAutoRunTarget || p.IsAutoRunWaitingAt));
            Close(window);
        });
    }

    [Theory]
    [InlineData("-5", "Must be positive")]
    [InlineData("soon", "Not a number")]
    public void TourDelay_NegativeOrNotANumber_ShowsItsMessage(string text, string message)
    {
        Ui.Run(() =>
        {
            var (_, window, _) = Open();
            // The first TextBox in the window is the delay box. Setting Text pushes the value
            // through the binding, and the wait gives the binding's validation time to mark the
            // box.
            var box = window.GetVisualDescendants().OfType<TextBox>().First(); // the delay

            box.Text = text;
            Ui.WaitFor(() => DataValidationErrors.GetHasErrors(box));
            Assert.Equal(message, DataValidationErrors.GetErrors(box)!.OfType<object>().Single().ToString());
            Close(window);
        });
    }

    [Fact]
    public void Export_ThenClear_ThenImport_GivesTheSamePointsAndNames()
    {
        // The path is made outside Ui.Run and deleted after it. No file exists until StorageFile
        // creates it empty.
        string path = TempCsv();
        Ui.Run(() =>
        {
            var (vm, window, grid) = Open();
            AddThree(window, vm);
            EditCell(grid, vm.Points[1], 1, "Pipette");
            var before = vm.Points.Select(p => (p.Name, Place(p))).ToList();

            StoredPointsFile.WriteFile(StorageFile(path), vm);
            // Writing finishes asynchronously, so the wait is for four lines: the header plus
            // three rows.
            Ui.WaitFor(() => File.ReadAllLines(path).Length == 4);
            Assert.Equal("Name, Axis0 (X), Axis1 (Y), Axis2 (Z), Axis3 (A), Category,", File.ReadAllLines(path)[0]);
            Assert.Equal("Pipette, -400, 500, 60, 0, 0,", File.ReadAllLines(path)[2]);

            // a file whose folder is gone by the time of writing: the failure reaches the window's catch
            string folder = Directory.CreateTempSubdirectory("linlab3-").FullName;
            var lost = StorageFile(Path.Combine(folder, "points.csv"));
            Directory.Delete(folder, true);
            // The missing folder is reported through the returned task, which ends faulted instead
            // of WriteFile throwing at the call.
            var failed = StoredPointsFile.WriteFile(lost, vm);
            Ui.WaitFor(() => failed.IsCompleted);
            Assert.True(failed.IsFaulted);
            Press(window, vm.ClearStoredPointsCommand);
            Ui.WaitFor(() => vm.Points.Count == 0);

            // as the window's Import button does with the file picked
            var file = new StoredPointsFile();
            // Load returns false for a bad file, so the import is checked to succeed first. Upload
            // then sends the points to the device, the names go in through the dictionary, and
            // ReloadPoints rebuilds the list from the rack.
            Assert.True(Done(file.Load(StorageFile(path))));
            file.Upload(vm.Motion8Device!);
            vm.SetNameDictionary(file.GetNameDictionary());
            vm.ReloadPoints();

            // PointComparer compares the position arrays by content; the tuples' default equality
            // would compare them by reference.
            Ui.WaitFor(() => vm.Points.Count == 3 && vm.Points.Select(p => (p.Name, Place(p))).SequenceEqual(before, new PointComparer()));
            Close(window);
        });
        File.Delete(path);
    }

    private sealed class PointComparer : IEqualityComparer<(string, double[])>
    {
        public bool Equals((string, double[]) a, (string, double[]) b) => a.Item1 == b.Item1 && a.Item2.SequenceEqual(b.Item2);
        /// <summary>
        /// The hash uses only the name. Equal pairs always have equal names, so the hash stays
        /// consistent with Equals.
        /// </summary>
        public int GetHashCode((string, double[]) p) => p.Item1.GetHashCode();
    }

    [Fact]
    public void File_ReadsHeaderAxesAndRows_SkipsBlankLines_RefusesBadHeaderLinesAndFields()
    {
        Ui.Run(() =>
        {
            const string header = "Name, Axis0 (X), Axis1 (Y), Axis2 (Z), Axis3 (A), Category,\n";
            // Load writes the text to a temp file, checks Load's result against expected, deletes
            // the file, and returns the parsed file so the test can read its Points and Errors.
            static StoredPointsFile Load(string text, bool expected)
            {
                string path = TempCsv(text);
                var file = new StoredPointsFile();
                Assert.Equal(expected, Done(file.Load(StorageFile(path))));
                File.Delete(path);
                return file;
            }

            // The blank line is skipped, the spaces around P2 are trimmed, a line with no trailing
            // comma is accepted, and 255, the largest value a byte can hold, is a valid category.
            var good = Load(header + "P1, 1.5, -2, 0, 0, 2,\n\n  P2 ,1,2,3,4,255\n", true);
            Assert.Equal(new[] { "P1", "P2" }, good.Points.Select(p => p.Name));
            Assert.Equal((1.5, -2.0, (byte)2), (good.Points[0].Position0, good.Points[0].Position1, good.Points[0].CategoryID));
            var culture = CultureInfo.CurrentCulture;
            // Under German culture the comma is the decimal separator, yet "1.5" still parses as
            // 1.5, so parsing does not follow the current culture; finally restores the culture
            // afterwards.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");   // a decimal comma
            try { Assert.Equal(1.5, Load(header + "P1, 1.5, -2, 0, 0, 2,\n", true).Points[0].Position0); }
            finally { CultureInfo.CurrentCulture = culture; }

            Assert.Equal("Invalid header", Load("Label, Axis0 (X), Axis1 (Y), Axis2 (Z), Axis3 (A), Category,\n", false).Errors.Single());
            // A line with four values and no category field is refused as a whole, and the message
            // quotes the line without its trailing comma.
            Assert.Equal("Invalid line: P1, 1, 2, 3, 4", Load(header + "P1, 1, 2, 3, 4,\n", false).Errors.Single());
            Assert.Equal("Invalid floating point number (Line 3, Column 3)", Load(header + "P1, 1, 2, 3, 4, 0\nP2, 1, y, 3, 4, 0\n", false).Errors.Single());
            Assert.Equal("Invalid byte (Line 2, Column 6)", Load(header + "P1, 1, 2, 3, 4, 256\n", false).Errors.Single());
        });
    }
}
