/*
 * Drives following between the rack's two Motion 8 devices and a Motion 2 follower, on the UI
 * thread through Ui.Run. FollowController picks the master. The follow window's FollowViewModel
 * holds a FollowDeviceViewModel row for each device, and a row's FollowEnable decides whether that
 * device follows. Each follower turns a master move into its own through a FollowMatrix with
 * values A, B, C and D. The expected numbers show master X going to A×dX on X and C×dX on Y, and
 * master Y to B×dY on X and D×dY on Y. The Motion 8 tests put the matrices, the follow flags and
 * the device type back before they end.
 */
using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;
using LinLab.SerialDevices;
using Obvavia;
using Obvavia.LinLab3;
using Obvavia.LinLab3.ViewModels;
using Obvavia.Motion2;
using Obvavia.Motion8;
using ReactiveUI;

namespace LinLab3.Tests;

/// <summary>
/// Follow through FollowController and the follow window's view models: the simulated rack's MMTP
/// (device 1) is the master and its PatchStar (device 0) follows; a Motion 2 on the serial
/// stand-in follows through its own device row.
/// </summary>
[Collection("Program Motion8")]
public class FollowTests(ProgramMotion8Fixture _)
{
    /// <summary>
    /// Device 1 is expected as FollowController.Master, and device 0 is the follower.
    /// </summary>
    private static Motion8Device Master => GlobalDevices.Motion8Devices![1];
    private static Motion8Device Follower => GlobalDevices.Motion8Devices![0];

    private static void Run(ReactiveCommand<Unit, Unit> command) => command.Execute().Subscribe();

    /// <summary>Moves the device by hand and waits until it stands still, past the controller's next poll.</summary>
    private static void MoveBy(Motion8Device device, int x, int y)
    {
        device.RelativeXYZ(x, y, 0);
        // Without this 300 ms pause, IsMoving could still read false from before the move and end
        // the wait early.
        Wait(300);
        Ui.WaitFor(() => !device.IsMoving);
        Wait(400);
    }

    private static void Wait(int ms)
    {
        var until = DateTime.Now.AddMilliseconds(ms);
        Ui.WaitFor(() => DateTime.Now > until);
    }

    /// <summary>
    /// All three axes must match exactly, counted from the start position, so a move on an axis
    /// that should stay still makes the wait fail.
    /// </summary>
    private static void WaitMovedBy(IFollow device, Xyz<int> start, int x, int y, int z) =>
        Ui.WaitFor(() => device.GetFollowPosition() is var p && p.X - start.X == x && p.Y - start.Y == y && p.Z - start.Z == z);

    [Fact]
    public void FollowOnForBoth_MasterMovesX_FollowerMovesByTheMatrix_AndTurnedOffItStays()
    {
        Ui.Run(() =>
        {
            GlobalWindows.ShowFollowWindow();                 // as the follow button on a device tab
            var vm = (FollowViewModel)GlobalWindows.FollowWindow!.DataContext!;
            var shown = GlobalWindows.FollowWindow.GetVisualDescendants().OfType<Label>().Select(l => l.Content).ToList();
            // Every row's description must appear as the content of a Label in the shown window.
            Assert.All(vm.Devices, d => Assert.Contains(d.Description, shown));
            Assert.Same(Master, FollowController.Master);
            var row = vm.Devices.Single(d => d.Follow == Follower);
            // Master X moves scale by 0.5 onto X and by 0.25 onto Y; master Y moves pass through
            // unchanged.
            Follower.SetFollowMatrix(new FollowMatrix(0.5, 0, 0.25, 1));
            Run(vm.EnableAllCommand);
            Assert.True(row.FollowEnable);

            var start = Follower.GetFollowPosition();
            Master.Relative(Axis.X, 10000); // +100 µm
            // +10000 on the master gives 0.5 × 10000 = 5000 on X and 0.25 × 10000 = 2500 on Y,
            // with Z unchanged.
            WaitMovedBy(Follower, start, 5000, 2500, 0);

            row.FollowEnable = false;
            MoveBy(Master, 10000, 0);
            // With the row off, a second 100 µm master move leaves X where the first move put it.
            Assert.Equal(start.X + 5000, Follower.GetFollowPosition().X);

            Run(vm.DisableAllCommand);
            // Puts back a new FollowMatrix so later tests do not inherit 0.5 and 0.25.
            Follower.SetFollowMatrix(new FollowMatrix());
            GlobalWindows.FollowWindow.Close();
        });
    }

    [Fact]
    public void MasterNoLongerAStage_LeavesNoMaster_AStageAgainIsMasterAgain()
    {
        Ui.Run(() =>
        {
            FollowController.FindMaster();
            Assert.Same(Master, FollowController.Master);
            // As a PatchStar, device 1 no longer qualifies: FindMaster leaves no master and clears
            // the device's FollowMaster flag.
            Master.DeviceType = DeviceType.PatchStar;
            FollowController.FindMaster();    // as on the device's type change
            Assert.Null(FollowController.Master);
            Assert.False(Master.FollowMaster);

            // Setting MMTP again also gives the device back its type for other tests.
            Master.DeviceType = DeviceType.MMTP;
            FollowController.FindMaster();
            Assert.Same(Master, FollowController.Master);
        });
    }

    [Fact]
    public void ThreePointCalibration_StoresTheMatrix_TheNextFollowMoveUses()
    {
        Ui.Run(() =>
        {
            var vm = new FollowViewModel();
            var wizard = vm.CalibrationViewModel;
            // Following is off, so the hand moves below are not copied onto the follower.
            Run(vm.DisableAllCommand);
            Run(vm.CalibrateCommand);
            Assert.True(vm.Calibrating);
            Wait(400);

            Run(wizard.NextCommand);         // both at the reference: offsets
            MoveBy(Master, 200000, 0);       // 2 mm along X; the follower is brought along by hand
            MoveBy(Follower, 200000, 100000);
            // The wizard must report the master's move as the expected step before point 1 is
            // taken.
            Ui.WaitFor(() => wizard.TargetDeltaHit);
            Run(wizard.NextCommand);         // point 1
            MoveBy(Master, 0, 200000);       // 2 mm along Y
            MoveBy(Follower, -100000, 200000);
            Run(wizard.NextCommand);         // point 2
            Run(wizard.NextCommand);         // point 3: finish
            Assert.False(vm.Calibrating);

            var m = Follower.GetFollowMatrix();
            // The X leg turns 200000 into (200000, 100000), giving A = 1 and C = 0.5; the Y leg
            // turns 200000 into (-100000, 200000), giving B = -0.5 and D = 1.
            Assert.Equal(new[] { 1, -0.5, 0.5, 1 }, new[] { m.A, m.B, m.C, m.D });
            vm.Devices.Single(d => d.Follow == Follower).FollowEnable = true;
            var start = Follower.GetFollowPosition();
            Master.Relative(Axis.X, 10000);
            // The stored matrix then turns +10000 on master X into 10000 on X and 5000 on Y.
            WaitMovedBy(Follower, start, 10000, 5000, 0);

            Run(vm.DisableAllCommand);
            Follower.SetFollowMatrix(new FollowMatrix());
        });
    }

    [Fact]
    public void Motion2Follower_FollowsThroughItsMatrix_InItsMode_AndNotWhenOff()
    {
        // A Motion 2 on its own simulated serial port, disposed when the test ends; the test
        // drives it directly, without FollowController.
        using var sim = SimDevice.Start("m2");
        using var m2 = new Motion2Device(new DeviceConnection(new SerialBasicConnection(sim.PortName)));
        Ui.Run(() =>
        {
            var row = new FollowDeviceViewModel(m2);
            var identity = m2.GetFollowMatrix();
            // A fresh device reports the identity matrix.
            Assert.Equal(new[] { 1.0, 0, 0, 1 }, new[] { identity.A, identity.B, identity.C, identity.D });
            m2.Interface.SetFollowMatrix(new FollowMatrix(0.5, 0, 0.25, 1));
            row.FollowEnable = true;
            // Zeroes the row at the master origin, and the result of each FollowMove below is
            // compared with the start taken next.
            row.Zero(new Xyz<int>(0, 0, 0));
            var start = m2.GetFollowPosition();

            m2.FollowMove(new Xyz<int>(10000, 0, 1000));  // as the controller sends a master move
            // 10000 on X gives 5000 on X and 2500 on Y, while Z passes through as 1000.
            WaitMovedBy(m2, start, 5000, 2500, 1000);
            row.ModeSelectedIndex = 1;                     // XY: Z stays
            m2.FollowMove(new Xyz<int>(20000, 0, 5000));
            // In XY mode, the 20000 position gives 0.5 × 20000 = 10000 on X and 5000 on Y in
            // total, and Z holds at 1000 although 5000 was sent.
            WaitMovedBy(m2, start, 10000, 5000, 1000);

            row.FollowEnable = false;
            m2.FollowMove(new Xyz<int>(40000, 0, 0));
            // The pause gives a move time to show if one were sent; the totals must not change
            // while the row is off.
            Wait(300);
            WaitMovedBy(m2, start, 10000, 5000, 1000);
        });
    }
}
