/*
 * Drives the jog, go-to, joystick and snail windows and their view models against device 0 of the
 * shared simulated rack, and checks the positions the device reports afterwards. The UI tests run
 * their bodies on the headless UI thread through Ui.Run, and they wait through Ui.WaitFor, which
 * keeps the dispatcher's queued work running while polling. Each UI test waits for the device to
 * stand still, reads its start position, types into the entry boxes or presses buttons, then waits
 * for the axis to settle at the expected place. Two tests check the view models' input validation
 * without any device, and one checks the micron to raw conversion.
 */
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using Obvavia.LinLab3.UserControls;
using Obvavia.LinLab3.ViewModels;
using Obvavia.LinLab3.Views;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;

namespace LinLab3.Tests;

/// <summary>The Motion 8 jog, go-to, joystick and snail windows over the simulated rack (device 0: X, Y, Z, A).</summary>
[Collection("Motion8 rack")]
public class MovementWindowsTests(Motion8RackFixture fixture)
{
    /// <summary>
    /// All tests in the "Motion8 rack" collection share this device, so each test starts from
    /// wherever the last one left the axes.
    /// </summary>
    private readonly Motion8Device _Device = fixture.Rack.Devices[0];

    private double X => _Device.DroData.X.PositionMicrons;
    private double Y => _Device.DroData.Y.PositionMicrons;
    private double Z => _Device.DroData.Z.PositionMicrons;

    /// <summary>
    /// The target condition only counts once motion has ended, so a position passed on the way does
    /// not end the wait.
    /// </summary>
    private void WaitIdleAt(Func<bool> where) => Ui.WaitFor(() => !_Device.IsMoving && where());

    /// <summary>
    /// Waits until the window is visible, so its visual tree exists before Boxes or Press search
    /// it.
    /// </summary>
    private static T Show<T>(T window) where T : Window
    {
        window.Show();
        Ui.WaitFor(() => window.IsVisible);
        return window;
    }

    /// <summary>The window's entry boxes, in order (not the ones inside combo boxes).</summary>
    /// <summary>Closes it and lets go of its view model, which the rack's polling thread goes on updating.</summary>
    private static void Close(Window window)
    {
        window.Close();
        window.DataContext = null;
    }

    /// <summary>
    /// The list is in visual tree order, so the tests' indexes (0 for X, 1 for Y, 2 for Z) depend
    /// on the window's layout.
    /// </summary>
    private static List<TextBox> Boxes(Window window) =>
        window.GetVisualDescendants().OfType<TextBox>().Where(t => t.FindAncestorOfType<ComboBox>() == null).ToList();

    /// <summary>Presses the window's button bound to the command, as a click does.</summary>
    private static void Press(Window window, ICommand command)
    {
        // Single fails the test if no button, or more than one, is bound to the command.
        var button = window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == command);
        // Runs the command only when the button could really be clicked, because Execute alone
        // would ignore the button's disabled state.
        Assert.True(button.IsEffectivelyEnabled);
        button.Command!.Execute(button.CommandParameter);
    }

    [Fact]
    public void Jog_RightWithStep100_MovesXBy100Microns()
    {
        Ui.Run(() =>
        {
            var vm = new JogViewModel(_Device);
            var window = Show(new JogWindow { DataContext = vm });
            // Lets any motion left over from an earlier test finish before the start position is
            // taken.
            WaitIdleAt(() => true);
            double x = X, y = Y;

            Boxes(window)[0].Text = "100"; // X step, written to the device's step control
            // A 100 µm step is stored as 10000 raw units, in hundredths of a micron, as in the
            // conversion test at the end.
            Assert.Equal(10000, _Device.GetStepControl(Axis.X));
            Press(window, vm.XyRightCommand);

            // The tolerance of 0.01 µm is one raw unit.
            WaitIdleAt(() => Math.Abs(X - (x + 100)) < 0.01);
            Assert.Equal(y, Y, 2);
            Close(window);
        });
    }

    [Fact]
    public void Goto_XyzInMicrons_EndsThere()
    {
        Ui.Run(() =>
        {
            var vm = new GotoViewModel(_Device);
            var window = Show(new GotoWindow { DataContext = vm });
            var boxes = Boxes(window);
            boxes[0].Text = "1000";
            boxes[1].Text = "2000";
            boxes[2].Text = "300";
            Press(window, vm.MoveXyzCommand);

            // Exact equality is used, since whole microns convert to raw and back with nothing
            // lost.
            WaitIdleAt(() => X == 1000 && Y == 2000 && Z == 300);
            Close(window);
        });
    }

    [Fact]
    public void Goto_TextThatIsNotANumber_ShowsValidationAndDoesNotMove()
    {
        Ui.Run(() =>
        {
            var vm = new GotoViewModel(_Device);
            var window = Show(new GotoWindow { DataContext = vm });
            WaitIdleAt(() => true);
            double x = X;
            var box = Boxes(window)[0];

            box.Text = "12a";
            // The binding reports the parse error only after queued UI work has run, so the test
            // waits instead of checking straight away.
            Ui.WaitFor(() => DataValidationErrors.GetHasErrors(box));

            Assert.Equal("Not a number", DataValidationErrors.GetErrors(box)!.OfType<object>().Single().ToString());
            var button = window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == vm.MoveXyzCommand);
            Assert.False(button.IsEffectivelyEnabled);
            Assert.False(vm.XValid);
            // Gives any move that was wrongly started time to show up in X.
            Thread.Sleep(300);
            Assert.Equal(x, X);
            Close(window);
        });
    }

    [Fact]
    public void Joystick_DragRight_MovesXWhileHeld_StopsOnRelease()
    {
        Ui.Run(() =>
        {
            var window = Show(new JoyWindow { DataContext = new JoyViewModel(_Device) });
            var stick = window.GetVisualDescendants().OfType<Joystick>().First();
            Ui.WaitFor(() => stick.Bounds.Width > 0);
            // MouseDown and MouseMove take window coordinates, so the stick's centre is translated
            // from the stick's space into the window's.
            var centre = stick.TranslatePoint(new Point(stick.Bounds.Width / 2, stick.Bounds.Height / 2), window)!.Value;
            double x = X, y = Y;

            window.MouseDown(centre, MouseButton.Left);
            // Drags a quarter of the stick's width to the right, which is half-way from the centre
            // to the edge.
            window.MouseMove(centre + new Point(stick.Bounds.Width / 4, 0), RawInputModifiers.LeftMouseButton);
            // Velocity mode together with more than 20 µm travelled shows that the move is
            // continuous and still running while the button is held.
            Ui.WaitFor(() => _Device.DroData.X.AxisState == AxisState.Velocity && Math.Abs(X - x) > 20);
            Assert.Equal(y, Y, 2);

            window.MouseUp(centre + new Point(stick.Bounds.Width / 4, 0), MouseButton.Left);
            WaitIdleAt(() => true);
            double stopped = X;
            // After 300 ms X must not have moved, so the release really stopped the axis rather
            // than only slowing it.
            Thread.Sleep(300);
            Assert.Equal(stopped, X);
            Close(window);
        });
    }

    [Fact]
    public void Snail_200Microns_ShowsProgress_EndsThere_ThenBackReturns()
    {
        Ui.Run(() =>
        {
            var vm = new SnailModeViewModel(_Device);
            var window = Show(new SnailModeWindow { DataContext = vm });
            WaitIdleAt(() => true);
            double x = X;
            Assert.Equal(Axis.X, vm.AxesList[vm.AxisSelectedIndex].Value);
            var boxes = Boxes(window);
            boxes[0].Text = "100"; // µm/s
            boxes[1].Text = "200"; // µm
            Press(window, vm.PlayPauseCommand);

            // At 100 µm/s the 200 µm move takes about two seconds, which leaves time to see it
            // part-way, with over 10% done and under 180 µm left.
            Ui.WaitFor(() => vm.Running && vm.Progress > 10 && vm.RemainingDistance < 180);
            var bar = window.GetVisualDescendants().OfType<ProgressBar>().Single();
            Ui.WaitFor(() => bar.IsVisible && bar.Value > 0.1);

            WaitIdleAt(() => !vm.Running && Math.Abs(X - (x + 200)) < 0.01);
            Assert.Equal(100, vm.Progress);

            // The previous-position command sends the axis back to where the snail move began.
            Press(window, vm.PreviousPositionCommand);
            WaitIdleAt(() => Math.Abs(X - x) < 0.01);
            Close(window);
        });
    }

    [Fact]
    public void Snail_NegativeSpeed_MovesTheOtherWay_AndStopEndsIt()
    {
        Ui.Run(() =>
        {
            var vm = new SnailModeViewModel(_Device);
            WaitIdleAt(() => true);
            double x = X;
            vm.Velocity = "-200";
            vm.MoveDistance = "300";
            // ReactiveCommand's Execute is an observable and only runs once it is subscribed to.
            vm.PlayPauseCommand.Execute().Subscribe();
            Ui.WaitFor(() => X < x - 20);
            vm.StopCommand.Execute().Subscribe();
            WaitIdleAt(() => true);
            // The upper bound x - 290 shows that Stop ended the move at least 10 µm short of its
            // full 300 µm.
            Assert.InRange(X, x - 290, x - 20);
        });
    }

    [Fact]
    public void Entries_ThatAreNotNumbers_AreRefusedAndDisableTheirMoves()
    {
        // Built with no device, so only validation and CanExecute are tested here.
        var jog = new JogViewModel();
        var notANumber = Assert.Throws<DataValidationException>(() => jog.XStepSize = "ten");
        Assert.False(jog.XStepSizeValid);
        Assert.False(jog.XyRightCommand.CanExecute.FirstAsync().Wait());
        jog.YStepSize = "5";
        // Y is valid but X is not, so a diagonal that needs both steps stays disabled while Up,
        // which needs only Y, is enabled.
        Assert.False(jog.XyUpRightCommand.CanExecute.FirstAsync().Wait()); // diagonals need both
        Assert.True(jog.XyUpCommand.CanExecute.FirstAsync().Wait());

        var snail = new SnailModeViewModel();
        Assert.Throws<DataValidationException>(() => snail.MoveDistance = "-5");
        Assert.False(snail.MoveDistanceValid); // refused: the speed's sign is the way to go back
        Assert.Throws<DataValidationException>(() => snail.Velocity = "fast");
        Assert.False(snail.PlayPauseCommand.CanExecute.FirstAsync().Wait());
    }

    [Fact]
    public void MicronsToRaw_IsHundredthsTruncatedTowardZero_AndBack()
    {
        // 1.239 µm gives 123.9 hundredths, which truncates to 123; the negative case gives -123,
        // not -124.
        Assert.Equal(123, 1.239.MicronsToM8Raw());
        Assert.Equal(-123, (-1.239).MicronsToM8Raw());
        // 0.29 must give 29 and not 28, so the conversion does not lose a unit to the binary
        // rounding of 0.29 × 100.
        Assert.Equal(29, 0.29.MicronsToM8Raw());
        Assert.Equal(100000, 1000.0.MicronsToM8Raw());
        Assert.Equal(123.45, 12345.M8RawToMicrons());
    }
}
