// Tests of 003's serial device code (Motion2Device, Heater2Device, PatchPadEvoInterface) against
// the stand-ins for the hardware in stubs/SerialDevices, each on its own pty opened by name.
using LinLab.SerialDevices;
using Obvavia;
using Obvavia.Heater2;
using Obvavia.Motion2;
using Obvavia.PatchPadEvo;
using Xunit;

namespace LinLab3.Tests;

public class SerialDevicesTests
{
    static DeviceConnection Open(SimDevice sim) => new(new SerialBasicConnection(sim.PortName));

    static void WaitFor(Func<bool> condition, int ms = 5000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void Motion2Device_construction_reads_its_settings()
    {
        using var sim = SimDevice.Start("m2");
        sim.Set("TOP", "4.5");
        sim.Set("CURRENT X", "120 60");
        sim.Set("JOYSCALES", "0.8 0.2");
        using var m2 = new Motion2Device(Open(sim));

        Assert.Equal(3.82, m2.Version);
        Assert.Equal(DeviceType.PatchStar, m2.DeviceType);
        Assert.Equal("Motion 2 stand-in", m2.Description);
        Assert.Equal(4.5, m2.Settings.TopSpeed);
        Assert.Equal((ushort)120, m2.Settings.XCurrents!.Run);
        Assert.Equal((ushort)60, m2.Settings.XCurrents!.Standby);
        Assert.Equal((ushort)16, m2.Settings.XUStep);

        Assert.True(m2.Interface.SetTopSpeed(2.25));
        Assert.Equal(2.25, m2.Interface.GetTopSpeed());
    }

    [Fact]
    public void Rel_move_shows_in_the_next_V_record()
    {
        using var sim = SimDevice.Start("m2");
        using var m2 = new Motion2Device(Open(sim));
        WaitFor(() => m2.VolatileInfo != null);
        Assert.Equal(0, m2.VolatileInfo!.X);

        m2.RelativeXYZ(100000, 0, 0);               // 1 mm at TOP = 3 mm/s
        var next = m2.Interface.GetVolatileInfo()!;
        Assert.True(next.IsMoving);
        Assert.InRange(next.X, 1, 99999);

        WaitFor(() => m2.VolatileInfo is { IsMoving: false, X: 100000 });
    }

    [Fact]
    public void Stored_point_added_is_loaded_after_the_memory_hash_changes()
    {
        using var sim = SimDevice.Start("m2");
        using var m2 = new Motion2Device(Open(sim));
        WaitFor(() => m2.VolatileInfo != null);
        uint hash = m2.VolatileInfo!.MemoryTotalHash;

        Assert.Equal(1, m2.AddStoredPoint(new Xyz<int>(1000, 2000, 3000)));
        WaitFor(() => m2.StoredPoints.Count == 1);
        Assert.NotEqual(hash, m2.VolatileInfo!.MemoryTotalHash);
        Assert.Equal(2000, m2.StoredPoints.First().InternalPositionY);
    }

    [Fact]
    public void Heater2_target_change_is_read_back()
    {
        using var sim = SimDevice.Start("h2");
        using var h2 = new Heater2Device(Open(sim), true);
        Assert.Equal(1.11, h2.Version);
        WaitFor(() => h2.TargetTemperature == 35);

        h2.TargetTemperature = 37.5;
        h2.HeaterEnabled = true;
        WaitFor(() => h2.TargetTemperature == 37.5 && h2.HeaterEnabled);
        Assert.Equal(37.5, h2.Interface.GetVolatileInfo()!.TargetTemperature);
        WaitFor(() => h2.Interface.GetVolatileInfo()!.BathTemperature > 25);   // drifting toward 37.5
    }

    [Fact]
    public void Error_reply_is_reported_the_way_the_code_does()
    {
        using var sim = SimDevice.Start("m2");
        using var m2 = new Motion2Device(Open(sim));
        sim.Reject("ABS", 4);
        sim.Reject("TOP", 7);

        Assert.False(m2.Interface.MoveAbsolute(new Xyz<int>(1, 2, 3)));       // SendLineSet: not acknowledged
        var reply = m2.Interface.Connection.SendLineGetResponse("ABS", "1", "2", "3")!;
        Assert.True(reply.IsError);
        Assert.Equal(4, reply.ErrorCode);
        Assert.Throws<FormatException>(() => m2.Interface.GetTopSpeed());     // a query answered E,n throws

        using var h2sim = SimDevice.Start("h2");                               // refuses TARGET above MAXH
        using var h2 = new Heater2Device(Open(h2sim), false);
        Assert.False(h2.Interface.SetTargetTemperature(99));
    }

    [Fact]
    public void PatchPadEvo_theme_is_read_back_and_DEFAULT_restores_it()
    {
        using var sim = SimDevice.Start("ppe");
        using var ppe = new PatchPadEvoInterface(Open(sim));
        Assert.Equal("0.1.40", ppe.GetVersion());
        var dark = ppe.GetTheme(true);
        var factory = dark.Background;
        dark.Background = System.Drawing.Color.FromArgb(255, 10, 20, 30);
        dark.Brightness = 0x42;
        ppe.SetTheme(true, dark);

        var back = ppe.GetTheme(true);
        Assert.Equal(dark.Background.ToArgb(), back.Background.ToArgb());
        Assert.Equal(0x42u, back.Brightness);

        ppe.SetThemesToDefault();
        Assert.Equal(factory.ToArgb(), ppe.GetTheme(true).Background.ToArgb());
    }
}
