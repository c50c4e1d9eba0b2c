/*
 * A developer-facing view model for one Motion8Rack. It turns the rack's versions, error control
 * registers and accelerometer port data into display strings, and offers reactive commands that
 * set the fan mode or push a user temperature to the rack. The parameterless constructor only
 * builds the commands. The rack constructor chains to it, stores the rack, subscribes to
 * NewDebugInfo and takes the first port snapshots. Each debug info event replaces DebugInfo and
 * refreshes the error register text, and it refreshes the port snapshots only when the two
 * accelerometer ID flags change. Missing data shows the "DeveloperWindow_Empty" resource string.
 */
namespace Obvavia.LinLab3.ViewModels
{
    using System.Reactive;
    using ReactiveUI;
    using Obvavia.Motion8.Utils;
    using Obvavia.Motion8;
    using Obvavia.LinLab3.Util;

    /// <summary>
    /// Developer view model.
    /// </summary>
    public class DevViewModel : ViewModelBase
    {
        /// <summary>
        /// Null when the parameterless constructor is used, so every getter, command method and
        /// StartTemperatureLog checks it before touching the rack.
        /// </summary>
        private Motion8Rack _Motion8;
        private double _UserTemperature;
        private DebugInfo _DebugInfo;
        /// <summary>
        /// Port snapshot taken in the rack constructor and re-read only when the debug info ID
        /// flags change, not on every event.
        /// </summary>
        private AccInfo _Port1;
        private AccInfo _Port2;
        /// <summary>
        /// Last seen AccId11 and AccId12 values from debug info. Both start false, so the first
        /// event with either flag set forces a port refresh.
        /// </summary>
        private bool _Id11;
        private bool _Id12;

        /// <summary>
        /// Initializes a new instance of the 
        /// <see cref="DevViewModel"/> class.
        /// </summary>
        public DevViewModel()
        {
            // Created without a canExecute observable, so the commands stay enabled even without a
            // rack; in that case each method does nothing.
            this.FanAutoCommand = ReactiveUI.ReactiveCommand.Create(this.FanAutoMethod);
            this.FanSpeedLowCommand = ReactiveUI.ReactiveCommand.Create(this.FanSpeedLowMethod);
            this.FanSpeedMediumLowCommand = ReactiveUI.ReactiveCommand.Create(this.FanSpeedMediumLowMethod);
            this.FanSpeedMediumHighCommand = ReactiveUI.ReactiveCommand.Create(this.FanSpeedMediumHighMethod);
            this.FanSpeedHighCommand = ReactiveUI.ReactiveCommand.Create(this.FanSpeedHighMethod);
            this.UserTemperatureCommand = ReactiveUI.ReactiveCommand.Create(this.SetUserTemperatureMethod);
        }

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="DevViewModel"/> class.
        /// </summary>
        /// <param name="motion8">Obvavia Motion 8 rack.</param>
        public DevViewModel(Motion8Rack motion8)
            : this()
        {
            this._Motion8 = motion8;
            // Events from the rack drive all later updates of DebugInfo, the register strings and
            // the port version strings.
            this._Motion8.NewDebugInfo += this.Motion8_NewDebugInfo;
            // These snapshots feed the four AccPort getters until Motion8_NewDebugInfo replaces
            // them.
            this._Port1 = this._Motion8.GetAccInfoPort1();
            this._Port2 = this._Motion8.GetAccInfoPort2();
        }

        /// <summary>
        /// Gets fan auto speed command.
        /// </summary>
        public ReactiveCommand<Unit, Unit> FanAutoCommand { get; }

        /// <summary>
        /// Gets fan speed low command.
        /// </summary>
        public ReactiveCommand<Unit, Unit> FanSpeedLowCommand { get; }

        /// <summary>
        /// Gets fan speed medium low command.
        /// </summary>
        public ReactiveCommand<Unit, Unit> FanSpeedMediumLowCommand { get; }

        /// <summary>
        /// Gets fan speed medium high command.
        /// </summary>
        public ReactiveCommand<Unit, Unit> FanSpeedMediumHighCommand { get; }

        /// <summary>
        /// Gets fan speed high command.
        /// </summary>
        public ReactiveCommand<Unit, Unit> FanSpeedHighCommand { get; }

        /// <summary>
        /// Gets set user temperature command.
        /// </summary>
        public ReactiveCommand<Unit, Unit> UserTemperatureCommand { get; }

        /// <summary>
        /// Gets rack version for display.
        /// </summary>
        public string RackVersion
        {
            get
            {
                if (this._Motion8 == null)
                {
                    // Returned when the view model was built without a rack; otherwise the rack's
                    // Version text is shown.
                    return DynamicResource.GetString("DeveloperWindow_Empty");
                }

                return this._Motion8.Version.ToString();
            }
        }

        /// <summary>
        /// Gets BoB loader version for display.
        /// </summary>
        public string BobLoaderVersion
        {
            get
            {
                // Starts as the placeholder and is replaced only when a rack, a loader version and
                // a usable major number are all present.
                string ctrlOut = DynamicResource.GetString("DeveloperWindow_Empty");

                if (this._Motion8 != null)
                {
                    System.Version bobLoader = this._Motion8.BobVersions.Loader;
                    if (bobLoader != null)
                    {
                        // A major number of 0xFFFF is treated as no loader version, so the
                        // placeholder text stays.
                        if (bobLoader.Major != 0xFFFF)
                        {
                            ctrlOut = this._Motion8.BobVersions.Loader.ToString();
                        }
                    }
                }

                return ctrlOut;
            }
        }

        /// <summary>
        /// Gets BoB version for display.
        /// </summary>
        public string BobVersion
        {
            get
            {
                string ctrlOut = DynamicResource.GetString("DeveloperWindow_Empty");

                if (this._Motion8 != null)
                {
                    LoaderMainVersion bob = this._Motion8.BobVersions;
                    if (bob != null)
                    {
                        // The same 0xFFFF rule applies to the main version. For example, Main
                        // 1.2.3 with hardware revision 4 gives "1.2.3 (HW:4)".
                        if (bob.Main.Major != 0xFFFF)
                        {
                            ctrlOut = $"{bob.Main.ToString()} (HW:{bob.HardwareRevision})";
                        }
                    }
                }

                return ctrlOut;
            }
        }

        /// <summary>
        /// Gets or sets user temperature for display.
        /// </summary>
        public double UserTemperature
        {
            get
            {
                return this._UserTemperature;
            }

            set
            {
                // Raises a change only when the value differs. SetUserTemperatureMethod reads this
                // value when the command runs.
                this.RaiseAndSetIfChanged(ref this._UserTemperature, value);
            }
        }

        /// <summary>
        /// Gets or sets debug information for display.
        /// </summary>
        public DebugInfo DebugInfo
        {
            get
            {
                return this._DebugInfo;
            }

            set
            {
                // Raises a change for DebugInfo only. AccEcr and BobEcr are derived, so the event
                // handler raises them itself.
                this.RaiseAndSetIfChanged(ref this._DebugInfo, value);
            }
        }

        /// <summary>
        /// Gets the error control registry for the accelerometer interface
        /// for display.
        /// </summary>
        public string AccEcr
        {
            get
            {
                // Null until the first debug info event arrives, so the view shows the placeholder
                // before then.
                if (this.DebugInfo == null)
                {
                    return DynamicResource.GetString("DeveloperWindow_Empty");
                }

                // X8 gives eight uppercase hex digits with leading zeros, so a register value of
                // 255 displays as "0x000000FF".
                return $"0x{this.DebugInfo.AccEcr:X8}";
            }
        }

        /// <summary>
        /// Gets the error control registry for the BoB interface
        /// for display.
        /// </summary>
        public string BobEcr
        {
            get
            {
                if (this.DebugInfo == null)
                {
                    return DynamicResource.GetString("DeveloperWindow_Empty");
                }

                return $"0x{this.DebugInfo.BobEcr:X8}";
            }
        }

        /// <summary>
        /// Gets the accelerometer 1 version for display.
        /// </summary>
        public string AccPort1Version
        {
            get
            {
                // The checks short-circuit left to right, so Valid and Version are read only once
                // the snapshot exists. An invalid port also shows the placeholder.
                if (this._Port1 is null || !this._Port1.Valid || this._Port1.Version is null)
                {
                    return DynamicResource.GetString("DeveloperWindow_Empty");
                }

                return this._Port1.Version.ToString();
            }
        }

        /// <summary>
        /// Gets the accelerometer 1 loader version for display.
        /// </summary>
        public string AccPort1LoaderVersion
        {
            get
            {
                // The same guard applies as for the port version, but it checks LoaderVersion, so
                // one of the two can show while the other is empty.
                if (this._Port1 is null || !this._Port1.Valid || this._Port1.LoaderVersion is null)
                {
                    return DynamicResource.GetString("DeveloperWindow_Empty");
                }

                return this._Port1.LoaderVersion.ToString();
            }
        }

        /// <summary>
        /// Gets the accelerometer 2 version for display.
        /// </summary>
        public string AccPort2Version
        {
            get
            {
                // Port 2 follows the same rule, using its own snapshot.
                if (this._Port2 is null || !this._Port2.Valid || this._Port2.Version is null)
                {
                    return DynamicResource.GetString("DeveloperWindow_Empty");
                }

                return this._Port2.Version.ToString();
            }
        }

        /// <summary>
        /// Gets the accelerometer 2 loader version for display.
        /// </summary>
        public string AccPort2LoaderVersion
        {
            get
            {
                if (this._Port2 is null || !this._Port2.Valid || this._Port2.LoaderVersion is null)
                {
                    return DynamicResource.GetString("DeveloperWindow_Empty");
                }

                return this._Port2.LoaderVersion.ToString();
            }
        }

        /// <summary>
        /// The fan command methods all follow one pattern: log the rack ID, then send the setting.
        /// Nothing happens when no rack is attached.
        /// </summary>
        private void FanAutoMethod()
        {
            if (this._Motion8 != null)
            {
                // Serilog renders the rack ID in hex through the {Rack:X} format in the message
                // template.
                Serilog.Log.Information(
                    "Dev VM - Fan Auto (Rack {Rack:X})",
                    this._Motion8.LocalRackID);
                this._Motion8?.SetFanAuto();
            }
        }

        private void FanSpeedLowMethod()
        {
            if (this._Motion8 != null)
            {
                Serilog.Log.Information(
                    "Dev VM - Fan Speed Low (Rack {Rack:X})",
                    this._Motion8.LocalRackID);
                // Sets a fixed speed level. FanAutoMethod instead hands fan control back to the
                // rack's own logic through SetFanAuto.
                this._Motion8?.SetFanSpeed(FanSpeed.Low);
            }
        }

        private void FanSpeedMediumLowMethod()
        {
            if (this._Motion8 != null)
            {
                Serilog.Log.Information(
                    "Dev VM - Fan Speed Medium Low (Rack {Rack:X})",
                    this._Motion8.LocalRackID);
                this._Motion8?.SetFanSpeed(FanSpeed.MediumLow);
            }
        }

        private void FanSpeedMediumHighMethod()
        {
            if (this._Motion8 != null)
            {
                Serilog.Log.Information(
                    "Dev VM - Fan Speed Medium High (Rack {Rack:X})",
                    this._Motion8.LocalRackID);
                this._Motion8?.SetFanSpeed(FanSpeed.MediumHigh);
            }
        }

        private void FanSpeedHighMethod()
        {
            if (this._Motion8 != null)
            {
                Serilog.Log.Information(
                    "Dev VM - Fan Speed High (Rack {Rack:X})",
                    this._Motion8.LocalRackID);
                this._Motion8?.SetFanSpeed(FanSpeed.High);
            }
        }

        /// <summary>
        /// Runs from UserTemperatureCommand.
        /// </summary>
        private void SetUserTemperatureMethod()
        {
            if (this._Motion8 != null)
            {
                Serilog.Log.Information(
                    "Dev VM - Set User Temperature Log (Rack {Rack:X})",
                    this._Motion8.LocalRackID);
                // Sends whatever UserTemperature holds when the command runs, so the bound input
                // must be updated first.
                TemperatureLogging.SetUserTemperature(this._Motion8, this.UserTemperature);
            }
        }

        /// <summary>
        /// Start temperature logging.
        /// </summary>
        /// <param name="path">Full path of the log.</param>
        public void StartTemperatureLog(string path)
        {
            if (this._Motion8 != null)
            {
                Serilog.Log.Information(
                    "Dev VM - Temperature Log (Rack {Rack:X})",
                    this._Motion8.LocalRackID);
                TemperatureLogging.Start(this._Motion8, path);
            }
        }

        /// <summary>
        /// Handles the rack's debug info event. It runs only when the rack constructor subscribed
        /// it.
        /// </summary>
        private void Motion8_NewDebugInfo(object sender, DebugInfoEventArgs e)
        {
            // Assigned first so that the ID comparison below, and the register getters, read the
            // new values.
            this.DebugInfo = e.Info;

            // Test if devices have changed
            if (this._Motion8 != null)
            {
                // For example, if the stored flags are false/false and an event brings true/false,
                // the stored flags are updated, both ports are re-read and four changes are
                // raised. A following event that also brings true/false triggers no refresh.
                if (this.DebugInfo.AccId11 != this._Id11 ||
                    this.DebugInfo.AccId12 != this._Id12)
                {
                    this._Id11 = this.DebugInfo.AccId11;
                    this._Id12 = this.DebugInfo.AccId12;

                    // Port info is fetched again from the rack because a change in the ID flags
                    // suggests the connected accelerometers changed.
                    this._Port1 = this._Motion8.GetAccInfoPort1();
                    this._Port2 = this._Motion8.GetAccInfoPort2();
                    this.RaisePropertyChanged(nameof(this.AccPort1Version));
                    this.RaisePropertyChanged(nameof(this.AccPort1LoaderVersion));
                    this.RaisePropertyChanged(nameof(this.AccPort2Version));
                    this.RaisePropertyChanged(nameof(this.AccPort2LoaderVersion));
                }
            }
            
            // Raised on every event because both register strings are computed from the DebugInfo
            // just replaced.
            this.RaisePropertyChanged(nameof(this.AccEcr));
            this.RaisePropertyChanged(nameof(this.BobEcr));
        }
    }
}
