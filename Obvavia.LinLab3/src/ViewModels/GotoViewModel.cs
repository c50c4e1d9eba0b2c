/*
 * Holds typed absolute targets for X, Y, Z, A and C, parsing each entered string into a double and
 * marking that axis valid or invalid. The valid flags feed the can-execute observables of three
 * move commands: one sends X, Y and Z together, the others send A or C alone, each converting the
 * last good value to raw device units. With a device, the constructor first runs the parameterless
 * one to build validation and commands, then seeds targets from the device's current readout. It
 * then keeps the title in sync with the device's Description setting and refreshes the per-axis
 * enabled flags on each readout event.
 */
using System;
using System.Reactive;
using ReactiveUI;
using Obvavia.Motion8;
using Obvavia.LinLab3.Util;
using Serilog;
using Obvavia.Motion8.Utils;

namespace Obvavia.LinLab3.ViewModels
{
    /// <summary>
    /// Lets the user type absolute targets in microns for each axis; text that does not parse
    /// blocks that axis's move command.
    /// </summary>
    public class GotoViewModel : ViewModelBase
    {
        /// <summary>
        /// May be null when the parameterless constructor is used; every command and setup method
        /// checks it, so such an instance accepts input but sends nothing.
        /// </summary>
        private readonly Motion8Device _Motion8;

        /// <summary>
        /// Last successfully parsed targets; the string properties format these for the view and
        /// the move methods convert them with MicronsToM8Raw.
        /// </summary>
        private double _X;

        private double _Y;

        private double _Z;

        private double _A;

        private double _C;

        private string _Title;

        /// <summary>
        /// Written by the string setters on every assignment, true on a good parse and false on a
        /// bad one.
        /// </summary>
        private bool _XValid;

        private bool _YValid;

        private bool _ZValid;

        private bool _AValid;

        private bool _CValid;

        /// <summary>
        /// Set only from Motion8_NewDroData, so they stay false on an instance that has no device.
        /// </summary>
        private bool _XEnabled;

        private bool _YEnabled;

        private bool _ZEnabled;

        private bool _AEnabled;
        private bool _CEnabled;

        public string Title
        {
            get
            {
                return _Title;
            }

            set
            {
                this.RaiseAndSetIfChanged<GotoViewModel, string>(ref _Title, value, "Title");
            }
        }

        public string X
        {
            get
            {
                // A rejected entry does not change what this returns: after typing "abc" over 100,
                // _X is still 100 and the getter still formats 100.
                return _X.ToString();
            }

            set
            {
                // The default number styles accept exponents and thousands separators, so "1e3"
                // parses as 1000; an empty string fails and marks X invalid.
                if (double.TryParse(value, out double result))
                {
                    XValid = true;
                    // Re-entering the same number still sets XValid true but raises no X change,
                    // since the stored value is unchanged.
                    this.RaiseAndSetIfChanged<GotoViewModel, double>(ref _X, result, "X");
                    return;
                }

                XValid = false;
                // The throw after setting XValid lets the binding show a validation error while _X
                // keeps the last good value; Y, Z, A and C do the same.
                throw DataValidationHelper.NotANumber();
            }
        }

        public string Y
        {
            get
            {
                return _Y.ToString();
            }

            set
            {
                if (double.TryParse(value, out double result))
                {
                    YValid = true;
                    this.RaiseAndSetIfChanged(ref _Y, result, "Y");
                    return;
                }

                YValid = false;
                throw DataValidationHelper.NotANumber();
            }
        }

        public string Z
        {
            get
            {
                return _Z.ToString();
            }

            set
            {
                if (double.TryParse(value, out double result))
                {
                    ZValid = true;
                    this.RaiseAndSetIfChanged(ref _Z, result, "Z");
                    return;
                }

                ZValid = false;
                throw DataValidationHelper.NotANumber();
            }
        }

        public string A
        {
            get
            {
                return _A.ToString();
            }

            set
            {
                if (double.TryParse(value, out double result))
                {
                    AValid = true;
                    this.RaiseAndSetIfChanged<GotoViewModel, double>(ref _A, result, "A");
                    return;
                }

                AValid = false;
                throw DataValidationHelper.NotANumber();
            }
        }

        public string C
        {
            get
            {
                return _C.ToString();
            }

            set
            {
                if (double.TryParse(value, out double result))
                {
                    CValid = true;
                    this.RaiseAndSetIfChanged(ref _C, result, "C");
                    return;
                }

                CValid = false;
                throw DataValidationHelper.NotANumber();
            }
        }

        public bool XValid
        {
            get
            {
                return _XValid;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _XValid, value, "XValid");
            }
        }

        public bool YValid
        {
            get
            {
                return _YValid;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _YValid, value, "YValid");
            }
        }

        public bool ZValid
        {
            get
            {
                return _ZValid;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _ZValid, value, "ZValid");
            }
        }

        public bool AValid
        {
            get
            {
                return _AValid;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _AValid, value, "AValid");
            }
        }

        public bool CValid
        {
            get
            {
                return _CValid;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _CValid, value, "CValid");
            }
        }

        public bool XEnabled
        {
            get
            {
                return _XEnabled;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _XEnabled, value, "XEnabled");
            }
        }

        public bool YEnabled
        {
            get
            {
                return _YEnabled;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _YEnabled, value, "YEnabled");
            }
        }

        public bool ZEnabled
        {
            get
            {
                return _ZEnabled;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _ZEnabled, value, "ZEnabled");
            }
        }

        public bool AEnabled
        {
            get
            {
                return _AEnabled;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _AEnabled, value, "AEnabled");
            }
        }

        public bool CEnabled
        {
            get
            {
                return _CEnabled;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _CEnabled, value, "CEnabled");
            }
        }

        public ReactiveCommand<Unit, Unit> MoveXyzCommand { get; }

        public ReactiveCommand<Unit, Unit> MoveACommand { get; }

        public ReactiveCommand<Unit, Unit> MoveCCommand { get; }

        public GotoViewModel()
        {
            // Only X, Y and Z start valid; A and C start false, so their move commands stay
            // disabled until a number is entered for them.
            _Title = "";

            // Set on the fields, so no change notification fires here; WhenAnyValue still emits
            // these starting values when the commands subscribe below.
            _XValid = true;
            _YValid = true;
            _ZValid = true;

            // One bad X, Y or Z entry disables the whole XYZ move, because all three go in one
            // call.
            IObservable<bool> moveXyzCommand_CanExecute = this.WhenAnyValue((GotoViewModel x) => x.XValid, (GotoViewModel x) => x.YValid, (GotoViewModel x) => x.ZValid, (bool xValid, bool yValid, bool zValid) => xValid && yValid && zValid);
            MoveXyzCommand = ReactiveCommand.Create(MoveXyzCommandMethod, moveXyzCommand_CanExecute);

            // WhenAnyValue emits the current AValid first, so this command starts disabled unless
            // seeding below sets A.
            IObservable<bool> moveACommand_CanExecute = this.WhenAnyValue((GotoViewModel x) => x.AValid);
            MoveACommand = ReactiveCommand.Create(MoveACommandMethod, moveACommand_CanExecute);

            IObservable<bool> moveCCommand_CanExecute = this.WhenAnyValue((GotoViewModel x) => x.CValid);
            MoveCCommand = ReactiveCommand.Create(MoveCCommandMethod, moveCCommand_CanExecute);
        }

        public GotoViewModel(Motion8Device motion)
            : this()
        {
            // Stored before the null check, so a null device leaves the instance in the same state
            // as the parameterless constructor.
            _Motion8 = motion;

            if (_Motion8 != null)
            {
                // Fields are set from the current positions before the handlers are attached, and
                // only for axes that exist and have data; others stay at 0.
                SetValuesToCurrentPositions();

                // From here on, Description setting changes reload the title and each readout
                // event refreshes the enabled flags.
                _Motion8.SettingChanged += Motion8_SettingChanged;
                _Motion8.NewDroData += Motion8_NewDroData;

                // Title stays at the empty string set in the parameterless constructor when there
                // is no device.
                ReloadTitle();
            }
        }

        private void ReloadTitle()
        {
            Title = WindowTitle.Get("Goto_Window", _Motion8);
        }

        private void Motion8_SettingChanged(object? sender, SettingChangedEventArgs e)
        {
            // Only the Description setting affects the title; every other setting name is ignored.
            if (e.Setting.Equals("Description"))
            {
                ReloadTitle();
            }
        }

        private void MoveXyzCommandMethod()
        {
            if (_Motion8 != null)
            {
                // Logs the string properties, which are the same stored doubles that are sent,
                // formatted as text.
                Log.Information("Goto VM - X:{X}, Y:{Y}, Z:{Z} (Device {Device})", X, Y, Z, _Motion8.LocalID);
                // Sends the last valid parsed values, which may differ from text the user is still
                // editing.
                _Motion8.AbsoluteXYZ(_X.MicronsToM8Raw(), _Y.MicronsToM8Raw(), _Z.MicronsToM8Raw());
            }
        }

        private void MoveACommandMethod()
        {
            if (_Motion8 != null)
            {
                Log.Information("Goto VM - A:{A} (Device {Device})", A, _Motion8.LocalID);
                // Same microns-to-raw conversion as the XYZ move, called as a static method rather
                // than in extension form.
                _Motion8.Absolute(Axis.A, Motion8.Utils.ExtensionMethods.MicronsToM8Raw(_A));
            }
        }

        private void MoveCCommandMethod()
        {
            if (_Motion8 != null)
            {
                Log.Information("Goto VM - C:{C} (Device {Device})", C, _Motion8.LocalID);
                _Motion8.Absolute(Axis.C, Motion8.Utils.ExtensionMethods.MicronsToM8Raw(_C));
            }
        }

        private void SetValuesToCurrentPositions()
        {
            if (_Motion8 != null)
            {
                // An axis is seeded only if the device reports it and its readout entry is
                // non-null. Assigning through the property parses the formatted text back, so a
                // seeded axis is marked valid and raises change notifications.
                if (_Motion8.HasX && _Motion8.DroData.X != null)
                {
                    X = Motion8.Utils.ExtensionMethods.M8RawToMicrons(_Motion8.DroData.X.Position).ToString();
                }

                if (_Motion8.HasY && _Motion8.DroData.Y != null)
                {
                    Y = Motion8.Utils.ExtensionMethods.M8RawToMicrons(_Motion8.DroData.Y.Position).ToString();
                }

                if (_Motion8.HasZ && _Motion8.DroData.Z != null)
                {
                    Z = Motion8.Utils.ExtensionMethods.M8RawToMicrons(_Motion8.DroData.Z.Position).ToString();
                }

                if (_Motion8.HasA && _Motion8.DroData.A != null)
                {
                    // Seeding A this way sets AValid true, which enables MoveACommand from the
                    // start; if the device has no A axis or no A data, A stays 0 and its command
                    // stays disabled.
                    A = Motion8.Utils.ExtensionMethods.M8RawToMicrons(_Motion8.DroData.A.Position).ToString();
                }

                if (_Motion8.HasC && _Motion8.DroData.C != null)
                {
                    C = Motion8.Utils.ExtensionMethods.M8RawToMicrons(_Motion8.DroData.C.Position).ToString();
                }
            }

        }

        private void Motion8_NewDroData(object? sender, DeviceDroDataEventArgs e)
        {
            // Reads the values carried by the event rather than _Motion8.DroData, so the flags
            // reflect this update alone.
            AxesValues<DroData> droValues = e.Values;
            // Enabled state comes only from live data; until the first update every axis reads as
            // disabled.
            XEnabled = (droValues.X != null && droValues.X.IsEnabled);
            // Each flag needs a non-null entry for its axis and IsEnabled true; an axis missing
            // from this update turns its flag false until a later update reports it.
            YEnabled = (droValues.Y != null && droValues.Y.IsEnabled);
            ZEnabled = (droValues.Z != null && droValues.Z.IsEnabled);
            AEnabled = (droValues.A != null && droValues.A.IsEnabled);
            CEnabled = (droValues.C != null && droValues.C.IsEnabled);
        }
    }
}
