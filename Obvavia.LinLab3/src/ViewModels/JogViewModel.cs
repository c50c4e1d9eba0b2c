/*
 * Lets a user jog a motion device by fixed steps. Five text step sizes (X, Y, Z, A, C) are parsed,
 * sent to the device with SetStepControl and stored as doubles, and each parse result sets a
 * validity flag. Those flags feed the canExecute observables of fourteen ReactiveCommands, so a
 * button can run only while its axis step text parses. Each command sends one relative move built
 * from the stored step sizes converted with MicronsToM8Raw. When built with a device, the
 * constructor loads the step sizes from the device and subscribes to its setting and DRO events,
 * which keep the title and the per-axis enabled flags current.
 */
using ReactiveUI;
using Obvavia.LinLab3.Util;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;
using Serilog;
using System;
using System.Reactive;

namespace Obvavia.LinLab3.ViewModels
{
    /// <summary>
    /// View model behind the jog window; every device call goes through a null check on _Motion8,
    /// so an instance without a device accepts input but moves nothing.
    /// </summary>
    public class JogViewModel : ViewModelBase
    {
        /// <summary>
        /// Device being jogged; stays null when only the parameterless constructor runs.
        /// </summary>
        private Obvavia.Motion8.Motion8Device _Motion8;

        /// <summary>
        /// Parse result of the last text written to the matching step-size property; false until
        /// the first successful parse, which keeps that axis's commands disabled.
        /// </summary>
        private bool _XStepSizeValid;
        private bool _YStepSizeValid;
        private bool _ZStepSizeValid;
        private bool _AStepSizeValid;
        private bool _CStepSizeValid;

        /// <summary>
        /// Last successfully parsed step size per axis, in the units the commands pass to
        /// MicronsToM8Raw; a failed parse leaves the previous value here.
        /// </summary>
        private double _XStepSize;
        private double _YStepSize;
        private double _ZStepSize;
        private double _AStepSize;
        private double _CStepSize;

        private string _Title;

        /// <summary>
        /// Per-axis enabled state as reported in the device's DRO data, exposed for the view.
        /// </summary>
        private bool _XEnabled;
        private bool _YEnabled;
        private bool _ZEnabled;
        private bool _AEnabled;
        private bool _CEnabled;

        /// <summary>
        /// Builds the commands and runs first for both constructors, so the commands exist before
        /// any step size is set and their observables see the later SetStepSizes updates.
        /// </summary>
        public JogViewModel()
        {
            _Title = "";

            // WhenAnyValue emits the current value and then each change, so the commands start
            // disabled (all flags are false) and enable as soon as a step size parses.
            IObservable<bool> isxvalid = this.WhenAnyValue(x => x.XStepSizeValid);
            IObservable<bool> isyvalid = this.WhenAnyValue(x => x.YStepSizeValid);
            IObservable<bool> iszvalid = this.WhenAnyValue(x => x.ZStepSizeValid);
            IObservable<bool> isavalid = this.WhenAnyValue(x => x.AStepSizeValid);
            IObservable<bool> iscvalid = this.WhenAnyValue(x => x.CStepSizeValid);

            // Diagonal moves use both the X and Y steps, so they need both flags; X valid with Y
            // invalid gives false and disables all four diagonals.
            IObservable<bool> xandyvalid = this.WhenAnyValue(x => x.XStepSizeValid, x => x.YStepSizeValid, (xValid, yValid) => xValid && yValid);

            XyUpCommand = ReactiveCommand.Create(XyUpCommandMethod, isyvalid);
            XyUpRightCommand = ReactiveCommand.Create(XyUpRightCommandMethod, xandyvalid);
            XyRightCommand = ReactiveCommand.Create(XyRightCommandMethod, isxvalid);
            XyDownRightCommand = ReactiveCommand.Create(XyDownRightCommandMethod, xandyvalid);
            XyDownCommand = ReactiveCommand.Create(XyDownCommandMethod, isyvalid);
            XyDownLeftCommand = ReactiveCommand.Create(XyDownLeftCommandMethod, xandyvalid);
            XyLeftCommand = ReactiveCommand.Create(XyLeftCommandMethod, isxvalid);
            XyUpLeftCommand = ReactiveCommand.Create(XyUpLeftCommandMethod, xandyvalid);

            ZUpCommand = ReactiveCommand.Create(ZUpCommandMethod, iszvalid);
            ZDownCommand = ReactiveCommand.Create(ZDownCommandMethod, iszvalid);

            AUpCommand = ReactiveCommand.Create(AUpCommandMethod, isavalid);
            ADownCommand = ReactiveCommand.Create(ADownCommandMethod, isavalid);

            CUpCommand = ReactiveCommand.Create(CUpCommandMethod, iscvalid);
            CDownCommand = ReactiveCommand.Create(CDownCommandMethod, iscvalid);


        }

        /// <summary>
        /// Chains to the parameterless constructor so the commands exist, then attaches the device.
        /// </summary>
        public JogViewModel(Motion8Device motion):
            this()
        {
            _Motion8 = motion;

            if (_Motion8 != null)
            {
                // Must run after the commands exist; it writes through the public step-size
                // setters, which also send each value back to the device and set the validity
                // flags.
                SetStepSizes();

                // These handlers are attached only when a device is given, so otherwise Title
                // stays empty and the enabled flags stay false.
                _Motion8.SettingChanged += Motion8_SettingChanged;
                _Motion8.NewDroData += Motion8_NewDroData;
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



        /// <summary>
        /// Text-facing step size for X; the getter formats the stored double and the setter parses
        /// with double.TryParse, both in the current culture, so a value read back parses again.
        /// </summary>
        public string XStepSize
        {
            get
            {
                return _XStepSize.ToString();
            }
           
            set
            {
                double x = 0;

                if (double.TryParse(value, out x))
                {
                    // The device gets the new step before the stored value changes, and it is sent
                    // even when the text parses to the number already stored.
                    if (_Motion8 != null)
                    {
                        _Motion8.SetStepControl(Axis.X,x.MicronsToM8Raw());
                    }
                    
    
                    // Set before the value is stored so the X commands enable again right away
                    // after an earlier failed parse.
                    XStepSizeValid = true;
                    this.RaiseAndSetIfChanged(ref _XStepSize, x);
                }
                else
                {
                    // The stored _XStepSize keeps its last good value, but this flag disables the
                    // X and diagonal commands until valid text arrives.
                    XStepSizeValid = false;

                    // The exception leaves the setter, so whoever set the property sees the parse
                    // failure; the stored value and the device are not touched.
                    throw DataValidationHelper.NotANumber();
                }
                
            }
        }

        /// <summary>
        /// Same parse, send, flag and store sequence as XStepSize, for Y; a failure here disables
        /// up, down and the four diagonal commands.
        /// </summary>
        public string YStepSize
        {
            get
            {
                return _YStepSize.ToString();
            }

            set
            {
                double x = 0;

                if (double.TryParse(value, out x))
                {
                    if (_Motion8 != null)
                    {
                        _Motion8.SetStepControl(Axis.Y, x.MicronsToM8Raw());
                    }

                    YStepSizeValid = true;
                    this.RaiseAndSetIfChanged(ref _YStepSize, x);
                }
                else
                {
                    YStepSizeValid = false;

                    throw DataValidationHelper.NotANumber();

                }

            }
        }

        /// <summary>
        /// Same sequence for Z; its flag gates only ZUpCommand and ZDownCommand.
        /// </summary>
        public string ZStepSize
        {
            get
            {
                return _ZStepSize.ToString();
            }

            set
            {
                double x = 0;

                if (double.TryParse(value, out x))
                {
                    if (_Motion8 != null)
                    {
                        _Motion8.SetStepControl(Axis.Z, x.MicronsToM8Raw());
                    }

                    ZStepSizeValid = true;
                    this.RaiseAndSetIfChanged(ref _ZStepSize, x);
                }
                else
                {
                    ZStepSizeValid = false;

                    throw DataValidationHelper.NotANumber();

                }

            }
        }

        /// <summary>
        /// Same sequence for A; its flag gates only AUpCommand and ADownCommand.
        /// </summary>
        public string AStepSize
        {
            get
            {
                return _AStepSize.ToString();
            }

            set
            {
                double x = 0;

                if (double.TryParse(value, out x))
                {
                    if (_Motion8 != null)
                    {
                        _Motion8.SetStepControl(Axis.A, x.MicronsToM8Raw());
                    }

                    AStepSizeValid = true;
                    this.RaiseAndSetIfChanged(ref _AStepSize, x);
                }
                else
                {
                    AStepSizeValid = false;

                    throw DataValidationHelper.NotANumber();

                }

            }
        }

        /// <summary>
        /// Same sequence for C; its flag gates only CUpCommand and CDownCommand.
        /// </summary>
        public string CStepSize
        {
            get
            {
                return _CStepSize.ToString();
            }            

            set
            {
                double x = 0;

                if (double.TryParse(value, out x))
                {
                    if (_Motion8 != null)
                    {
                        _Motion8.SetStepControl(Axis.C, x.MicronsToM8Raw());
                    }

                    CStepSizeValid = true;
                    this.RaiseAndSetIfChanged(ref _CStepSize, x);
                }
                else
                {
                    CStepSizeValid = false;

                    throw DataValidationHelper.NotANumber();

                }

            }
        }

       

        /// <summary>
        /// Updated on each DRO event from the device; these flags do not gate the commands, which
        /// depend only on the step-size validity flags.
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
        /// Created once in the parameterless constructor; each wraps one private command method
        /// below and is gated by the observables built there.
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

        /// <summary>
        /// WindowTitle.Get receives the "Jog_Move_Window" key together with the current device.
        /// </summary>
        private void ReloadTitle()
        {
            Title = WindowTitle.Get("Jog_Move_Window", _Motion8);
        }


        /// <summary>
        /// Only a change to the "Description" setting rebuilds the title; other settings are
        /// ignored.
        /// </summary>
        private void Motion8_SettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (e.Setting.Equals("Description"))
            {
                ReloadTitle();
            }
        }

        /// <summary>
        /// A missing axis entry, or an IsEnabled that is anything but true, yields false for that
        /// axis.
        /// </summary>
        private void Motion8_NewDroData(object sender, DeviceDroDataEventArgs e)
        {
            XEnabled = (e.Values.X != null && e.Values.X.IsEnabled == true);
            YEnabled = (e.Values.Y != null && e.Values.Y.IsEnabled == true);
            ZEnabled = (e.Values.Z != null && e.Values.Z.IsEnabled == true);
            AEnabled = (e.Values.A != null && e.Values.A.IsEnabled == true);
            CEnabled = (e.Values.C != null && e.Values.C.IsEnabled == true);
        }

        /// <summary>
        /// Reads each axis's step control from the device, converts it with M8RawToMicrons and
        /// writes the text through the public setters, so each value is parsed again and sent back
        /// to the device with SetStepControl.
        /// </summary>
        private void SetStepSizes()
        {
            if (_Motion8 !=  null)
            {
                XStepSize = _Motion8.GetStepControl(Axis.X).M8RawToMicrons().ToString();
                YStepSize = _Motion8.GetStepControl(Axis.Y).M8RawToMicrons().ToString();
                ZStepSize = _Motion8.GetStepControl(Axis.Z).M8RawToMicrons().ToString();
                AStepSize = _Motion8.GetStepControl(Axis.A).M8RawToMicrons().ToString();
                CStepSize = _Motion8.GetStepControl(Axis.C).M8RawToMicrons().ToString();
            }

            else
            {
                XStepSize = 10.ToString();
                YStepSize = 10.ToString();
                ZStepSize = 10.ToString();
                AStepSize = 10.ToString();
                CStepSize = 10.ToString();
            }
        }

        /// <summary>
        /// Up is +Y: moves Y by one step with X and Z zero; the log records the step size before
        /// conversion, while the device gets the converted value.
        /// </summary>
        private void XyUpCommandMethod()
        {
            if (_Motion8 != null)
            {
                Log.Information("Jog VM - XyUp - X:{X}, Y:{Y} (Device {Device})", 0, _YStepSize, _Motion8.LocalID);
                _Motion8.RelativeXYZ(0, _YStepSize.MicronsToM8Raw(), 0);
            }
        }

        /// <summary>
        /// Diagonals move X and Y together, each by its own step, so with an X step of 10 and a Y
        /// step of 5 the move is (+10, +5) before conversion.
        /// </summary>
        private void XyUpRightCommandMethod()
        {
            if (_Motion8 != null)
            {
                Log.Information("Jog VM - XyUpRight - X:{X}, Y:{Y} (Device {Device})", _XStepSize, _YStepSize, _Motion8.LocalID);
                _Motion8.RelativeXYZ(_XStepSize.MicronsToM8Raw(), _YStepSize.MicronsToM8Raw(), 0);
            }
        }

        private void XyRightCommandMethod()
        {
            if (_Motion8 != null)
            {
                Log.Information("Jog VM - XyRight - X:{X}, Y:{Y} (Device {Device})", _XStepSize, 0, _Motion8.LocalID);
                _Motion8.RelativeXYZ(_XStepSize.MicronsToM8Raw(), 0, 0);
            }

        }

        /// <summary>
        /// Down is -Y and right is +X; the sign is applied to the converted raw value.
        /// </summary>
        private void XyDownRightCommandMethod()
        {
            if (_Motion8 != null)
            {
                Log.Information("Jog VM - XyDownRight - X:{X}, Y:{Y} (Device {Device})", _XStepSize, -_YStepSize, _Motion8.LocalID);
                _Motion8.RelativeXYZ(_XStepSize.MicronsToM8Raw(), -_YStepSize.MicronsToM8Raw(), 0);
            }

        }

        private void XyDownCommandMethod()
        {
            if (_Motion8 != null)
            {
                Log.Information("Jog VM - XyDown - X:{X}, Y:{Y} (Device {Device})", 0, -_YStepSize, _Motion8.LocalID);
                _Motion8.RelativeXYZ(0, -_YStepSize.MicronsToM8Raw(), 0);
            }

        }

        
        /// <summary>
        /// Left is -X and down is -Y, both negated after conversion.
        /// </summary>
        private void XyDownLeftCommandMethod()
        {
            if (_Motion8 != null)
            {
                Log.Information("Jog VM - XyDownLeft - X:{X}, Y:{Y} (Device {Device})", -_XStepSize, -_YStepSize, _Motion8.LocalID);
                _Motion8.RelativeXYZ(-_XStepSize.MicronsToM8Raw(), -_YStepSize.MicronsToM8Raw(), 0);
            }

        }

        private void XyLeftCommandMethod()
        {
            if (_Motion8 != null)
            {
                Log.Information("Jog VM - XyLeft - X:{X}, Y:{Y} (Device {Device})", -_XStepSize, 0, _Motion8.LocalID);
                _Motion8.RelativeXYZ(-_XStepSize.MicronsToM8Raw(), 0, 0);
            }

        }
        private void XyUpLeftCommandMethod()
        {
            if (_Motion8 != null)
            {
                Log.Information("Jog VM - XyUpLeft - X:{X}, Y:{Y} (Device {Device})", -_XStepSize, _YStepSize, _Motion8.LocalID);
                _Motion8.RelativeXYZ(-_XStepSize.MicronsToM8Raw(), _YStepSize.MicronsToM8Raw(), 0);
            }

        }

        /// <summary>
        /// Z steps use the same RelativeXYZ call with X and Y zero, unlike A and C, which use the
        /// single-axis Relative call.
        /// </summary>
        private void ZUpCommandMethod()
        {
            if (_Motion8 != null)
            {
                Log.Information("Jog VM - ZUp - Z:{Z} (Device {Device})", _ZStepSize, _Motion8.LocalID);
                _Motion8.RelativeXYZ(0, 0, _ZStepSize.MicronsToM8Raw());
            }
        }

        private void ZDownCommandMethod()
        {
            if (_Motion8 != null)
            {
                Log.Information("Jog VM - ZDown - Z:{Z} (Device {Device})", -_ZStepSize, _Motion8.LocalID);
                _Motion8.RelativeXYZ(0, 0, -_ZStepSize.MicronsToM8Raw());
            }
        }

        /// <summary>
        /// A uses the same MicronsToM8Raw conversion as the linear axes.
        /// </summary>
        private void AUpCommandMethod()
        {
            if (_Motion8 != null)
            {
                Log.Information("Jog VM - AUp - A:{A} (Device {Device})", _AStepSize, _Motion8.LocalID);
                _Motion8.Relative(Axis.A, _AStepSize.MicronsToM8Raw());
            }
        }

        private void ADownCommandMethod()
        {
            if (_Motion8 != null)
            {
                Log.Information("Jog VM - ADown - A:{A} (Device {Device})", -_AStepSize, _Motion8.LocalID);
                _Motion8.Relative(Axis.A, -_AStepSize.MicronsToM8Raw());
            }
        }

        /// <summary>
        /// C also uses MicronsToM8Raw; up sends the positive step.
        /// </summary>
        private void CUpCommandMethod()
        {
            if (_Motion8 != null)
            {
                Log.Information("Jog VM - CUp - C:{C} (Device {Device})", _CStepSize, _Motion8.LocalID);
                _Motion8.Relative(Axis.C, _CStepSize.MicronsToM8Raw());
            }
        }

        /// <summary>
        /// Down sends the negated converted C step.
        /// </summary>
        private void CDownCommandMethod()
        {
            if (_Motion8 != null)
            {
                Log.Information("Jog VM - CDown - C:{C} (Device {Device})", -_CStepSize, _Motion8.LocalID);
                _Motion8.Relative(Axis.C, -_CStepSize.MicronsToM8Raw());
            }
        }
    }

}
