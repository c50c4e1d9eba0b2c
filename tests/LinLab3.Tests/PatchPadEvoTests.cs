// The PatchPad Evo page of the settings window (PpeSettingsViewModel) over the PatchPad Evo
// stand-in (stubs/SerialDevices).
using Avalonia.Controls;
using Avalonia.VisualTree;
using LinLab.SerialDevices;
using Obvavia;
using Obvavia.LinLab3.ViewModels;
using Obvavia.PatchPadEvo;

namespace LinLab3.Tests;

public class PatchPadEvoTests
{
    /// <summary>
    /// Each call makes a new connection to the simulator's port, so the test can dispose one device
    /// and open another over the same simulator to see what the first one stored.
    /// </summary>
    private static PatchPadEvoDevice Open(SimDevice sim) => new(new DeviceConnection(new SerialBasicConnection(sim.PortName)));

    /// <summary>The page as the settings window shows it (its view from the program's view locator).</summary>
    private static List<ComboBox> Show(PpeSettingsViewModel page)
    {
        // Setting the view model as Content lets the app's view locator pick the page's view.
        // WaitFor then runs the UI thread until the three combo boxes exist; the test addresses
        // them by index, 0 for the wheel action and 1 for the LED mode.
        var window = new Window { Content = page };
        window.Show();
        List<ComboBox> boxes = [];
        Ui.WaitFor(() => (boxes = window.GetVisualDescendants().OfType<ComboBox>().ToList()).Count == 3);
        return boxes;
    }

    [Fact]
    public void Light_theme_LED_mode_and_wheel_action_applied_read_back_on_reopen_and_Defaults_restores()
    {
        using var sim = SimDevice.Start("ppe");
        var device = Open(sim);
        Ui.Run(() =>
        {
            var page = new PpeSettingsViewModel(device);
            var boxes = Show(page);
            Assert.Equal("Bright", ((dynamic)boxes[1].SelectedItem!).String);      // stand-in: light LEDs 2
            page.Light_Brightness = 0x40;
            boxes[1].SelectedIndex = 4;                                             // pulsed bright
            boxes[0].SelectedIndex = 2;                                             // wheel disabled
            page.Apply();
        });
        // The device is disposed before the simulator is queried, and the Open below makes a
        // second connection over the same simulator, so the checks after reopening see only what
        // Apply stored, not state left in the first page.
        device.Dispose();
        // The first field follows the brightness in hex: 0x40 set above reads back as "40", and
        // the default 255 later reads as "FF".
        Assert.Equal("40 1 4 1", sim.Get("THEME1 0"));
        Assert.Equal("1 30", sim.Get("WHEELS"));

        device = Open(sim);
        Ui.Run(() =>
        {
            var page = new PpeSettingsViewModel(device);
            var boxes = Show(page);
            Assert.Equal(0x40u, page.Light_Brightness);
            Assert.Equal(PatchPadEvoLEDMode.PPE_LEDs_pulsed_Bright, ((dynamic)boxes[1].SelectedItem!).Value);
            Assert.Equal(PatchPadEvoWheelAction.Action_Disable, ((dynamic)boxes[0].SelectedItem!).Value);

            // Defaults already stores the wheel values on the device, as the WHEELS check right
            // after it shows, and it resets the page's brightness and LED mode before any Apply.
            page.Defaults();
            Assert.Equal("0 0", sim.Get("WHEELS"));                                 // wheel defaults saved too
            Assert.Equal(255u, page.Light_Brightness);
            Assert.Equal(PatchPadEvoLEDMode.PPE_LEDs_pulsed_Dull, ((dynamic)boxes[1].SelectedItem!).Value);
            page.Apply();                                                           // OK after Defaults
        });
        device.Dispose();
        Assert.Equal("FF 1 3 1", sim.Get("THEME1 0"));
        Assert.Equal("00 1 3 1", sim.Get("THEME1 1"));
    }
}
