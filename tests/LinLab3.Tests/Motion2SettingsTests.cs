// The Motion 2 settings page (M2SettingsViewModel): Apply and its four calibration wizards, whose
// dialogs (the Material.Dialog stand-in) are answered as a user would, over the Motion 2 stand-in.
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using LinLab.SerialDevices;
using Obvavia;
using Obvavia.LinLab3;
using Obvavia.LinLab3.ViewModels;
using Obvavia.Motion2;

namespace LinLab3.Tests;

public class Motion2SettingsTests
{
    /// <summary>A Motion 2 on a fresh stand-in, its settings page, the calibration requests it
    /// receives and the dialogs that open.</summary>
    private sealed class Page : IDisposable
    {
        public readonly SimDevice Sim = SimDevice.Start("m2");
        public readonly Motion2Device Device;
        public readonly M2SettingsViewModel Vm;
        /// <summary>
        /// Tests replace this list with the one Ui.AnswerDialogs returns, so Run can count the
        /// wizard's dialogs as they open and close.
        /// </summary>
        public List<Window> Dialogs = new();
        /// <summary>
        /// Holds only the calibration requests, with tabs turned into spaces so tests can compare
        /// them with plain strings. The Traffic handler and Sent both lock it, and Sent hands back
        /// a copy.
        /// </summary>
        private readonly List<string> _Sent = new();

        public Page()
        {
            Device = new Motion2Device(new DeviceConnection(new SerialBasicConnection(Sim.PortName)));
            // The page is built over the device only after the device has reported its volatile
            // info.
            Ui.WaitFor(() => Device.VolatileInfo != null);
            Vm = new M2SettingsViewModel(Device);
            Sim.Traffic += (_, request, _) =>
            {
                // Keeps only requests that start with JOYCAL, ANGLE C or ZCAL, and ignores all
                // other traffic to the device.
                if (request.StartsWith("JOYCAL") || request.StartsWith("ANGLE C") || request.StartsWith("ZCAL"))
                    lock (_Sent) _Sent.Add(request.Replace('\t', ' '));
            };
            GlobalWindows.ShowSettingsWindow();     // the wizards' dialogs belong to it
        }

        public string[] Sent { get { lock (_Sent) return _Sent.ToArray(); } }

        /// <summary>Runs the wizard; returns once its last dialog has closed and it has gone on.</summary>
        public void Run(ReactiveUI.ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> command, int dialogs)
        {
            // This only starts the command. Its dialogs are answered by the handler that
            // Ui.AnswerDialogs set up, not by this method.
            command.Execute().Subscribe();
            // The dialog count must match exactly and every dialog must be hidden, so a wizard
            // that opens an extra step or leaves one open makes this wait time out.
            Ui.WaitFor(() => Dialogs.Count == dialogs && Dialogs.All(d => !d.IsVisible));
            // The wizard may still send requests after its last dialog closes, so a fixed pause
            // and a drain of queued UI-thread jobs come before the caller reads Sent.
            Thread.Sleep(700);
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }

        public void Dispose()
        {
            // The device is disposed before the simulated port it talks through.
            Device.Dispose();
            Sim.Dispose();
        }
    }

    [Fact]
    public void Run_current_and_joystick_dead_zone_survive_Apply_and_reopening()
    {
        Ui.Run(() =>
        {
            using var page = new Page();
            page.Vm.XRun = 120;
            page.Vm.JoystickDeadzone = 7.5;

            page.Vm.Apply();

            // Apply writes asynchronously, so the test waits until the device holds the new values
            // rather than asserting at once.
            Ui.WaitFor(() => page.Sim.Get("CURRENT X") == "120 50" && page.Sim.Get("JOYDEADZONE") == "7.5");
            // A new view model over the same device must read the values back from the device,
            // which shows that Apply reached it and did not only change the first view model.
            var reopened = new M2SettingsViewModel(page.Device);
            Assert.Equal(120, reopened.XRun);
            Assert.Equal(7.5, reopened.JoystickDeadzone);
        });
    }

    [Fact]
    public void Focus_displacement_is_rear_minus_front_focus_and_applied()
    {
        Ui.Run(() =>
        {
            using var page = new Page();
            page.Sim.Handle("PZ\t120000");                             // rear objective in focus at 1200 um
            Ui.WaitFor(() => page.Device.VolatileInfo!.Z == 120000);
            // Only the first dialog is answered here, with next. The second step stays open until
            // Z has been moved to the front position below.
            var dialogs = Ui.AnswerDialogs("next");
            page.Vm.FocusDisplacementCalibrationCommand.Execute().Subscribe();
            Ui.WaitFor(() => dialogs.Count == 2);                     // the second step is open
            page.Sim.Handle("PZ\t20000");                              // front one at 200 um
            Ui.WaitFor(() => page.Device.VolatileInfo!.Z == 20000);

            Ui.AnswerDialogs("finish");
            // Worked example: 120000 − 20000 = 100000 device units, shown as 1000 um. Apply then
            // writes the unscaled 100000 to OBJDISP.
            Ui.WaitFor(() => page.Vm.ObjectiveDisplacementDistance == 1000);
            page.Vm.Apply();
            Ui.WaitFor(() => page.Sim.Get("OBJDISP") == "100000");
        });
    }

    [Fact]
    public void Focus_displacement_cancelled_at_its_first_step_changes_nothing()
    {
        Ui.Run(() =>
        {
            using var page = new Page();
            page.Vm.ObjectiveDisplacementDistance = 250;              // a finished run would give 0: Z stays
            page.Dialogs = Ui.AnswerDialogs("cancel");
            // Run waits for exactly one dialog, so cancelling must end the wizard without opening
            // a second step.
            page.Run(page.Vm.FocusDisplacementCalibrationCommand, 1);
            Assert.Equal(250, page.Vm.ObjectiveDisplacementDistance);
        });
    }

    /// <summary>
    /// Cancelling at the second dialog still sends the full centre and range sequence. Only
    /// cancelling at the first dialog sends nothing.
    /// </summary>
    [Theory]
    [InlineData(new[] { "ok", "ok", "ok" }, new[] { "JOYCALC", "JOYCALR 1", "JOYCALR 0" })]
    [InlineData(new[] { "ok", "cancel" }, new[] { "JOYCALC", "JOYCALR 1", "JOYCALR 0" })]
    [InlineData(new[] { "cancel" }, new string[0])]
    public void Joystick_calibration_centre_then_range(string[] answers, string[] sent)
    {
        Ui.Run(() =>
        {
            using var page = new Page();
            page.Dialogs = Ui.AnswerDialogs(answers);
            page.Run(page.Vm.JoystickCalibrationCommand, answers.Length);
            Assert.Equal(sent, page.Sent);
        });
    }

    /// <summary>
    /// Declining the first question sends nothing. Accepting leads through three steps, at 90, −90
    /// and finally a plain ANGLE C.
    /// </summary>
    [Theory]
    [InlineData(new[] { "yes", "next", "next", "next" }, new[] { "ANGLE C 90", "ANGLE C -90", "ANGLE C" })]
    [InlineData(new[] { "no" }, new string[0])]
    public void Angle_sensor_calibration_at_plus_minus_90_and_zero(string[] answers, string[] sent)
    {
        Ui.Run(() =>
        {
            using var page = new Page();
            page.Dialogs = Ui.AnswerDialogs(answers);
            page.Run(page.Vm.AngleSensorCalibrationCommand, answers.Length);
            Assert.Equal(sent, page.Sent);
        });
    }

    /// <summary>
    /// The value 250 is typed into the first dialog. The sample branch and the objective branch
    /// both send ZCAL and then ZCAL 250, and the objective branch asks for one more confirmation.
    /// Cancelling at the second step sends nothing.
    /// </summary>
    [Theory]
    [InlineData(new[] { "next", "sample", "ok" }, new[] { "ZCAL", "ZCAL 250" })]
    [InlineData(new[] { "next", "objective", "ok", "ok" }, new[] { "ZCAL", "ZCAL 250" })]
    [InlineData(new[] { "next", "cancel" }, new string[0])]
    public void Z_focus_calibration_over_the_typed_distance(string[] answers, string[] sent)
    {
        Ui.Run(() =>
        {
            using var page = new Page();
            page.Dialogs = Ui.AnswerDialogs("250", answers);
            page.Run(page.Vm.ZFocusCalibrationCommand, answers.Length);
            Assert.Equal(sent, page.Sent);
        });
    }

    [Fact]
    public void Z_focus_distance_that_is_not_a_number_is_refused_by_the_dialog()
    {
        Ui.Run(() =>
        {
            using var page = new Page();
            // The typed distance does not parse as a number, so pressing next must leave the
            // dialog open and show a visible Not a number message.
            page.Dialogs = Ui.AnswerDialogs("25O", new[] { "next" });

            page.Vm.ZFocusCalibrationCommand.Execute().Subscribe();
            Ui.WaitFor(() => page.Dialogs.Count == 1 && page.Dialogs[0].GetVisualDescendants().OfType<TextBlock>()
                .Any(t => t.IsVisible && t.Text == "Not a number"));

            Assert.True(page.Dialogs[0].IsVisible);                  // Next did not close it
            // Cancel is pressed by raising the routed Click event on the button whose Tag is
            // cancel, as a user's click would.
            page.Dialogs[0].GetVisualDescendants().OfType<Button>().First(b => Equals(b.Tag, "cancel"))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Ui.WaitFor(() => !page.Dialogs[0].IsVisible);
            // A refused distance followed by cancel sends no calibration request at all.
            Assert.Empty(page.Sent);
        });
    }
}
