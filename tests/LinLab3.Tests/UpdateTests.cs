// The firmware update: the update window's view model running GlobalDevices.StartUpdate over the
// stand-in rack (which goes to its bootloader and back), and the Motion 2 update dialogues of Obvavia.Update
// with the program's own image over the serial stand-in.
using System.ComponentModel;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Simulation;
using LinLab.SerialDevices;
using Obvavia;
using Obvavia.LinLab3;
using Obvavia.LinLab3.ViewModels;
using Obvavia.Motion2;
using Obvavia.Update;
using Obvavia.Update.Legacy;

namespace LinLab3.Tests;

[CollectionDefinition("Update", DisableParallelization = true)]
public class UpdateCollection { }

[Collection("Update")]
public class UpdateTests
{
    static void WaitFor(Func<bool> condition, int ms)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Thread.Sleep(50);
        }
    }

    [Fact]
    public void Update_OfAnOldRack_RunsToComplete_ReportsTheExpectedVersion_KeepsItsSettings()
    {
        SimulatedHardware.EnsureStarted();
        var plugged = SimulatedHardware.Racks[0];
        var old = new SimulatedRack(0, new Version(0, 11, 2)); // the same rack, with older firmware
        UsbBus.Detach(plugged);
        UsbBus.Attach(old);
        GlobalDevices.Dispose();
        GlobalDevices.FindAllMotion8();
        Assert.True(GlobalDevices.UpdateRequired);
        var device = GlobalDevices.Motion8RackRequiresUpdate!.Single().Devices[0];
        device.Description = "Rig 3 PatchStar";

        var vm = Ui.Run(() => new UpdateViewModel());
        var states = new List<string>();
        var finalising = new List<int>();
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName!.StartsWith("UpdateStateIs") && (bool)typeof(UpdateViewModel).GetProperty(e.PropertyName)!.GetValue(vm)!)
                lock (states) states.Add(e.PropertyName[13..]);
            if (e.PropertyName == nameof(vm.FinalisingProgress))
                lock (states) finalising.Add(vm.FinalisingProgress);
        };
        Ui.Run(() => vm.UpdateCommand.Execute().Subscribe());
        WaitFor(() => vm.UpdateStateIsComplete || vm.UpdateStateIsError, 90000);

        Assert.Equal(new[] { "FindingLoaders", "Updating", "Finalising", "Complete" }, states.Distinct());
        Assert.Equal(100, vm.Progress);
        Assert.Contains(finalising, p => p < 80); // the bar followed the rack's first boot before its last 20%
        var rack = GlobalDevices.Motion8Racks!.Single();
        Assert.Equal(GlobalDevices.ExpectedMotion8Version, rack.Version);
        Assert.False(GlobalDevices.UpdateRequired);
        // the rack came back with factory settings; the program's backup put the written one back
        Assert.Equal("Rig 3 PatchStar", rack.Devices[0].Description);
        Assert.Equal(2, Ui.Run(() => new MainWindowViewModel().FilteredTabViewModels.Count()));
        // that main window lives as long as the program; its preference handler goes with the test
        GlobalPreferences.PreferenceChanged = null;
        GlobalDevices.Dispose();
        UsbBus.Detach(old);
        UsbBus.Attach(plugged);
    }

    [Fact]
    public void Motion2Update_AccCanThenFirmware_WithTheProgramsImages_LeavesTheNewVersions()
    {
        using var sim = SimDevice.Start("m2");
        sim.Set("VER", "3.70");
        sim.Set("PPLVER", "1 20 0");
        Stream Image(string name) => typeof(GlobalDevices).Assembly.GetManifestResourceStream(name)!;

        using (var port = new SerialBasicConnection(sim.PortName))
        {
            var acc = new UpdateAccCan();
            Assert.True(acc.StartUpdate(port, new HexFile(Image("Obvavia.LinLab3.AccCan.hex"))), acc.Error?.Message);
            var stm32 = new UpdateSTM32();
            Assert.True(stm32.StartUpdate(port, new HexFile(Image("Obvavia.LinLab3.MotionII.hex")), ProgramSettings.Obvavia()), stm32.Error?.Message);
            Assert.Equal(1.0, stm32.Progress);
        }

        using var m2 = new Motion2Device(new DeviceConnection(new SerialBasicConnection(sim.PortName)));
        Assert.Equal(3.82, m2.Version);
        Assert.Equal("1 30 0", sim.Get("PPLVER"));
    }
}
