/*
 * Each test runs on the shared UI thread and uses the devices found by the program fixture. Open
 * closes any earlier settings window and shows a new one, and Page picks a device page by index.
 * Edits are sent with ApplyCommand or OkCommand, and the results are read back from the rack
 * through Rack and Dev. Dispose closes the window, factory-resets the rack, and then re-reads each
 * device's map and settings, so the cached device state matches the reset rack before the next
 * test starts.
 */
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Obvavia;
using Obvavia.LinLab3;
using Obvavia.LinLab3.ViewModels;
using Obvavia.LinLab3.Views;
using Obvavia.Motion8;

namespace LinLab3.Tests;

/// <summary>
/// The settings window's pages (device, calibrations, rack, view) through their view models over the
/// simulated rack (device 0 PatchStar X,Y,Z,A on channels 1-4; device 1 MMTP X,Y,Z on 5-7).
/// Each test puts the rack back to its factory values afterwards.
/// </summary>
[Collection("Program Motion8")]
public class SettingsWindowTests(ProgramMotion8Fixture _) : IDisposable
{
    /// <summary>
    /// Both helpers read the shared globals on each call, so they always see the devices the
    /// fixture found; the null-forgiving operators assume the fixture has filled those lists.
    /// </summary>
    private static Motion8Rack Rack => GlobalDevices.Motion8Racks![0];
    private static Motion8Device Dev(int i) => GlobalDevices.Motion8Devices![i];

    /// <summary>Opens the settings window as the device tab's button does; returns its view model.</summary>
    private static SettingsViewModel Open()
    {
        // one made by another test may list other devices: a new window and view model, over the devices found now
        GlobalWindows.SettingsWindow?.Close();
        GlobalWindows.ShowSettingsWindow();
        Ui.WaitFor(() => GlobalWindows.SettingsWindow!.IsVisible);
        return (SettingsViewModel)GlobalWindows.SettingsWindow!.DataContext!;
    }

    /// <summary>
    /// The cast assumes that entry i of MotionDeviceViewModels holds a DeviceSettingsViewModel;
    /// index 0 is the first device, whose axes are on channels 1-4.
    /// </summary>
    private static DeviceSettingsViewModel Page(SettingsViewModel settings, int i) => (DeviceSettingsViewModel)settings.MotionDeviceViewModels[i].ViewModel;

    /// <summary>Selects the window's Devices page and returns the first device's view.</summary>
    private static DeviceSettingsView ShowDevicesPage()
    {
        var window = GlobalWindows.SettingsWindow!;
        // Tab index 1 is the Devices page. Its view only shows up in the visual tree after the UI
        // thread has run, so the loop pumps the dispatcher until a DeviceSettingsView can be
        // found.
        window.GetVisualDescendants().OfType<TabControl>().First().SelectedIndex = 1;
        DeviceSettingsView? view = null;
        Ui.WaitFor(() => (view = window.GetVisualDescendants().OfType<DeviceSettingsView>().FirstOrDefault()) != null);
        return view!;
    }

    private static void Ok(SettingsViewModel settings)
    {
        var window = GlobalWindows.SettingsWindow!;
        // Subscribe is what starts the reactive command. The wait then runs the UI thread until
        // the window it was given is hidden, so the next Open starts from a closed window.
        settings.OkCommand.Execute(window).Subscribe();
        Ui.WaitFor(() => !window.IsVisible);
    }

    public void Dispose() => Ui.Run(() =>
    {
        GlobalWindows.SettingsWindow?.Close();
        // FactoryReset changes only the rack. RefreshMap and GetSettings then make each device
        // re-read its map and settings, so its cached values match the reset rack.
        Rack.FactoryReset();
        foreach (var device in GlobalDevices.Motion8Devices!)
        {
            device.RefreshMap();
            device.GetSettings();
        }
    });

    [Fact]
    public void DevicePage_DescriptionAndRunCurrent_AppliedToRack_ReadBackOnReopen_AndInTabHeader()
    {
        Ui.Run(() =>
        {
            var settings = Open();
            ShowDevicesPage();
            var page = Page(settings, 0);
            // Adding 40 to the starting value guarantees a change that the read-back can detect,
            // whatever current the rack had before.
            ushort current = (ushort)(page.DeviceAxes[0].RunCurrent + 40);
            page.Description = "Left rig";
            page.DeviceAxes[0].RunCurrent = current;

            settings.ApplyCommand.Execute().Subscribe();
            // The result is checked on the rack itself: device 1's X is the first axis of page 0.
            // The check is waited for because the writes complete through the UI thread.
            Ui.WaitFor(() => Rack.GetRunCurrent(Device.Device1, Axis.X).Value == current && Dev(0).Description == "Left rig");
            Ui.WaitFor(() => settings.MotionDeviceViewModels[0].Header == "Left rig (R0D0)");
            Ok(settings);

            // Reopening builds a new window and view model, so these values come from the rack and
            // not from the page edited above.
            var reopened = Page(Open(), 0);
            var view = ShowDevicesPage();
            Assert.Equal("Left rig", reopened.Description);
            Assert.Contains(view.GetVisualDescendants().OfType<TextBox>(), t => t.Text == "Left rig");
            Assert.Equal(current, reopened.DeviceAxes[0].RunCurrent);
        });
    }

    [Fact]
    public void AxesCheck_MessageWhenTheMapLeavesAnAxisOfTheTypeUnassigned_OrAddsOne()
    {
        Ui.Run(() =>
        {
            var settings = Open();
            var page = Page(settings, 0);
            // the rack's map gives device 1 channels 1-4 (X, Y, Z, A) and device 2 channels 5-7 (X, Y, Z)
            Page(settings, 1).DeviceType = DeviceType.MOC; // needs X, Y, Z and A
            // Device 2 has only X, Y and Z (channels 5-7), so choosing a type that needs A as well
            // raises the not-all-configured message.
            Assert.True(Page(settings, 1).HasMessage);
            Assert.Equal(DynamicResource.GetString("DeviceSettingsVM_NotAllConfigured"), Page(settings, 1).Message);

            page.DeviceType = DeviceType.MOC; // X, Y, Z, A: all there
            Assert.False(page.HasMessage);

            page.DeviceType = DeviceType.Micromanipulator; // device 1 also has an A it does not use
            Assert.True(page.HasMessage);

            // auto configuration gives the same three-axis type the same layout on either device
            settings.Motion8RackViewModels[0].ViewModel.Auto = true;
            Page(settings, 1).DeviceType = DeviceType.Micromanipulator;
            // With Auto on, neither page reports a message, although device 1 still has channel 4
            // mapped to its A.
            Assert.False(page.HasMessage);
            Assert.False(Page(settings, 1).HasMessage);
        });
    }

    [Fact]
    public void TypeChosen_LoadsThatTypesFactoryValues_AndItsName()
    {
        Ui.Run(() =>
        {
            var page = Page(Open(), 0);
            // Choosing the type alone replaces the axes' and profiles' values with that type's
            // factory values and the description with its localized name; the asserts below list
            // those values.
            page.DeviceType = DeviceType.UMIStep;
            Assert.Equal(new ushort[] { 2540, 2540, 2000 }, page.DeviceAxes.Take(3).Select(a => a.UStep));
            Assert.All(page.DeviceAxes, a => Assert.Equal(460, a.RunCurrent));
            Assert.All(page.DeviceProfiles, p => Assert.Equal(4500, p.TopSpeed));
            Assert.Equal(DynamicResource.GetString("DeviceType_UMIStep"), page.Description);
        });
    }

    [Fact]
    public void RackPage_ChannelMovedToTheOtherDevice_AfterOkThatDeviceHasTheAxis()
    {
        Ui.Run(() =>
        {
            var settings = Open();
            var rack = settings.Motion8RackViewModels[0].ViewModel;
            // Channel 4 starts as device 1's A. Index 1 in its device list moves it to device 2,
            // and Ok writes the new mapping together with the logo brightness.
            Assert.Equal((Device.Device1, Axis.A), (rack.Channel4.Device, rack.Channel4.Axis));
            rack.Channel4.DeviceSelectedIndex = 1; // "Device 2"
            rack.LogoBrightness = 40;
            Ok(settings);

            // After Ok, both the rack's mapping and the devices' HasA flags reflect the move.
            Assert.Contains(Rack.Mapping, m => m.Channel == BobChannel.Channel4 && m.Device == Device.Device2 && m.Axis == Axis.A);
            Assert.True(Dev(1).HasA);
            Assert.False(Dev(0).HasA);
            Assert.Equal(40, Rack.GetLogoBrightness());
        });
    }

    [Fact]
    public void AngleCalibration_ZeroPlus90Minus90_EachStepRecordedOnTheRack_CancelStops()
    {
        Ui.Run(() =>
        {
            var page = Page(Open(), 0);
            var before = Rack.GetAngleCalibration()[3]; // channel 4 carries device 1's A

            // The answers are used in order, one per dialog: start, record zero, then cancel.
            // Afterwards only the zero reading has changed, while P90 and M90 keep their earlier
            // values.
            var seen = Ui.AnswerDialogs("yes", "next", "cancel");
            page.AngleCalibrationCommand.Execute().Subscribe();
            Ui.WaitFor(() => seen.Count == 3);
            var zeroOnly = Rack.GetAngleCalibration()[3];
            Assert.NotEqual(before.Zero, zeroOnly.Zero);
            Assert.Equal((before.P90, before.M90), (zeroOnly.P90, zeroOnly.M90));

            // This run answers all five dialogs, so +90 and -90 are recorded too, each one
            // replacing the value kept by the cancelled run.
            seen = Ui.AnswerDialogs("yes", "next", "next", "next", "ok");
            page.AngleCalibrationCommand.Execute().Subscribe();
            Ui.WaitFor(() => seen.Count == 5);
            var all = Rack.GetAngleCalibration()[3];
            // the stand-in's sensor stays at 30°, so +90 and -90 are recorded at the zero reading
            Assert.Equal((zeroOnly.Zero, zeroOnly.Zero), (all.P90, all.M90));
        });
    }

    [Fact]
    public void FocusCalibration_DisplacementIsRearMinusFront_CancelKeepsIt()
    {
        Ui.Run(() =>
        {
            var page = Page(Open(), 0);
            var device = Dev(0);
            // A known value is set first, so the cancelled run can be seen to leave it unchanged.
            page.ObjectiveDisplacementDistance = 500;

            var seen = Ui.AnswerDialogs("cancel");
            page.FocusDisplacementCalibrationCommand.Execute().Subscribe();
            Ui.WaitFor(() => seen.Count == 1);
            Assert.Equal(500, page.ObjectiveDisplacementDistance);

            double rear = device.DroData.Z.PositionMicrons;
            seen = Ui.AnswerDialogs("next");
            page.FocusDisplacementCalibrationCommand.Execute().Subscribe();
            Ui.WaitFor(() => seen.Count == 2); // the second step is open
            // Relative moves are in hundredths of a micron, so 100_000 is 1000 µm. The second step
            // is still open while this move happens.
            device.Relative(Axis.Z, 100_000); // +1 mm
            Ui.AnswerDialogs("finish");
            Ui.WaitFor(() => page.ObjectiveDisplacementDistance != 500);
            // The focus moved +1000 µm between the two readings, so the first reading minus the
            // second gives -1000, compared to 0 decimal places.
            Assert.Equal(-1000, page.ObjectiveDisplacementDistance, 0);
            // Absolute also takes hundredths of a micron, so the rear reading in microns times 100
            // returns Z to where the test began.
            device.Absolute(Axis.Z, (int)(rear * 100));
        });
    }

    [Fact]
    public void ViewPage_ZeroAllButtonOff_HidesItOnTheDeviceTab_DefaultsShowItAgain()
    {
        Ui.Run(() =>
        {
            // The tab's view model exists before Apply, so ShowZeroAll has to follow the applied
            // setting while it is open, not only when it is constructed.
            var tab = new DroViewModel(Dev(0));
            var settings = Open();
            settings.ViewSettingsViewModel.ShowMotionZeroAllButton = false;
            settings.ApplyCommand.Execute().Subscribe();
            Assert.False(tab.ShowZeroAll);

            // Defaults reaches the open tab without another Apply, as the last assert checks.
            settings.DefaultCommand.Execute().Subscribe();
            Assert.True(settings.ViewSettingsViewModel.ShowMotionZeroAllButton);
            Assert.True(tab.ShowZeroAll);
        });
    }
}
