// The Heater 2 tab (H2DroViewModel) and the Heater 2 page of the settings window
// (H2SettingsViewModel) over the Heater 2 stand-in (stubs/SerialDevices).
using System.Reactive.Linq;
using Avalonia.Data;
using LinLab.SerialDevices;
using Obvavia;
using Obvavia.Heater2;
using Obvavia.LinLab3;
using Obvavia.LinLab3.ViewModels;

namespace LinLab3.Tests;

/// <summary>
/// Each test creates and disposes its own Tab, so no Heater 2 state is shared and these tests need
/// no collection.
/// </summary>
public class HeaterTests
{
    /// <summary>A Heater 2 on a fresh stand-in with its tab selected (shown).</summary>
    private sealed class Tab : IDisposable
    {
        public readonly SimDevice Sim = SimDevice.Start("h2");
        public readonly Heater2Device Device;
        public readonly H2DroViewModel Dro;

        public Tab()
        {
            Device = new Heater2Device(new DeviceConnection(new SerialBasicConnection(Sim.PortName)));
            Dro = new H2DroViewModel(Device) { Selected = true };
        }

        public void Dispose()
        {
            // The device is disposed before the simulation it talks to.
            Device.Dispose();
            Sim.Dispose();
        }
    }

    [Fact]
    public void Target_37_and_heater_on_climbs_toward_it_and_off_stops_that()
    {
        using var tab = new Tab();
        var dro = tab.Dro;
        // The first chart series holds the bath temperature points as a List of DateTimePoint.
        var bath = (List<LiveChartsCore.Defaults.DateTimePoint>)((LiveChartsCore.SkiaSharpView.LineSeries<LiveChartsCore.Defaults.DateTimePoint>)dro.Series[0]).Values!;
        Ui.Run(() =>
        {
            dro.SetTargetTemperature = "37";
            dro.HeaterToggleCommand.Execute().Subscribe();
            Ui.WaitFor(() => dro.TargetTemperature == 37 && dro.HeaterEnabled && dro.BathTemperature > 30);
            Assert.True(dro.HeaterTemperature > 30);
            Assert.Equal(37, dro.Sections[0].Yi);
            // Read under dro.Sync, the view model's lock for its series: the newest bath point
            // must lie above the first.
            lock (dro.Sync) Assert.True(bath[^1].Value > bath[0].Value);

            // The second toggle turns the heater off; top is the heater temperature at that
            // moment, and the wait needs it to fall by more than 5.
            dro.HeaterToggleCommand.Execute().Subscribe();
            double top = dro.HeaterTemperature;
            Ui.WaitFor(() => !tab.Device.HeaterEnabled && dro.HeaterTemperature < top - 5);
        });
    }

    [Fact]
    public void Target_text_that_is_not_a_number_is_refused_and_the_target_stays()
    {
        using var tab = new Tab();
        Ui.Run(() =>
        {
            tab.Dro.SetTargetTemperature = "37";
            // A number followed by other characters is refused with the NotANumber message, and
            // the device keeps the 37 set just before.
            var error = Assert.Throws<DataValidationException>(() => tab.Dro.SetTargetTemperature = "37x");
            Assert.Equal(DynamicResource.GetString("NotANumber"), error.Message);
            Ui.WaitFor(() => tab.Device.TargetTemperature == 37);
        });
    }

    [Fact]
    public void Settings_page_PID_gain_and_maximum_temperature_read_back_after_Apply_and_reopen()
    {
        using var tab = new Tab();
        Ui.Run(() =>
        {
            var page = new H2SettingsViewModel(tab.Device);
            // A fresh device reports a P gain of 20.
            Assert.Equal(20, page.PGain);
            page.PGain = 12.5;
            page.MaximumHeaterTemperature = 55;
            page.Apply();
            // Apply writes to the device; waiting for the simulation's MAXH value makes sure the
            // write arrived before a new page reads the settings back.
            Ui.WaitFor(() => tab.Sim.Get("MAXH") == "55");

            var reopened = new H2SettingsViewModel(tab.Device);
            Assert.Equal(12.5, reopened.PGain);
            Assert.Equal(55, reopened.MaximumHeaterTemperature);
        });
    }

    [Fact]
    public void Reported_type_4_00_is_the_first_heater_type()
    {
        using var sim = SimDevice.Start("h2");
        sim.Set("TYPE", "4.00");
        // Built outside Ui.Run, the device reads the TYPE value set above, and 4.00 must map to
        // HeaterType.Resistive.
        using var device = new Heater2Device(new DeviceConnection(new SerialBasicConnection(sim.PortName)), false);
        Assert.Equal(HeaterType.Resistive, device.Type);
    }
}
