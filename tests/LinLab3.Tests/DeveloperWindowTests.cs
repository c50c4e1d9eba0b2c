/*
 * Drives the developer window's view model, DevViewModel, over rack 0 of what
 * ProgramMotion8Fixture found, with each test inside Ui.Run. The first test shows a
 * DeveloperWindow bound to it, checks the version text it shows and waits for successive DebugInfo
 * readings. The second sends fan commands and waits for the rack's temperatures to report them.
 * The third starts a CSV log and reads the file back after the UI run.
 */
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Obvavia.LinLab3;
using Obvavia.LinLab3.ViewModels;
using Obvavia.LinLab3.Views;
using Obvavia.Motion8;

namespace LinLab3.Tests;

/// <summary>The developer window's jobs through DevViewModel over the simulated rack.</summary>
[Collection("Program Motion8")]
public class DeveloperWindowTests(ProgramMotion8Fixture _)
{
    /// <summary>
    /// Every test here uses rack 0; the null-forgiving index relies on the fixture having found the
    /// devices.
    /// </summary>
    private static Motion8Rack Rack => GlobalDevices.Motion8Racks![0];

    [Fact]
    public void Window_ShowsTheRacksVersions_AndLiveDebugInfo()
    {
        Ui.Run(() =>
        {
            var vm = new DevViewModel(Rack);
            var window = new DeveloperWindow { DataContext = vm };
            window.Show();
            // Collects each TextBlock's text after Show, so the asserts below pass only for
            // strings the window's visual tree actually holds.
            var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert.Contains(Rack.Version.ToString(), texts);
            Assert.Contains("1.4.7 (HW:3)", texts);                               // BoB main and hardware revision
            Assert.Contains("1.0.2", texts);                                      // BoB loader
            Assert.Equal(DynamicResource.GetString("DeveloperWindow_Empty"), vm.AccPort1Version); // no ACC fitted

            Ui.WaitFor(() => vm.DebugInfo != null);
            var first = vm.DebugInfo;
            // Compares by reference: it waits until a poll replaces the DebugInfo object, not just
            // for a first one.
            Ui.WaitFor(() => vm.DebugInfo != first);                              // a new reading each poll
            Assert.Equal(24000u, vm.DebugInfo.PsuVoltage);
            Assert.Equal("0x00000000", vm.BobEcr);
            window.Close();
        });
    }

    [Fact]
    public void FanToASpeed_ThenBackToAuto_ChangesWhatTheRackReports()
    {
        Ui.Run(() =>
        {
            var vm = new DevViewModel(Rack);
            vm.FanSpeedHighCommand.Execute().Subscribe();
            Ui.WaitFor(() => vm.DebugInfo?.Temperatures is { FanSpeed: FanSpeed.High, ControlMode: TemperatureControlMode.Manual });
            vm.FanAutoCommand.Execute().Subscribe();
            Ui.WaitFor(() => vm.DebugInfo?.Temperatures is { ControlMode: not TemperatureControlMode.Manual, FanSpeed: not FanSpeed.High });
        });
    }

    [Fact]
    public void TemperatureLog_WritesTheHeaderAndARowPerReading_WithTheUserTemperature()
    {
        string path = Path.Combine(Path.GetTempPath(), $"linlab3-templog-{Guid.NewGuid()}.csv");
        Ui.Run(() =>
        {
            var vm = new DevViewModel(Rack);
            Ui.WaitFor(() => Rack.Temperatures != null);
            vm.UserTemperature = 36.5;
            vm.UserTemperatureCommand.Execute().Subscribe();
            vm.StartTemperatureLog(path);
        });
        string[] Lines()
        {
            // FileShare.ReadWrite lets this open succeed while the log still has the file open for
            // writing; the split drops the empty entry after the last newline and trims any
            // carriage return.
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        // Waits for the header plus at least one data row; columns 1 and 5 of lines[1] line up
        // with Thermistor0 and UserTemperature in the header.
        Ui.Run(() => Ui.WaitFor(() => File.Exists(path) && Lines().Length >= 2));
        var lines = Lines();
        Assert.Equal("DateTime,Thermistor0,Thermistor1,FanSpeed,TemperatureControlMode,UserTemperature", lines[0]);
        var row = lines[1].Split(',');
        Assert.Equal(Rack.Temperatures.Thermistor0.ToString(), row[1]);
        Assert.Equal("36.5", row[5]);
    }
}
