using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Simulation;
using Obvavia.Motion8;
using Obvavia.Motion8.Exceptions;
using Xunit;

namespace LinLab3.Tests;

/// <summary>One discovery of a simulated rack (stubs/LibUsbDotNet/SimulatedRack*.cs) for all tests.</summary>
public sealed class Motion8RackFixture : IDisposable
{
    private readonly SimulatedRack _Plugged, _Fresh = new(0, new Version(0, 11, 18));

    /// <summary>
    /// The program's own connection, if another test made one, is released first: one host at a time. The
    /// rack is one just switched on (no stored-point history of other tests), as the program meets it at its start.
    /// </summary>
    public Motion8RackFixture()
    {
        Obvavia.LinLab3.GlobalDevices.Dispose();
        SimulatedHardware.EnsureStarted();
        _Plugged = SimulatedHardware.Racks[0];
        UsbBus.Detach(_Plugged);
        UsbBus.Attach(_Fresh);
        Rack = Motion8Rack.GetDevices(true).Single();
    }

    public Motion8Rack Rack { get; }

    public void Dispose()
    {
        Rack.Dispose();
        UsbBus.Detach(_Fresh);
        UsbBus.Attach(_Plugged);
    }
}

[CollectionDefinition("Motion8 rack", DisableParallelization = true)]
public class Motion8RackCollection : ICollectionFixture<Motion8RackFixture> { }

/// <summary>The project's own Motion 8 code (EsDevice, Motion8Rack, Motion8Device) over the simulated rack.</summary>
[Collection("Motion8 rack")]
public class Motion8RackTests(Motion8RackFixture fixture)
{
    private readonly Motion8Rack _Rack = fixture.Rack;

    [Fact]
    public void GetDevices_FindsRack_ReadsVersionMapAndSettings()
    {
        Assert.Equal(new Version(0, 11, 18), _Rack.Version);
        Assert.Contains(_Rack.Mapping, m => m.Device == Device.Device1 && m.Axis == Axis.A);
        _ = _Rack.DroData; // positions reach the devices
        foreach (var device in _Rack.Devices)
        {
            var settings = device.GetSettings();
            Assert.True(settings.AxesUsed.HasFlag(AxisFlags.X | AxisFlags.Y | AxisFlags.Z));
            Assert.Equal(_Rack.AxisCount, settings.Axes.Count);
            Assert.False(device.HasNoAxes);
        }
    }

    [Fact]
    public void NewReadout_DevicePositionIsAlreadyTheReadoutsWhenItsEventIsRaised()
    {
        var device = _Rack.Devices[0];
        List<(int Position, int Readout)> seen = [];
        EventHandler<DeviceDroDataEventArgs> record = (_, e) => { lock (seen) seen.Add((device.Position.X, e.Values.X.Position)); };
        _ = _Rack.DroData;
        int start = device.Position.X;
        device.NewDroData += record; // raised by the rack's own readout loop
        device.Relative(Axis.X, 5000);
        for (int i = 0; i < 100 && (seen.Count == 0 || seen[^1].Readout != start + 5000); i++)
            Thread.Sleep(50);
        device.NewDroData -= record;
        lock (seen) // a readout already under way may still be adding
        {
            Assert.Equal(start + 5000, seen[^1].Readout);
            Assert.All(seen, s => Assert.Equal(s.Readout, s.Position));
        }
    }

    [Fact]
    public void CommandTheRackRejects_Throws()
    {
        Assert.Throws<CommandFailedException>(() => _Rack.SetTopSpeed(Device.Device1, 0, -5));
        Assert.Throws<CommandFailedException>(() => _Rack.Devices[1].Relative(Axis.F, 100)); // F is not mapped
    }
}
