/*
 * Sets up the devices once for the "Program Motion8" collection and drives the Motion 8 device
 * tab's view model, DroViewModel, against them. ProgramMotion8Fixture finds the devices on the UI
 * thread unless GlobalDevices already holds some, and disposes GlobalDevices when the collection
 * ends; the collection turns off parallel runs. Each test builds a tab through Tab, then moves
 * axes with Motion8Device calls in counts of 0.01 µm and waits on readouts in microns. Tests that
 * change shared device state, such as the type, the channel map or the angle flags, put it back
 * before they end.
 */
using System.Reactive;
using System.Reactive.Linq;
using Obvavia;
using Obvavia.LinLab3;
using Obvavia.LinLab3.ViewModels;
using Obvavia.LinLab3.Views;
using Avalonia.Controls;
using Obvavia.Motion8;
using ReactiveUI;

namespace LinLab3.Tests;

/// <summary>The Motion 8 devices as the program finds them (GlobalDevices.FindAllMotion8), released at the end.</summary>
public sealed class ProgramMotion8Fixture : IDisposable
{
    public ProgramMotion8Fixture() => Ui.Run(() =>
    {
        // Only searches when no devices are known yet, so an earlier search is reused.
        if (GlobalDevices.Motion8Devices is not { Length: > 0 })
            GlobalDevices.FindAllMotion8();
    });

    public void Dispose() => GlobalDevices.Dispose();
}

/// <summary>Runs alone, so no other host talks to the simulated rack meanwhile.</summary>
[CollectionDefinition("Program Motion8", DisableParallelization = true)]
public class ProgramMotion8Collection : ICollectionFixture<ProgramMotion8Fixture> { }

/// <summary>The Motion 8 device tab's jobs through DroViewModel over the simulated rack (device 0 PatchStar X,Y,Z,A; device 1 MMTP X,Y,Z).</summary>
[Collection("Program Motion8")]
public class DroViewModelTests(ProgramMotion8Fixture _)
{
    private static Motion8Device Device(int i) => GlobalDevices.Motion8Devices![i];

    private static DroViewModel Tab(Motion8Device device)
    {
        var vm = new DroViewModel(device);
        // Both conditions are needed: XEnabled shows the tab has read the device's axes, and
        // !IsMoving keeps a move left over from an earlier test from shifting the readouts
        // measured here.
        Ui.WaitFor(() => vm.XEnabled && !device.IsMoving);
        return vm;
    }

    /// <summary>Runs the UI thread's work for a few polls of the rack.</summary>
    private static void Settle()
    {
        // Waits a fixed 400 ms of wall-clock time; tests use it to show that nothing changes,
        // where there is no condition to wait for.
        var until = DateTime.Now.AddMilliseconds(400);
        Ui.WaitFor(() => DateTime.Now > until);
    }

    private static void Run(ReactiveCommand<Unit, Unit> command) => command.Execute().Subscribe();

    /// <summary>
    /// At MoveTo's 100 counts per micron, a difference under 0.01 µm is less than one count.
    /// </summary>
    private static void WaitAt(SingleDroViewModel readout, double microns) => Ui.WaitFor(() => Math.Abs(readout.Position - microns) < 0.01);

    /// <summary>Moves an axis to a shown position (as the go-to window would) and waits for the readout.</summary>
    private static void MoveTo(Motion8Device device, SingleDroViewModel readout, double microns)
    {
        // Microns to device counts: 120 µm becomes 12000, and the int cast drops anything finer
        // than one count.
        device.Absolute(readout.Axis, (int)(microns * 100));
        WaitAt(readout, microns);
    }

    [Fact]
    public void Readout_FollowsAMovingAxis_AndStopHaltsIt()
    {
        Ui.Run(() =>
        {
            var d = Device(0);
            var vm = Tab(d);
            MoveTo(d, vm.ZDroViewModel, 0);

            d.Absolute(Axis.Z, 1_000_000); // 10 mm at 5 mm/s
            // The window between 100 and 9000 µm proves the readout was taken mid-move, not just
            // at the start or the end.
            Ui.WaitFor(() => vm.ZDroViewModel.Position is > 100 and < 9000); // shown while moving
            Run(vm.StopCommand);
            Ui.WaitFor(() => !d.IsMoving);
            double stopped = vm.ZDroViewModel.Position;
            Settle();
            // After Settle the readout must be unchanged, so the axis has really halted, and it
            // must be below 10000 µm, so Stop came before the 10 mm target.
            Assert.Equal(stopped, vm.ZDroViewModel.Position);
            Assert.True(stopped < 10000);
        });
    }

    [Fact]
    public void ZeroOneAxis_ThenZeroAll_ReadoutsShowZero()
    {
        Ui.Run(() =>
        {
            var d = Device(0);
            var vm = Tab(d);
            MoveTo(d, vm.XDroViewModel, 120);
            MoveTo(d, vm.ZDroViewModel, 340);

            Run(vm.ZDroViewModel.ZeroCommand);
            WaitAt(vm.ZDroViewModel, 0);
            // X stays at 120 to two decimals: zeroing Z leaves the other axes alone.
            Assert.Equal(120, vm.XDroViewModel.Position, 2);

            Run(vm.ZeroAllCommand);
            // Device 0 has X, Y, Z and A, so ZeroAll must bring all four readouts to 0.
            Ui.WaitFor(() => new[] { vm.XDroViewModel, vm.YDroViewModel, vm.ZDroViewModel, vm.ADroViewModel }.All(r => r.Position == 0));
        });
    }

    [Fact]
    public void StepOutAndIn_WithStepSize50_MoveZBy50()
    {
        Ui.Run(() =>
        {
            var d = Device(1); // no A axis: steps go along Z
            var vm = Tab(d);
            vm.StepSettingsOpened = true;
            // The popup flag is set before its opened command runs, the same order used for the
            // home and angle popups below.
            Run(vm.StepSettingsOpenedCommand);
            vm.StepSize = "50";
            // The text is in microns; the device stores 50 × 100 = 5000 counts.
            Assert.Equal(5000, d.StepSize);
            double z = vm.ZDroViewModel.Position;

            Run(vm.StepOutCommand);
            WaitAt(vm.ZDroViewModel, z + 50);
            // Out and then in by one step returns Z to its starting readout.
            Run(vm.StepInCommand);
            WaitAt(vm.ZDroViewModel, z);
        });
    }

    [Fact]
    public void HomeIn_AfterSetHomeInAt1000_ReturnsThere()
    {
        Ui.Run(() =>
        {
            Ui.ShowMainWindow();
            var d = Device(0);
            var vm = Tab(d);
            vm.HomeEditOpened = true;
            // Queues answers for the two confirmation dialogs this test raises: one for fixed
            // home-in and one for setting the home-in point.
            Ui.AnswerDialogs("yes", "yes");
            Run(vm.UseFixedHomeInCommand);
            Ui.WaitFor(() => !vm.HomeEditOpened);
            Assert.Equal(HomeInMode.Fixed, d.GetHomeInMode());

            MoveTo(d, vm.ZDroViewModel, 1000);
            vm.HomeEditOpened = true;
            Run(vm.SetHomeInCommand);
            Ui.WaitFor(() => !vm.HomeEditOpened); // closed on "yes"
            Run(vm.HomeOutCommand);
            // Home out must take Z past 1000 before home in; otherwise a return to 1000 would
            // prove nothing.
            Ui.WaitFor(() => vm.ZDroViewModel.Position > 1000 && !d.IsMoving);
            Run(vm.HomeInCommand);
            WaitAt(vm.ZDroViewModel, 1000);
        });
    }

    [Fact]
    public void HomeSettings_ShowTheModesButtons_AnswerNoKeepsIt_DynamicHomeInStopsShortByTheOffset()
    {
        Ui.Run(() =>
        {
            Ui.ShowMainWindow();
            var d = Device(0);
            var vm = Tab(d);
            d.SetHomeInMode(HomeInMode.Fixed);
            vm.HomeEditOpened = true;
            Run(vm.HomeEditOpenedCommand);
            Assert.True(vm.HomeInModeIsFixed && !vm.HomeInModeIsDynamic); // set home in, use dynamic

            // AnswerDialogs returns the dialogs it answered, and waiting for one entry makes sure
            // the "no" was given before the asserts.
            var seen = Ui.AnswerDialogs("no");
            Run(vm.UseDynamicHomeInCommand);
            Ui.WaitFor(() => seen.Count == 1);
            // Settle gives a refused change time to show: the popup stays open and the mode stays
            // Fixed.
            Settle();
            Assert.True(vm.HomeEditOpened);
            Assert.Equal(HomeInMode.Fixed, d.GetHomeInMode());

            Ui.AnswerDialogs("yes");
            Run(vm.UseDynamicHomeInCommand);
            Ui.WaitFor(() => !vm.HomeEditOpened);
            Run(vm.HomeEditOpenedCommand);
            Assert.True(vm.HomeInModeIsDynamic); // use fixed, offset
            vm.DynamicHomeInOffset = "200";
            // 200 µm reaches the device as 20000 counts; text that is not a number is refused with
            // a DataValidationException.
            Assert.Equal(20000, d.GetDynamicHomeInOffset());
            Assert.Throws<Avalonia.Data.DataValidationException>(() => vm.DynamicHomeInOffset = "far");

            MoveTo(d, vm.ZDroViewModel, 500);
            Run(vm.HomeOutCommand);
            Ui.WaitFor(() => vm.ZDroViewModel.Position > 700 && !d.IsMoving);
            Run(vm.HomeInCommand);
            // Dynamic home-in stops 200 µm short of the 500 it homed out from, at 700.
            WaitAt(vm.ZDroViewModel, 700);
        });
    }

    [Fact]
    public void AngleSettings_FixedAngleShowsOnA_NegativeAndFlipReachTheDevice()
    {
        Ui.Run(() =>
        {
            var d = Device(0);
            var vm = Tab(d);
            vm.AngleSettingsOpened = true;
            Run(vm.AngleSettingsOpenedCommand);
            vm.UseFixedAngle = true;
            vm.FixedAngle = "45";
            // With a fixed angle of 45, the A readout reports an angle of exactly 45.
            Ui.WaitFor(() => vm.ADroViewModel.HasAngle && vm.ADroViewModel.Angle == 45);

            vm.UseFixedAngle = false;
            vm.AllowNegativeAngles = true;
            vm.XLeftR = true;
            vm.AngleSettingsOpened = false;
            // Reads the flags back from the device for axis A: negative angles and flip are on,
            // and the fixed angle is off.
            Assert.True(d.GetAllowNegativeAngles(Axis.A) && d.GetFlipVirtual(Axis.A) && !d.GetUseFixedAngle(Axis.A));
            Ui.WaitFor(() => vm.ADroViewModel.Angle == 30); // the sensor again
            // Turns both flags off again for the tests that follow.
            vm.AllowNegativeAngles = false;
            vm.XLeftR = false;
        });
    }

    [Fact]
    public void QuickStoredPoints_AddTwo_NextGoesToEach_ClearEmptiesThem()
    {
        Ui.Run(() =>
        {
            var d = Device(0);
            var vm = Tab(d);
            // Clears first, so the count of two below holds whatever points earlier tests left.
            Run(vm.ClearStoredPointsCommand);
            MoveTo(d, vm.XDroViewModel, 100);
            Run(vm.AddStoredPointCommand);
            MoveTo(d, vm.XDroViewModel, 300);
            Run(vm.AddStoredPointCommand);
            Ui.WaitFor(() => d.StoredPoints.Count == 2);

            // Next visits the points in the order they were added: 100 first, then 300.
            Run(vm.GotoNextStoredPointCommand);
            WaitAt(vm.XDroViewModel, 100);
            Run(vm.GotoNextStoredPointCommand);
            WaitAt(vm.XDroViewModel, 300);

            Run(vm.ClearStoredPointsCommand);
            Ui.WaitFor(() => d.StoredPoints.Count == 0);
            Run(vm.GotoNextStoredPointCommand); // none left: nothing moves
            Settle();
            // With no points, X stays at the last point reached, 300.
            Assert.Equal(300, vm.XDroViewModel.Position, 2);
        });
    }

    [Fact]
    public void ObjectiveAndFilters_OnAScope_ShownFromTheDevice_Filter2Selected()
    {
        Ui.Run(() =>
        {
            var d = Device(1);
            var type = d.DeviceType;
            d.DeviceType = DeviceType.PatchScopePro; // a type with an objective changer
            try
            {
                var vm = Tab(d);
                Ui.WaitFor(() => vm.HasObjective && vm.IsFrontObjective);
                Assert.Equal("x4", vm.ObjectiveDescription);
                Assert.Equal("Cube 2", vm.Filter2Description);

                Run(vm.ChangeToFilter2Command);
                Ui.WaitFor(() => vm.IsFilterChanging);
                Ui.WaitFor(() => vm.IsFilter2 && !vm.IsFilter1 && !vm.IsFilterChanging);
            }
            finally
            {
                // Restores the type even when an assert fails, because the whole collection shares
                // the devices.
                d.DeviceType = type;
            }
        });
    }

    [Fact]
    public void CondenserHome_WhereTheDeviceHasC_SetThenHomeInReturns()
    {
        Ui.Run(() =>
        {
            Ui.ShowMainWindow();
            var d = Device(1);
            var rack = d.Motion8;
            var map = rack.Mapping;
            // Remaps channel 8 to axis C of Device2 and keeps every other channel as it was;
            // RefreshMap makes the device take up the new map.
            rack.SetMap(map.Select(m => m.Channel == BobChannel.Channel8 ? new ChannelMap(m.Channel, Obvavia.Motion8.Device.Device2, Axis.C) : m).ToArray());
            d.RefreshMap();
            try
            {
                var vm = Tab(d);
                Ui.WaitFor(() => vm.CEnabled); // the condenser buttons of the home popup show
                MoveTo(d, vm.CDroViewModel, 200);
                var seen = Ui.AnswerDialogs("yes");
                Run(vm.SetCondenserHomeInCommand);
                // Setting the condenser home-in asks for confirmation, so one answered dialog
                // means it was set at 200.
                Ui.WaitFor(() => seen.Count == 1);
                Settle();
                MoveTo(d, vm.CDroViewModel, 900);
                Run(vm.CondenserHomeInCommand);
                // From 900, condenser home-in must return C to the stored 200.
                WaitAt(vm.CDroViewModel, 200);
            }
            finally
            {
                // Restoring the original map and refreshing in finally lets later tests see the
                // rack's own channels.
                rack.SetMap(map);
                d.RefreshMap();
            }
        });
    }

    [Fact]
    public void Rows_ShownByWhatTheDeviceHas_LimitShownAtTheEndOfTravel()
    {
        Ui.Run(() =>
        {
            var vm = Tab(Device(1)); // X, Y, Z only
            Ui.WaitFor(() => vm.ZEnabled);
            // Device 1 has axes but no A or C axis, so all three flags are false.
            Assert.False(vm.AEnabled || vm.CEnabled || vm.NoAxes);

            var d = Device(0);
            vm = Tab(d);
            d.Velocity(Axis.Y, 10_000_000); // 100 mm/s, into the +25 mm end
            // Driving Y by velocity into its end must raise UpperLimit and stop the device.
            Ui.WaitFor(() => vm.YDroViewModel.UpperLimit && !d.IsMoving);
            Assert.True(vm.YEnabled); // one limit still shows the row
            MoveTo(d, vm.YDroViewModel, 0);
            // Back at 0, neither limit flag remains.
            Assert.False(vm.YDroViewModel.UpperLimit || vm.YDroViewModel.LowerLimit);
        });
    }

    [Fact]
    public void ToolbarButtons_OpenTheirWindows()
    {
        Ui.Run(() =>
        {
            var vm = Tab(Device(0));
            var opened = new List<Window>();
            // The class handler records every window opened during the test, and it is removed
            // when the using scope ends.
            using var _ = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => opened.Add(w));
            foreach (var (command, window) in new (ReactiveCommand<Unit, Unit>, Type)[]
            {
                (vm.SettingsCommand, typeof(SettingsWindow)), (vm.StoredPointsCommand, typeof(StoredPointsWindow)),
                (vm.SnailModeCommand, typeof(SnailModeWindow)), (vm.GotoCommand, typeof(GotoWindow)), (vm.JogCommand, typeof(JogWindow)),
                (vm.JoyCommand, typeof(JoyWindow)), (vm.DevCommand, typeof(DeveloperWindow)), (vm.FollowCommand, typeof(FollowWindow)),
            })
            {
                Run(command);
                // Each command must open a window of its paired type; every window recorded is
                // closed at the end.
                Ui.WaitFor(() => opened.Any(w => w.GetType() == window));
            }
            opened.ForEach(w => w.Close());
        });
    }

    [Fact]
    public void StatusLine_ShowsTheRacksTemperaturesFanVersionAndBob_ThenTheLostConnection()
    {
        Ui.Run(() =>
        {
            var vm = Tab(Device(0));
            // Waits for the first temperature reading before checking the rest of the status line.
            Ui.WaitFor(() => vm.Thermistor0 > 0);
            Assert.InRange(vm.Thermistor1, 20, 40);
            Assert.Equal(FanSpeed.Low, vm.FanSpeed);
            Assert.Equal("0.11.18", vm.VersionText);
            Assert.False(vm.HasNoBob);
            Assert.False(vm.LostConnection);
            Assert.Equal(DeviceType.PatchStar, vm.Type);

            var rack = LibUsbDotNet.Simulation.SimulatedHardware.Racks[0];
            LibUsbDotNet.LibUsb.UsbBus.Detach(rack); // unplugged
            // With the rack detached from the USB bus, LostConnection must be set and the version
            // text cleared, while the axis rows stay.
            Ui.WaitFor(() => vm.LostConnection && !vm.NoAxes && vm.VersionText == "");
            LibUsbDotNet.LibUsb.UsbBus.Attach(rack);
            // Reattaching must clear LostConnection again, so later tests find the rack connected.
            Ui.WaitFor(() => !vm.LostConnection, 30000);
        });
    }
}
