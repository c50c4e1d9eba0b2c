/*
 * Holds target coordinates for an absolute move on a Motion2Device and sends that move on request.
 * Each axis is edited as text and parsed into a double. The parse result sets a per-axis validity
 * flag, and the move commands watch those flags, so a non-number disables the matching command.
 * When a device is given, the fields start from its current positions, the title follows its
 * Description setting, and incoming volatile data sets which axes show as enabled. Commands
 * convert the stored doubles with MicronsToM8Raw before calling the device.
 */
using Obvavia.Motion2;
using ReactiveUI;
using Serilog;
using Obvavia.Motion8.Utils;
using Obvavia.LinLab3.Util;
using System.Reactive;

namespace Obvavia.LinLab3.ViewModels
{
    public class M2GotoViewModel : ViewModelBase
    {
        /// <summary>
        /// Null when built by the parameterless constructor; the move commands check it and do
        /// nothing while it is null.
        /// </summary>
        private Motion2Device? _Device;
        /// <summary>
        /// Last successfully parsed targets; a failed parse in a string setter leaves the matching
        /// field unchanged.
        /// </summary>
        private double _X;
        private double _Y;
        private double _Z;
        private double _A;
        private double _C;
        private string _Title;
        /// <summary>
        /// Only X, Y and Z start valid; A and C default to false, so their commands stay disabled
        /// until a value for that axis parses.
        /// </summary>
        private bool _XValid;
        private bool _YValid;
        private bool _ZValid;
        private bool _AValid;
        private bool _CValid;
        /// <summary>
        /// These start false and change only from device data, not from anything the user edits.
        /// </summary>
        private bool _XEnabled;
        private bool _YEnabled;
        private bool _ZEnabled;
        private bool _AEnabled;
        private bool _CEnabled;

        /// <summary>
        /// Builds the commands so each can run only while its axes hold parsed numbers.
        /// </summary>
        public M2GotoViewModel()
        {
            _Title = "";
            _XValid = true;
            _YValid = true;
            _ZValid = true;

            // Command options selector
            var validationX = this.WhenAnyValue(
                x => x.XValid,
                x => x.YValid,
                x => x.ZValid,
                (xValid, yValid, zValid) =>
                {
                    // The non-short-circuit & gives the same result as && on bools. For example, X
                    // "5", Y "x", Z "2" yields false and disables MoveXyzCommand.
                    return xValid & yValid & zValid;
                });
            MoveXyzCommand = ReactiveCommand.Create(
                MoveXyzCommandMethod,
                validationX);

            var validationA = this.WhenAnyValue(
                x => x.AValid);
            MoveACommand = ReactiveCommand.Create(
                MoveACommandMethod,
                validationA);

            var validationC = this.WhenAnyValue(
                x => x.CValid);
            MoveCCommand = ReactiveCommand.Create(
                MoveCCommandMethod,
                validationC);
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the validity flags and commands exist before
        /// the positions below are written through the setters.
        /// </summary>
        public M2GotoViewModel(Motion2Device? motion) : this()
        {
            _Device = motion;

            // With a null device the targets stay at zero, no events are subscribed and Title
            // stays empty.
            if (_Device != null)
            {
                // Set the positions
                SetValuesToCurrentPositions();

                // Register to motion device setting change events
                _Device.SettingChanged += Motion8_SettingChanged;

                // Register new volatile info events
                _Device.NewVolatileData += Device_NewVolatileData;
                
                // The title is loaded after the subscriptions; later Description changes refresh
                // it through Motion8_SettingChanged.
                ReloadTitle();
            }
        }

        public string Title
        {
            get => _Title;
            set => this.RaiseAndSetIfChanged(ref _Title, value);
        }

        public string X
        {
            // Formats with the current culture, the same culture double.TryParse uses in the
            // setter, so a shown value parses back to the same number.
            get => _X.ToString();
            set
            {
                // For example, "12.5" stores 12.5 and sets XValid true. "abc" sets XValid false,
                // which disables MoveXyzCommand, then throws while _X keeps its previous value.
                bool success = double.TryParse(value, out double newX);
                if (success)
                {
                    XValid = true;
                    this.RaiseAndSetIfChanged(ref _X, newX);
                }
                else
                {
                    XValid = false;
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        public string Y
        {
            get => _Y.ToString();
            set
            {
                bool success = double.TryParse(value, out double newY);
                if (success)
                {
                    YValid = true;
                    this.RaiseAndSetIfChanged(ref _Y, newY);
                }
                else
                {
                    YValid = false;
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        public string Z
        {
            get => _Z.ToString();
            set
            {
                bool success = double.TryParse(value, out double newZ);
                if (success)
                {
                    ZValid = true;
                    this.RaiseAndSetIfChanged(ref _Z, newZ);
                }
                else
                {
                    ZValid = false;
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        public string A
        {
            get => _A.ToString();
            set
            {
                // Same parse pattern as X; a valid A enables MoveACommand, which watches only
                // AValid.
                bool success = double.TryParse(value, out double returnedA);
                if (success)
                {
                    AValid = true;
                    this.RaiseAndSetIfChanged(ref _A, returnedA);
                }
                else
                {
                    AValid = false;
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        public string C
        {
            get => _C.ToString();
            set
            {
                bool success = double.TryParse(value, out double returnedC);
                if (success)
                {
                    CValid = true;
                    this.RaiseAndSetIfChanged(ref _C, returnedC);
                }
                else
                {
                    CValid = false;
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        public bool XValid
        {
            get => _XValid;
            set => this.RaiseAndSetIfChanged(ref _XValid, value);
        }

        public bool YValid
        {
            get => _YValid;
            set => this.RaiseAndSetIfChanged(ref _YValid, value);
        }

        public bool ZValid
        {
            get => _ZValid;
            set => this.RaiseAndSetIfChanged(ref _ZValid, value);
        }

        public bool AValid
        {
            get => _AValid;
            set => this.RaiseAndSetIfChanged(ref _AValid, value);
        }

        public bool CValid
        {
            get => _CValid;
            set => this.RaiseAndSetIfChanged(ref _CValid, value);
        }

        public bool XEnabled
        {
            get => _XEnabled;
            set => this.RaiseAndSetIfChanged(ref _XEnabled, value);
        }

        public bool YEnabled
        {
            get => _YEnabled;
            set => this.RaiseAndSetIfChanged(ref _YEnabled, value);
        }

        public bool ZEnabled
        {
            get => _ZEnabled;
            set => this.RaiseAndSetIfChanged(ref _ZEnabled, value);
        }

        public bool AEnabled
        {
            get => _AEnabled;
            set => this.RaiseAndSetIfChanged(ref _AEnabled, value);
        }

        public bool CEnabled
        {
            get => _CEnabled;
            set => this.RaiseAndSetIfChanged(ref _CEnabled, value);
        }

        public ReactiveCommand<Unit, Unit> MoveXyzCommand { get; }
        public ReactiveCommand<Unit, Unit> MoveACommand { get; }
        public ReactiveCommand<Unit, Unit> MoveCCommand { get; }

        private void ReloadTitle()
        {
            Title = WindowTitle.Get("Goto_Window", _Device);
        }

        private void Motion8_SettingChanged(object? sender, SettingChangedEventArgs e)
        {
            // Only a change to the Description setting refreshes the title; other settings are
            // ignored here.
            if (e.Setting.Equals("Description"))
                ReloadTitle();
        }

        private void MoveXyzCommandMethod()
        {
            if (_Device != null)
            {
                // Logs the string forms of the targets, while the device receives the stored
                // doubles converted by MicronsToM8Raw.
                Log.Information("M2 Goto VM - X:{X}, Y:{Y}, Z:{Z} (Device {Device})", X, Y, Z, _Device.ConnectionName);

                // Moves all three axes in one absolute call, using the last parsed values.
                _Device.AbsoluteXYZ(_X.MicronsToM8Raw(),
                    _Y.MicronsToM8Raw(),
                    _Z.MicronsToM8Raw());
            }
        }

        private void MoveACommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 Goto VM - A:{A} (Device {Device})", A, _Device.ConnectionName);

                _Device.AbsoluteA(_A.MicronsToM8Raw());
            }
        }

        private void MoveCCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 Goto VM - C:{C} (Device {Device})", C, _Device.ConnectionName);
            }
        }

        /// <summary>
        /// Seeds the editable targets from the device's positions once; later volatile data updates
        /// only the enabled flags, so typed targets are never overwritten.
        /// </summary>
        private void SetValuesToCurrentPositions()
        {
            // Set the dependent values
            if (_Device != null && _Device.VolatileInfo != null)
            {
                // Goes through the string setters, so each raw position is converted with
                // M8RawToMicrons, formatted, parsed back, and marks its axis valid. This is what
                // first makes AValid true.
                X = _Device.VolatileInfo.X.M8RawToMicrons().ToString();
                Y = _Device.VolatileInfo.Y.M8RawToMicrons().ToString();
                Z = _Device.VolatileInfo.Z.M8RawToMicrons().ToString();
                A = _Device.VolatileInfo.A.M8RawToMicrons().ToString();

                if (_Device.VolatileInfo != null)
                {
                    // Only A's enabled flag is taken here; X, Y and Z wait for the first
                    // NewVolatileData event.
                    AEnabled = _Device.VolatileInfo.AAxisEnabled;
                }
            }
        }

        /// <summary>
        /// Runs on each device data update, copying the four axis-enabled flags and turning C off
        /// whatever the incoming data says.
        /// </summary>
        private void Device_NewVolatileData(object? sender, M2VolatileInfoEventArgs e)
        {
            XEnabled = e.VolatileInfo.XAxisEnabled;
            YEnabled = e.VolatileInfo.YAxisEnabled;
            ZEnabled = e.VolatileInfo.ZAxisEnabled;
            AEnabled = e.VolatileInfo.AAxisEnabled;
            CEnabled = false;
        }
    }
}
