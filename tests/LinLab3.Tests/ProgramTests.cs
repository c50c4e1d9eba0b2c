/*
 * Tests the main and settings view models when the USB search finds no device, and tests the value
 * converters the views bind through. The first test detaches the simulated rack from the USB bus,
 * rebuilds GlobalDevices on the UI thread, and attaches the rack again in a finally block so later
 * tests still find it.
 */
using Avalonia.Controls;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Simulation;
using Obvavia;
using Obvavia.LinLab3;
using Obvavia.LinLab3.Converters;
using Obvavia.LinLab3.ViewModels;
using System.Globalization;

namespace LinLab3.Tests;

public class ProgramTests
{
    [Fact]
    public void NoDeviceFound_MainWindowHasNoTabs_ViewSettingsAppliedOpenAgain()
    {
        SimulatedHardware.EnsureStarted();
        var rack = SimulatedHardware.Racks[0];
        UsbBus.Detach(rack); // unplugged: the search finds nothing
        try
        {
            Ui.Run(() =>
            {
                // Releases the devices found by earlier tests, so FindAllMotion8 searches afresh
                // and sees the empty bus.
                GlobalDevices.Dispose();
                GlobalDevices.FindAllMotion8();
                var vm = new MainWindowViewModel();
                Assert.False(vm.HasFoundDevices);
                Assert.Empty(vm.FilteredTabViewModels);
                // Clears the static preference handler, which drops whatever this view model
                // hooked on, so it does not outlive the test.
                GlobalPreferences.PreferenceChanged = null;
                // the settings' View page, applied with no motion device to select, opens again
                new ViewSettingsViewModel().Apply();
                // Opening the page again with no device gives a null selection, not a failure.
                Assert.Null(new ViewSettingsViewModel().SelectedDevice);
            });
        }
        finally
        {
            UsbBus.Attach(rack);
        }
    }

    [Fact]
    public void TypeConverter_ShowsTheEnumValuesResourceText_OrItsKey()
    {
        Ui.Run(() =>
        {
            var converter = new TypeDynamicResourceStringConverter();
            // The expected text is looked up through the same key the converter is expected to
            // use, so the test holds whatever language the resources are in.
            Assert.Equal(DynamicResource.GetString("DeviceType_PatchStar"), converter.Convert(DeviceType.PatchStar, typeof(string), null, CultureInfo.InvariantCulture));
            Assert.Null(converter.Convert(null, typeof(string), null, CultureInfo.InvariantCulture));
        });
    }

    [Fact]
    public void BoolAndLengthConverters_GiveTheirTrueAndFalseValues()
    {
        var length = new GridLengthToBoolConverter { TrueValue = new GridLength(35), FalseValue = new GridLength(0) };
        Assert.Equal(new GridLength(35), length.Convert(true, typeof(GridLength), null, CultureInfo.InvariantCulture));
        Assert.Equal(new GridLength(0), length.Convert(false, typeof(GridLength), null, CultureInfo.InvariantCulture));
        // A null input gets the false value.
        Assert.Equal(new GridLength(0), length.Convert(null, typeof(GridLength), null, CultureInfo.InvariantCulture));

        var size = new DoubleToBoolConverter { TrueValue = 35, FalseValue = 0 };
        Assert.Equal(35d, size.Convert(true, typeof(double), null, CultureInfo.InvariantCulture));
        Assert.Equal(0d, size.Convert(false, typeof(double), null, CultureInfo.InvariantCulture));

        var row = new GridRowHeightBoolConverter();
        Assert.Equal(GridLength.Star, row.Convert(true, typeof(GridLength), null, CultureInfo.InvariantCulture));
        Assert.Equal(new GridLength(0), row.Convert(false, typeof(GridLength), null, CultureInfo.InvariantCulture));

        // the indicator's columns split the width at the position, clamped to the travel
        Assert.Equal(new GridLength(0.25, GridUnitType.Star), new PosIndConverter().Convert(0.25, typeof(GridLength), null, CultureInfo.InvariantCulture));
        // The inverse converter gives the remaining 1 − 0.25 = 0.75 star.
        Assert.Equal(new GridLength(0.75, GridUnitType.Star), new PosIndInvConverter().Convert(0.25, typeof(GridLength), null, CultureInfo.InvariantCulture));
        // A position of 1.5 lies past the travel, so it is clamped to 1 star.
        Assert.Equal(new GridLength(1, GridUnitType.Star), new PosIndConverter().Convert(1.5, typeof(GridLength), null, CultureInfo.InvariantCulture));
    }
}
