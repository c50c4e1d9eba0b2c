/*
 * Drives relative jog moves on a Motion2Device. Each axis has a step size, held as a double and
 * edited as text, and a family of commands moves by plus or minus that step. Parsing a step size
 * sets a per-axis validity flag that gates the commands using that axis, and a successful parse
 * also pushes the new step to the device through SetStepControl. When a device is given, step
 * sizes are seeded from the device, the title follows its Description setting, and volatile data
 * updates which axes are enabled.
 */
using ReactiveUI;
using Serilog;
using Obvavia.Motion8.Utils;
using Obvavia.LinLab3.Util;
using System.Reactive;
using Obvavia.Motion2;

namespace Obvavia.LinLab3.ViewModels
{
    public class M2JogViewModel : ViewModelBase
    {
        /// <summary>
        /// Readonly and assigned only in the device constructor; while it is null, every jog
        /// command method returns without moving anything.
        /// </summary>
        private readonly Motion2Device? _Device;
        /// <summary>
        /// All validity flags start false, so no jog command can run until its step size has
        /// parsed; with a device, SetStepSizes makes X, Y, Z and A valid.
        /// </summary>
        private bool _XStepSizeValid;
        private bool _YStepSizeValid;
        private bool _ZStepSizeValid;
        private bool _AStepSizeValid;
        private bool _CStepSizeValid;
        /// <summary>
        /// Last parsed step sizes; a failed parse leaves the matching field unchanged. Each command
        /// applies one of them with a sign chosen by its direction.
        /// </summary>
        private double _XStepSize;
        private double _YStepSize;
        private double _ZStepSize;
        private double _AStepSize;
        private double _CStepSize;
        private string _Title;
        private bool _XEnabled;
        private bool _YEnabled;
        private bool _ZEnabled;
        private bool _AEnabled;
        private bool _CEnabled;

        /// <summary>
        /// Only wires commands here; each command's ability to run comes from the validity flags of
        /// the axes it moves.
        /// </summary>
        public M2JogViewModel()
        {
            _Title = "";

            var validationX = this.WhenAnyValue(x => x.XStepSizeValid);
            var validationY = this.WhenAnyValue(x => x.YStepSizeValid);
            var validationZ = this.WhenAnyValue(x => x.ZStepSizeValid);
            var validationA = this.WhenAnyValue(x => x.AStepSizeValid);
            var validationC = this.WhenAnyValue(x => x.CStepSizeValid);
            // Diagonal moves use both X and Y, so they need both step sizes valid. For example, X
            // "10" and Y "" yields false, which leaves only the left and right XY commands
            // enabled.
            var validationXy = this.WhenAnyValue(
                x => x.XStepSizeValid,
                x => x.YStepSizeValid,
                (xValid, yValid) =>
                {
                    return xValid && yValid;
                });

            // Source assumes y positive is in up direction
            XyUpCommand = ReactiveCommand.Create(
                XyUpCommandMethod,
                validationY);
            XyUpRightCommand = ReactiveCommand.Create(
                XyUpRightCommandMethod,
                validationXy);
            XyRightCommand = ReactiveCommand.Create(
                XyRightCommandMethod,
                validationX);
            XyDownRightCommand = ReactiveCommand.Create(
                XyDownRightCommandMethod,
                validationXy);
            XyDownCommand = ReactiveCommand.Create(
                XyDownCommandMethod,
                validationY);
            XyDownLeftCommand = ReactiveCommand.Create(
                XyDownLeftCommandMethod,
                validationXy);
            XyLeftCommand = ReactiveCommand.Create(
                XyLeftCommandMethod,
                validationX);
            XyUpLeftCommand = ReactiveCommand.Create(
                XyUpLeftCommandMethod,
                validationXy);

            ZUpCommand = ReactiveCommand.Create(
                ZUpCommandMethod,
                validationZ);
            ZDownCommand = ReactiveCommand.Create(
                ZDownCommandMethod,
                validationZ);
            AUpCommand = ReactiveCommand.Create(
                AUpCommandMethod,
                validationA);
            ADownCommand = ReactiveCommand.Create(
                ADownCommandMethod,
                validationA);
            CUpCommand = ReactiveCommand.Create(
                CUpCommandMethod,
                validationC);
            CDownCommand = ReactiveCommand.Create(
                CDownCommandMethod,
                validationC);
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the commands and flags exist before
        /// SetStepSizes writes through the setters.
        /// </summary>
        public M2JogViewModel(Motion2Device? motion) : this()
        {
            _Device = motion;

            if (_Device != null)
            {
                // Set the Step Size
                SetStepSizes();

                // Register to motion device setting change events
                _Device.SettingChanged += Motion8_SettingChanged;

                // Register new volatile info events
                _Device.NewVolatileData += Device_NewVolatileData;
                
                ReloadTitle();
            }
        }

        public string Title
        {
            get => _Title;
            set => this.RaiseAndSetIfChanged(ref _Title, value);
        }

        public bool XStepSizeValid
        {
            get => _XStepSizeValid;
            set => this.RaiseAndSetIfChanged(ref _XStepSizeValid, value);
        }

        public bool YStepSizeValid
        {
            get => _YStepSizeValid;
            set => this.RaiseAndSetIfChanged(ref _YStepSizeValid, value);
        }

        public bool ZStepSizeValid
        {
            get => _ZStepSizeValid;
            set => this.RaiseAndSetIfChanged(ref _ZStepSizeValid, value);
        }

        public bool AStepSizeValid
        {
            get => _AStepSizeValid;
            set => this.RaiseAndSetIfChanged(ref _AStepSizeValid, value);
        }

        public bool CStepSizeValid
        {
            get => _CStepSizeValid;
            set => this.RaiseAndSetIfChanged(ref _CStepSizeValid, value);
        }

        public string XStepSize
        {
            get => _XStepSize.ToString();
            set
            {
                // For example, "25" pushes 25 converted by MicronsToM8Raw to the device, stores 25
                // and enables the X commands. "abc" sets the flag false and throws, keeping the
                // previous step.
                bool success = double.TryParse(value, out double newXStepSize);
                if (success)
                {
                    // The device is updated before the flag and field, on every successful parse
                    // even if the number is unchanged. A value read in SetStepSizes is therefore
                    // written straight back after converting to microns and back.
                    _Device?.SetStepControlX(newXStepSize.MicronsToM8Raw());
                    XStepSizeValid = true;
                    this.RaiseAndSetIfChanged(ref _XStepSize, newXStepSize);
                }
                else
                {
                    XStepSizeValid = false;
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        public string YStepSize
        {
            get => _YStepSize.ToString();
            set
            {
                bool success = double.TryParse(value, out double newYStepSize);
                if (success)
                {
                    // Same pattern as X; YStepSizeValid gates up, down and, together with X, the
                    // four diagonals.
                    _Device?.SetStepControlY(newYStepSize.MicronsToM8Raw());
                    YStepSizeValid = true;
                    this.RaiseAndSetIfChanged(ref _YStepSize, newYStepSize);
                }
                else
                {
                    YStepSizeValid = false;
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        public string ZStepSize
        {
            get => _ZStepSize.ToString();
            set
            {
                bool success = double.TryParse(value, out double newZStepSize);
                if (success)
                {
                    // Same pattern; ZStepSizeValid gates ZUp and ZDown only.
                    _Device?.SetStepControlZ(newZStepSize.MicronsToM8Raw());
                    ZStepSizeValid = true;
                    this.RaiseAndSetIfChanged(ref _ZStepSize, newZStepSize);
                }
                else
                {
                    ZStepSizeValid = false;
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        public string AStepSize
        {
            get => _AStepSize.ToString();
            set
            {
                bool success = double.TryParse(value, out double newAStepSize);
                if (success)
                {
                    // A's step goes to SetStepControlA and gates AUp and ADown.
                    _Device?.SetStepControlA(newAStepSize.MicronsToM8Raw());
                    AStepSizeValid = true;
                    this.RaiseAndSetIfChanged(ref _AStepSize, newAStepSize);
                }
                else
                {
                    AStepSizeValid = false;
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        public string CStepSize
        {
            get => _CStepSize.ToString();
            set
            {
            }
        }

        /// <summary>
        /// These start false and are set only by NewVolatileData, so before the first update every
        /// axis reads as disabled.
        /// </summary>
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

        /// <summary>
        /// Eight XY commands cover the compass directions; the straight ones depend on one axis's
        /// flag, the diagonal ones on both.
        /// </summary>
        public ReactiveCommand<Unit, Unit> XyUpCommand { get; }
        public ReactiveCommand<Unit, Unit> XyUpRightCommand { get; }
        public ReactiveCommand<Unit, Unit> XyRightCommand { get; }
        public ReactiveCommand<Unit, Unit> XyDownRightCommand { get; }
        public ReactiveCommand<Unit, Unit> XyDownCommand { get; }
        public ReactiveCommand<Unit, Unit> XyDownLeftCommand { get; }
        public ReactiveCommand<Unit, Unit> XyLeftCommand { get; }
        public ReactiveCommand<Unit, Unit> XyUpLeftCommand { get; }
        public ReactiveCommand<Unit, Unit> ZUpCommand { get; }
        public ReactiveCommand<Unit, Unit> ZDownCommand { get; }
        public ReactiveCommand<Unit, Unit> AUpCommand { get; }
        public ReactiveCommand<Unit, Unit> ADownCommand { get; }
        public ReactiveCommand<Unit, Unit> CUpCommand { get; }
        public ReactiveCommand<Unit, Unit> CDownCommand { get; }

        private void ReloadTitle()
        {
            Title = WindowTitle.Get("Jog_Move_Window", _Device);
        }

        private void Motion8_SettingChanged(object? sender, SettingChangedEventArgs e)
        {
            // Only the Description setting triggers a title refresh.
            if (e.Setting.Equals("Description"))
                ReloadTitle();
        }

        /// <summary>
        /// Called for each device data update: it mirrors four axis-enabled flags and keeps C off.
        /// Step sizes are not refreshed here, so they reflect only construction and later edits.
        /// </summary>
        private void Device_NewVolatileData(object? sender, M2VolatileInfoEventArgs e)
        {
            XEnabled = e.VolatileInfo.XAxisEnabled;
            YEnabled = e.VolatileInfo.YAxisEnabled;
            ZEnabled = e.VolatileInfo.ZAxisEnabled;
            AEnabled = e.VolatileInfo.AAxisEnabled;
            CEnabled = false;
        }

        /// <summary>
        /// Reads each step from the device and converts it with M8RawToMicrons before assigning the
        /// text. The setters then re-parse it, set the validity flags and call SetStepControl
        /// again.
        /// </summary>
        private void SetStepSizes()
        {
            if (_Device != null)
            {
                XStepSize = _Device.GetStepControlX().M8RawToMicrons().ToString();
                YStepSize = _Device.GetStepControlY().M8RawToMicrons().ToString();
                ZStepSize = _Device.GetStepControlZ().M8RawToMicrons().ToString();
                AStepSize = _Device.GetStepControlA().M8RawToMicrons().ToString();
                CStepSize = "0";
            }
            else
            {
                XStepSize = "10";
                YStepSize = "10";
                ZStepSize = "10";
                AStepSize = "10";
                CStepSize = "10";
            }
        }

        /// <summary>
        /// X and Z are passed as zero, so only Y moves, by the positive Y step.
        /// </summary>
        private void XyUpCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 Jog VM - XyUp - X:{X}, Y:{Y} (Device {Device})", 0, _YStepSize, _Device.ConnectionName);

                _Device.RelativeXYZ(0, _YStepSize.MicronsToM8Raw(), 0);
            }
        }

        /// <summary>
        /// Diagonals move the full step on each axis rather than splitting it. With both steps at
        /// 10, the move is 10 in X and 10 in Y, about 14.1 along the diagonal.
        /// </summary>
        private void XyUpRightCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 Jog VM - XyUpRight - X:{X}, Y:{Y} (Device {Device})", _XStepSize, _YStepSize, _Device.ConnectionName);

                _Device.RelativeXYZ(_XStepSize.MicronsToM8Raw(), _YStepSize.MicronsToM8Raw(), 0);
            }
        }

        private void XyRightCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 Jog VM - XyRight - X:{X}, Y:{Y} (Device {Device})", _XStepSize, 0, _Device.ConnectionName);
                _Device.RelativeXYZ(_XStepSize.MicronsToM8Raw(), 0, 0);
            }
        }

        private void XyDownRightCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 Jog VM - XyDownRight - X:{X}, Y:{Y} (Device {Device})", _XStepSize, -_YStepSize, _Device.ConnectionName);
                // Unary minus applies to the converted raw value, because the method call binds
                // tighter than negation; the log prints the negated step before conversion.
                _Device.RelativeXYZ(_XStepSize.MicronsToM8Raw(), -_YStepSize.MicronsToM8Raw(), 0);
            }
        }

        private void XyDownCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 Jog VM - XyDown - X:{X}, Y:{Y} (Device {Device})", 0, -_YStepSize, _Device.ConnectionName);
                _Device.RelativeXYZ(0, -_YStepSize.MicronsToM8Raw(), 0);
            }
        }

        private void XyDownLeftCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 Jog VM - XyDownLeft - X:{X}, Y:{Y} (Device {Device})", -_XStepSize, -_YStepSize, _Device.ConnectionName);
                _Device.RelativeXYZ(-_XStepSize.MicronsToM8Raw(), -_YStepSize.MicronsToM8Raw(), 0);
            }
        }

        private void XyLeftCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 Jog VM - XyLeft - X:{X}, Y:{Y} (Device {Device})", -_XStepSize, 0, _Device.ConnectionName);
                // Left is negative X, with Y and Z held at zero.
                _Device.RelativeXYZ(-_XStepSize.MicronsToM8Raw(), 0, 0);
            }
        }

        /// <summary>
        /// Up-left pairs negative X with positive Y, each by its own full step.
        /// </summary>
        private void XyUpLeftCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 Jog VM - XyUpLeft - X:{X}, Y:{Y} (Device {Device})", -_XStepSize, _YStepSize, _Device.ConnectionName);
                _Device.RelativeXYZ(-_XStepSize.MicronsToM8Raw(), _YStepSize.MicronsToM8Raw(), 0);
            }
        }

        private void ZUpCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 Jog VM - ZUp - Z:{Z} (Device {Device})", _ZStepSize, _Device.ConnectionName);
                // Z jogs reuse the XYZ relative call with X and Y set to zero; up is positive Z.
                _Device.RelativeXYZ(0, 0, _ZStepSize.MicronsToM8Raw());
            }
        }

        private void ZDownCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 Jog VM - ZDown - Z:{Z} (Device {Device})", -_ZStepSize, _Device.ConnectionName);
                _Device.RelativeXYZ(0, 0, -_ZStepSize.MicronsToM8Raw());
            }
        }

        private void AUpCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 Jog VM - AUp - A:{A} (Device {Device})", _AStepSize, _Device.ConnectionName);
                // A has its own relative call, separate from the XYZ moves, and down negates the
                // converted step.
                _Device.RelativeA(_AStepSize.MicronsToM8Raw());
            }
        }

        private void ADownCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 Jog VM - ADown - A:{A} (Device {Device})", -_AStepSize, _Device.ConnectionName);
                _Device.RelativeA(-_AStepSize.MicronsToM8Raw());
            }
        }

        private void CUpCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("Jog VM - CUp - C:{C} (Device {Device})", _CStepSize, _Device.ConnectionName);
            }
        }

        private void CDownCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("Jog VM - CDown - C:{C} (Device {Device})", -_CStepSize, _Device.ConnectionName);
            }
        }
    }
}
