/*
 * Builds the readout and control panel for one motion device, showing X, Y, Z and A from that
 * device and a C readout taken from the Z axis of the global condenser device. The parameterless
 * constructor creates the five axis view models and every command, and the device constructor
 * chains to it before subscribing to the device's events. Device data events drive the readouts
 * and objective state, but only while the panel is selected. Each settings panel (home, angle,
 * step) loads its values from the device when its "opened" command runs, and its property setters
 * write edits back to the device. Each button command logs the action and forwards it to the
 * device, or logs only when no device is attached.
 */
using Avalonia.Controls;
using DynamicData.Kernel;
using ReactiveUI;
using Obvavia.LinLab3.Util;
using Obvavia.LinLab3.Views;
using Obvavia.Motion2;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;
using Serilog;
using System;
using System.Reactive;

namespace Obvavia.LinLab3.ViewModels
{
    /// <summary>
    /// Selectable view model for one device panel; it overrides Selected, DefaultPriority and
    /// FallbackOrderString from the base class, which uses them to track and order panels.
    /// </summary>
    public class M2DroViewModel : SelectableViewModelBase
    {
        /// <summary>
        /// Null when the parameterless constructor is used on its own; every command, setter and
        /// getter that touches the device checks for null first.
        /// </summary>
        private readonly Motion2Device _Device;

        /// <summary>
        /// One readout per axis; the C readout shows the global condenser's Z axis, not an axis of
        /// this device.
        /// </summary>
        private SingleDroViewModel _XDroViewModel;
        private SingleDroViewModel _YDroViewModel;
        private SingleDroViewModel _ZDroViewModel;
        private SingleDroViewModel _ADroViewModel;
        private SingleDroViewModel _CDroViewModel;

        /// <summary>
        /// Filled only from volatile data, so all four start false and NoAxes reports true until
        /// the first data event arrives while selected.
        /// </summary>
        private bool _XEnabled;
        private bool _YEnabled;
        private bool _ZEnabled;
        private bool _AEnabled;

        /// <summary>
        /// Refreshed only when HomeEditOpenedCommand runs; the home-in commands write the mode to
        /// the device without updating this field.
        /// </summary>
        private HomeInMode _HomeInMode;
        private bool _HomeEditOpened;
        /// <summary>
        /// Held in microns as entered; the device receives the converted raw value.
        /// </summary>
        private double _DynamicHomeInOffset;

        private bool _AngleSettingsOpened;
        private bool _UseFixedAngle;
        private int _FixedAngle;
        private bool _AllowNegativeAngles;
        private bool _XLeftR;

        private bool _StepSettingsOpened;

        private bool _Selected;

        private bool _LostConnection;

        private bool _HasObjective;
        /// <summary>
        /// Null until a condenser reports an objective, and not reset when the condenser goes away.
        /// </summary>
        private Objective? _Objective;

        /// <summary>
        /// Created on first use and then reused, so every stored-points window opened from this
        /// panel shares one view model.
        /// </summary>
        private M2StoredPointsViewModel? _StoredPointsViewModel;

        /// <summary>
        /// Mirrors the "ShowMotionZeroAllButton" preference and is refreshed by the
        /// preference-change handler.
        /// </summary>
        private bool _ShowZeroAll;

        /// <summary>
        /// Local copy of the device's FollowEnable, kept in step by Device_PropertyChanged.
        /// </summary>
        private bool _FollowEnable;

        public ReactiveCommand<Unit, Unit> ZeroAllCommand { get; }

        public ReactiveCommand<Unit, Unit> StopCommand { get; }

        #region Home Controls

        public ReactiveCommand<Unit, Unit> HomeInCommand { get; }

        public ReactiveCommand<Unit, Unit> HomeOutCommand { get; }

        public ReactiveCommand<Unit, Unit> HomeEditOpenedCommand { get; }

        public ReactiveCommand<Unit, Unit> SetHomeOutCommand { get; }

        public ReactiveCommand<Unit, Unit> UseFixedHomeInCommand { get; }

        public ReactiveCommand<Unit, Unit> SetHomeInCommand { get; }

        public ReactiveCommand<Unit, Unit> UseDynamicHomeInCommand { get; }

        public ReactiveCommand<Unit, Unit> AngleSettingsOpenedCommand { get; }

        public ReactiveCommand<Unit, Unit> CondenserHomeInCommand { get; }

        public ReactiveCommand<Unit, Unit> CondenserHomeOutCommand { get; }

        public ReactiveCommand<Unit, Unit> SetCondenserHomeInCommand { get; }

        public ReactiveCommand<Unit, Unit> SetCondenserHomeOutCommand { get; }

        #endregion

        #region Step Controls

        public ReactiveCommand<Unit, Unit> StepInCommand { get; }

        public ReactiveCommand<Unit, Unit> StepOutCommand { get; }

        public ReactiveCommand<Unit, Unit> StepSettingsOpenedCommand { get; }

        #endregion

        public ReactiveCommand<Unit, Unit> AddStoredPointCommand { get; }

        public ReactiveCommand<Unit, Unit> GotoNextStoredPointCommand { get; }

        public ReactiveCommand<Unit, Unit> ClearStoredPointsCommand { get; }

        public ReactiveCommand<Unit, Unit> StoredPointsCommand { get; }

        public ReactiveCommand<Unit, Unit> SnailModeCommand { get; }

        public ReactiveCommand<Unit, Unit> GotoCommand { get; }

        public ReactiveCommand<Unit, Unit> JogCommand { get; }

        public ReactiveCommand<Unit, Unit> JoyCommand { get; }

        public ReactiveCommand<Unit, Unit> FollowCommand { get; }

        public ReactiveCommand<Unit, Unit> HelpCommand { get; }

        public ReactiveCommand<Unit, Unit> SettingsCommand { get; }

        /// <summary>
        /// Creates the axis view models and commands, and subscribes to the global preference and
        /// condenser-change events, without needing a device.
        /// </summary>
        public M2DroViewModel()
        {
            // Subscribing before the first read means a later preference change still reaches this
            // instance.
            GlobalPreferences.PreferenceChanged += GlobalPreferences_PreferenceChanged;
            _ShowZeroAll = GlobalPreferences.Get<bool>("ShowMotionZeroAllButton");

            _LostConnection = false;
            _Selected = false;

            // The C readout is created even when no condenser exists; CEnabled decides whether it
            // is shown.
            _XDroViewModel = new SingleDroViewModel
            {
                Axis = Axis.X,
                AxisLabel = "X",
            };

            _YDroViewModel = new SingleDroViewModel
            {
                Axis = Axis.Y,
                AxisLabel = "Y",
            };

            _ZDroViewModel = new SingleDroViewModel
            {
                Axis = Axis.Z,
                AxisLabel = "Z",
            };

            _ADroViewModel = new SingleDroViewModel
            {
                Axis = Axis.A,
                AxisLabel = "A",
            };

            _CDroViewModel = new SingleDroViewModel
            {
                Axis = Axis.C,
                AxisLabel = "C",
            };

            ZeroAllCommand = ReactiveCommand.Create(ZeroAll);
            StopCommand = ReactiveCommand.Create(StopCommandMethod);

            HomeInCommand = ReactiveCommand.Create(HomeInCommandMethod);
            HomeOutCommand = ReactiveCommand.Create(HomeOutCommandMethod);
            HomeEditOpenedCommand = ReactiveCommand.Create(HomeEditOpenedCommandMethod);
            SetHomeOutCommand = ReactiveCommand.Create(SetHomeOutMethod);
            UseFixedHomeInCommand = ReactiveCommand.Create(UseFixedHomeInMethod);
            SetHomeInCommand = ReactiveCommand.Create(SetHomeInMethod);
            UseDynamicHomeInCommand = ReactiveCommand.Create(UseDynamicHomeInMethod);
            AngleSettingsOpenedCommand = ReactiveCommand.Create(AngleSettingsOpenedCommandMethod);
            // The condenser commands resolve GlobalDevices.Condenser each time they run, do
            // nothing when it is null, and do not log.
            CondenserHomeInCommand = ReactiveCommand.Create(() => GlobalDevices.Condenser?.HomeIn());
            CondenserHomeOutCommand = ReactiveCommand.Create(() => GlobalDevices.Condenser?.HomeOut());
            SetCondenserHomeInCommand = ReactiveCommand.Create(() => GlobalDevices.Condenser?.SetHomeInPosition());
            SetCondenserHomeOutCommand = ReactiveCommand.Create(() => GlobalDevices.Condenser?.SetHomeOutPosition());

            StepInCommand = ReactiveCommand.Create(StepInCommandMethod);
            StepOutCommand = ReactiveCommand.Create(StepOutCommandMethod);
            StepSettingsOpenedCommand = ReactiveCommand.Create(StepSettingsOpenedCommandMethod);

            AddStoredPointCommand = ReactiveCommand.Create(AddStoredPointCommandMethod);
            GotoNextStoredPointCommand = ReactiveCommand.Create(GotoNextStoredPointCommandMethod);
            ClearStoredPointsCommand = ReactiveCommand.Create(ClearStoredPointsCommandMethod);
            StoredPointsCommand = ReactiveCommand.Create(StoredPointsCommandMethod);

            SnailModeCommand = ReactiveCommand.Create(SnailModeCommandMethod);
            GotoCommand = ReactiveCommand.Create(GotoCommandMethod);
            JogCommand = ReactiveCommand.Create(JogCommandMethod);
            JoyCommand = ReactiveCommand.Create(JoyCommandMethod);

            FollowCommand = ReactiveCommand.Create(FollowCommandMethod);

            HelpCommand = ReactiveCommand.Create(() => GlobalWindows.OpenHelp());
            SettingsCommand = ReactiveCommand.Create(SettingsCommandMethod);

            // Lets CEnabled be recomputed when the global condenser is replaced or removed.
            GlobalDevices.Motion2GlobalCondenserChanged += GlobalDevices_Motion2GlobalCondenserChanged;

            _HasObjective = false;
        }

        /// <summary>
        /// Chains to the parameterless constructor so the axis view models exist before their zero
        /// actions and indicator flags are set; a null device leaves the panel unwired.
        /// </summary>
        public M2DroViewModel(Motion2Device device) : this()
        {
            _Device = device;

            if (_Device != null)
            {
                _Device.NewVolatileData += Device_NewVolatileData;
                _Device.SettingChanged += Device_SettingChanged;
                _Device.ConnectionStateChanged += Device_ConnectionStateChanged;
                _Device.PropertyChanged += Device_PropertyChanged;

                // The X, Y, Z and A readouts zero an axis of this device, while the C readout
                // zeroes the condenser's Z axis.
                _XDroViewModel.SetZeroAction(() => ZeroActionMethod(Axis.X));
                _YDroViewModel.SetZeroAction(() => ZeroActionMethod(Axis.Y));
                _ZDroViewModel.SetZeroAction(() => ZeroActionMethod(Axis.Z));
                _ADroViewModel.SetZeroAction(() => ZeroActionMethod(Axis.A));
                _CDroViewModel.SetZeroAction(ZeroConsenserMethod);

                // Indicator visibility comes from each axis's resistive flag and is set only here,
                // at construction.
                _XDroViewModel.PositionIndicatorVisible = _Device.XResistive;
                _YDroViewModel.PositionIndicatorVisible = _Device.YResistive;
                _ZDroViewModel.PositionIndicatorVisible = _Device.ZResistive;
                _ADroViewModel.PositionIndicatorVisible = _Device.AResistive;

                _FollowEnable = _Device.FollowEnable;

                // The condenser is read once here; the condenser-changed handler only raises
                // CEnabled and does not revisit this visibility flag.
                Motion2Device? condenser = GlobalDevices.Condenser;

                if (condenser != null)
                {
                    _CDroViewModel.PositionIndicatorVisible = condenser.ZResistive;
                }
                else
                {
                    _CDroViewModel.PositionIndicatorVisible = false;
                }
            }
        }

        public override bool Selected
        {
            get => _Selected;
            set => this.RaiseAndSetIfChanged(ref _Selected, value);
        }

        /// <summary>
        /// Falls back to int.MaxValue when there is no device or its type is unknown; otherwise the
        /// type supplies the priority.
        /// </summary>
        public override int DefaultPriority
        {
            get
            {
                if (_Device == null || _Device.DeviceType is not { } deviceType)
                {
                    return int.MaxValue;
                }

                return deviceType.GetPriority();
            }
        }

        /// <summary>
        /// Used when priorities tie: the device UID if it has one, otherwise its connection name,
        /// or an empty string with no device.
        /// </summary>
        public override string FallbackOrderString => _Device == null ? "" : _Device.UID ?? _Device.ConnectionName;

        public Motion2Device Device => _Device;

        #region Axis View Models

        public SingleDroViewModel XDroViewModel
        {
            get { return _XDroViewModel; }
            set { this.RaiseAndSetIfChanged(ref _XDroViewModel, value); }
        }

        public SingleDroViewModel YDroViewModel
        {
            get { return _YDroViewModel; }
            set { this.RaiseAndSetIfChanged(ref _YDroViewModel, value); }
        }

        public SingleDroViewModel ZDroViewModel
        {
            get { return _ZDroViewModel; }
            set { this.RaiseAndSetIfChanged(ref _ZDroViewModel, value); }
        }

        public SingleDroViewModel ADroViewModel
        {
            get { return _ADroViewModel; }
            set { this.RaiseAndSetIfChanged(ref _ADroViewModel, value); }
        }

        public SingleDroViewModel CDroViewModel
        {
            get { return _CDroViewModel; }
            set { this.RaiseAndSetIfChanged(ref _CDroViewModel, value); }
        }

        #endregion

        #region Axis Enabled Data

        public bool XEnabled
        {
            get { return _XEnabled; }
            set
            {
                this.RaiseAndSetIfChanged(ref _XEnabled, value);
            }
        }

        public bool YEnabled
        {
            get { return _YEnabled; }
            set
            {
                this.RaiseAndSetIfChanged(ref _YEnabled, value);
            }
        }

        public bool ZEnabled
        {
            get { return _ZEnabled; }
            set
            {
                this.RaiseAndSetIfChanged(ref _ZEnabled, value);
            }
        }

        public bool AEnabled
        {
            get { return _AEnabled; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AEnabled, value);
            }
        }

        /// <summary>
        /// True only when the device has a known type that is a slice scope and a global condenser
        /// exists; for example, a condenser present with a non-slice-scope type gives false.
        /// </summary>
        public bool CEnabled
        {
            get
            {
                if (_Device != null && _Device.DeviceType is { } type)
                {
                    return GlobalDevices.Condenser != null && type.IsSliceScope();
                }
                else
                {
                    return false;
                }
            }
        }

        public bool LostConnection => _LostConnection;

        /// <summary>
        /// X to A come from the latest volatile data, while C is computed live, so with no data yet
        /// NoAxes depends only on CEnabled.
        /// </summary>
        public bool NoAxes
        {
            get
            {
                return !XEnabled && !YEnabled && !ZEnabled && !AEnabled && !CEnabled;
            }
        }

        #endregion

        #region Step Size Condition

        /// <summary>
        /// The device stores the step in raw units; this property shows and accepts it in microns
        /// as text.
        /// </summary>
        public string StepSize
        {
            get
            {
                if (_Device == null)
                {
                    // With no device the text is "0", and the setter ignores any input, even input
                    // that is not a number.
                    return "0";
                }

                return _Device.StepSize.M8RawToMicrons().ToString();
            }
            set
            {
                if (_Device != null)
                {
                    // Parsing uses the current culture; text that is not a number throws a
                    // validation exception so the bound field shows an error and the device is
                    // left unchanged.
                    if (double.TryParse(value, out double step))
                    {
                        _Device.StepSize = step.MicronsToM8Raw();
                        // Raised after the device write, so the getter re-reads the device value
                        // converted back to microns.
                        this.RaisePropertyChanged();
                    }
                    else
                    {
                        throw DataValidationHelper.NotANumber();
                    }
                }
            }
        }

        #endregion

        #region Home Edit View Data

        public bool HomeInModeIsDynamic
        {
            get { return _HomeInMode == HomeInMode.Dynamic; }
        }

        public bool HomeInModeIsFixed
        {
            get { return _HomeInMode == HomeInMode.Fixed; }
        }

        public bool HomeEditOpened
        {
            get { return _HomeEditOpened; }
            set { this.RaiseAndSetIfChanged(ref _HomeEditOpened, value); }
        }

        /// <summary>
        /// Example: entering "12.5" sends 12.5 converted to raw units to the device and shows
        /// "12.5" again; non-numeric text throws before anything is written.
        /// </summary>
        public string DynamicHomeInOffset
        {
            get { return _DynamicHomeInOffset.ToString(); }
            set
            {
                if (double.TryParse(value, out double offset))
                {
                    // The device is written before the field, and a null device still updates the
                    // shown value.
                    _Device?.SetDynamicHomeInOffset(offset.MicronsToM8Raw());
                    this.RaiseAndSetIfChanged(ref _DynamicHomeInOffset, offset);
                }
                else
                {
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        #endregion

        #region Angle Edit View Data

        public bool AngleSettingsOpened
        {
            get { return _AngleSettingsOpened; }
            set { this.RaiseAndSetIfChanged(ref _AngleSettingsOpened, value); }
        }

        /// <summary>
        /// The device is written on every set, even when the value is unchanged and no change is
        /// raised.
        /// </summary>
        public bool UseFixedAngle
        {
            get { return _UseFixedAngle; }
            set
            {
                this.RaiseAndSetIfChanged(ref _UseFixedAngle, value);
                _Device?.SetUseFixedAngle(UseFixedAngle);
            }
        }

        /// <summary>
        /// Parsed as an integer, so "12.5" is rejected with the validation exception just as "abc"
        /// is.
        /// </summary>
        public string FixedAngle
        {
            get { return _FixedAngle.ToString(); }
            set
            {
                if (int.TryParse(value, out int angle))
                {
                    this.RaiseAndSetIfChanged(ref _FixedAngle, angle);
                    _Device?.SetFixedAngle(_FixedAngle);
                }
                else
                {
                    throw DataValidationHelper.NotANumber();
                }
            }
        }

        public bool AllowNegativeAngles
        {
            get { return _AllowNegativeAngles; }
            set
            {
                this.RaiseAndSetIfChanged(ref _AllowNegativeAngles, value);
                _Device?.SetAllowNegativeAngles(AllowNegativeAngles);
            }
        }

        /// <summary>
        /// Like the other angle settings, the device receives the value on every set, including the
        /// load done when the angle panel opens.
        /// </summary>
        public bool XLeftR
        {
            get { return _XLeftR; }
            set
            {
                this.RaiseAndSetIfChanged(ref _XLeftR, value);
                _Device?.SetXLeftR(XLeftR);
            }
        }

        #endregion

        #region Step Size View Data

        public bool StepSettingsOpened
        {
            get { return _StepSettingsOpened; }
            set { this.RaiseAndSetIfChanged(ref _StepSettingsOpened, value); }
        }

        #endregion

        #region Device Setting Data

        public string ConnectionName => _Device != null ? _Device.ConnectionName : "No Connection";

        public string Version => _Device != null ? _Device.Version.ToString("0.00") : "";

        /// <summary>
        /// Falls back to MMO both when there is no device and when the device has not reported a
        /// type.
        /// </summary>
        public DeviceType Type => _Device == null ? DeviceType.MMO : (_Device.DeviceType ?? DeviceType.MMO);

        #endregion

        #region Objective Data

        public bool HasObjective => _HasObjective;

        public bool IsFrontObjective => Objective == Obvavia.Motion8.Objective.Front;

        public bool IsRearObjective => Objective == Obvavia.Motion8.Objective.Rear;

        public Objective? Objective => _Objective;

        /// <summary>
        /// Front uses Description2 and Rear uses Description1 from the device's objective settings,
        /// falling back to "Front" or "Rear" when none is set; with no device or no known objective
        /// the text is "-".
        /// </summary>
        public string ObjectiveDescription
        {
            get
            {
                var description = "-";

                if (_Device != null)
                {
                    M2ObjectiveSettings? settings;

                    switch (Objective)
                    {
                        case Obvavia.Motion8.Objective.Front:
                            settings = _Device.Settings.ObjectiveSettings;
                            if (settings == null || settings.Description2 is not { } desc2)
                            {
                                description = "Front";
                            }
                            else
                            {
                                description = desc2;
                            }
                            break;
                        case Obvavia.Motion8.Objective.Rear:
                            settings = _Device.Settings.ObjectiveSettings;
                            if (settings == null || settings.Description1 is not { } desc1)
                            {
                                description = "Rear";
                            }
                            else
                            {
                                description = desc1;
                            }
                            break;
                    }
                }

                return description;
            }
        }

        /// <summary>
        /// These three lifting, lowering and changing flags are constant false.
        /// </summary>
        public bool IsObjectiveLifting => false;

        public bool IsObjectiveLowering => false;

        public bool IsObjectiveChanging => false;

        /// <summary>
        /// The objective and zero-all row is shown when either an objective is detected or the
        /// zero-all preference is on.
        /// </summary>
        public bool ShowObjectiveZeroAllRow => HasObjective || _ShowZeroAll;

        #endregion

        #region Follow View Data

        public bool ShowZeroAll => _ShowZeroAll && !NoAxes;

        /// <summary>
        /// ShowZeroAll already requires at least one axis, so the extra NoAxes test does not change
        /// the result; a follow master never shows the follow control.
        /// </summary>
        public bool ShowFollow => _Device == null ? false : ShowZeroAll && !_Device.FollowMaster && !NoAxes;

        /// <summary>
        /// With no device the setter does nothing; otherwise it notifies first and then writes the
        /// device, whose own change event comes back through Device_PropertyChanged.
        /// </summary>
        public bool FollowEnable
        {
            get => _FollowEnable;
            set
            {
                if (_Device != null)
                {
                    this.RaiseAndSetIfChanged(ref _FollowEnable, value);
                    _Device.FollowEnable = value;
                }
            }
        }

        #endregion

        #region Button Methods

        /// <summary>
        /// The button methods below share one pattern: log the action with the device's connection
        /// name and forward it, or log a NULL message and do nothing.
        /// </summary>
        private void StopCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Stop Command (Device {Device})", _Device.ConnectionName);
                _Device.Stop();
            }
            else
            {
                Log.Information("M2 DRO VM - Stop Command NULL");
            }
        }

        #region Home Methods

        private void HomeInCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Home In Command (Device {Device})", _Device.ConnectionName);
                _Device.HomeIn();
            }
            else
            {
                Log.Information("M2 DRO VM - Home In Command NULL");
            }
        }

        private void HomeOutCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Home Out Command (Device {Device})", _Device.ConnectionName);
                _Device.HomeOut();
            }
            else
            {
                Log.Information("M2 DRO VM - Home Out Command NULL");
            }
        }

        /// <summary>
        /// Loads the current home-in mode and dynamic offset from the device each time the home
        /// editor is toggled.
        /// </summary>
        private void HomeEditOpenedCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Home Edit Toggle Command (Device {Device})", _Device.ConnectionName);

                _HomeInMode = _Device.GetHomeInMode();
                // Assigning through the property setter converts raw to microns to text and back,
                // so the device is written again with the value it already holds.
                DynamicHomeInOffset = _Device.GetDynamicHomeInOffset().M8RawToMicrons().ToString();

                // _HomeInMode is set through its field, so both mode flags need to be raised by
                // hand.
                this.RaisePropertyChanged(nameof(HomeInModeIsDynamic));
                this.RaisePropertyChanged(nameof(HomeInModeIsFixed));
            }
            else
            {
                Log.Information("M2 DRO VM - Home Edit Toggle Command NULL");
            }
        }

        /// <summary>
        /// Each set or use action below closes the home editor after writing to the device.
        /// </summary>
        private void SetHomeOutMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Set Home Out Command (Device {Device})", _Device.ConnectionName);
                _Device.SetHomeOutPosition();
                HomeEditOpened = false;
            }
            else
            {
                Log.Information("M2 DRO VM - Set Home Out Command NULL");
            }
        }

        /// <summary>
        /// The mode flags are not refreshed here; they pick up the new mode the next time the
        /// editor opens.
        /// </summary>
        private void UseFixedHomeInMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Use Fixed Home In Command (Device {Device})", _Device.ConnectionName);
                _Device.SetHomeInMode(HomeInMode.Fixed);
                HomeEditOpened = false;
            }
            else
            {
                Log.Information("M2 DRO VM - Use Fixed Home In Command NULL");
            }
        }

        private void SetHomeInMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Set Home In Command (Device {Device})", _Device.ConnectionName);
                _Device.SetHomeInPosition();
                HomeEditOpened = false;
            }
            else
            {
                Log.Information("M2 DRO VM - Set Home In Command NULL");
            }
        }

        private void UseDynamicHomeInMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Use Dynamic Home In Command (Device {Device})", _Device.ConnectionName);
                _Device.SetHomeInMode(HomeInMode.Dynamic);
                HomeEditOpened = false;
            }
            else
            {
                Log.Information("M2 DRO VM - Use Dynamic Home In Command NULL");
            }
        }

        /// <summary>
        /// Loads the four angle settings through their setters, and each setter also writes its
        /// value back to the device; AngleSettingsOpened itself is not changed here.
        /// </summary>
        private void AngleSettingsOpenedCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Angle Settings Toggle Command (Device {Device})", _Device.ConnectionName);

                UseFixedAngle = _Device.GetUseFixedAngle();
                // FixedAngle takes text, so the device's integer is formatted and parsed again.
                FixedAngle = _Device.GetFixedAngle().ToString();
                AllowNegativeAngles = _Device.GetAllowNegativeAngles();
                XLeftR = _Device.GetXLeftR();
            }
            else
            {
                Log.Information("M2 DRO VM - Angle Settings Toggle Command NULL");
            }
        }

        #endregion

        #region Step Methods

        /// <summary>
        /// Going through the StepSize setter writes the step back to the device in a raw to microns
        /// to raw round trip.
        /// </summary>
        private void StepSettingsOpenedCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Step Settings Toggle Command (Device {Device})", _Device.ConnectionName);
                StepSize = _Device.StepSize.M8RawToMicrons().ToString();
            }
            else
            {
                Log.Information("M2 DRO VM - Step Settings Toggle Command NULL");
            }
        }

        /// <summary>
        /// Step in calls Step and step out calls StepBack on the device.
        /// </summary>
        private void StepInCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Step In Command (Device {Device})", _Device.ConnectionName);
                _Device.Step();
            }
            else
            {
                Log.Information("M2 DRO VM - Step In Command NULL");
            }
        }

        private void StepOutCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Step Out Command (Device {Device})", _Device.ConnectionName);
                _Device.StepBack();
            }
            else
            {
                Log.Information("M2 DRO VM - Step Out Command NULL");
            }
        }

        #endregion

        #region Stored Point Methods

        private void AddStoredPointCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Add Stored Point Command (Device {Device})", _Device.ConnectionName);
                _Device.AddStoredPoint();
            }
            else
            {
                Log.Information("M2 DRO VM - Add Stored Point Command NULL");
            }
        }

        private void GotoNextStoredPointCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Next Stored Point Command (Device {Device})", _Device.ConnectionName);
                _Device.GotoNextStoredPoint();
            }
            else
            {
                Log.Information("M2 DRO VM - NExt Stored Point Command NULL");
            }
        }

        private void ClearStoredPointsCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Clear Stored Points Command (Device {Device})", _Device.ConnectionName);
                _Device.ClearStoredPoints();
            }
            else
            {
                Log.Information("M2 DRO VM - Clear Stored Points Command NULL");
            }
        }

        /// <summary>
        /// A new window is opened on every call, each bound to the same stored-points view model.
        /// </summary>
        private void StoredPointsCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Stored Points Command (Device {Device})", _Device.ConnectionName);

                if (_StoredPointsViewModel == null)
                    _StoredPointsViewModel = new M2StoredPointsViewModel(_Device);
                new M2StoredPointsWindow
                {
                    DataContext = _StoredPointsViewModel
                }.Show();
            }
            else
            {
                Log.Information("M2 DRO VM - Stored Points Command NULL");
            }
        }

        #endregion

        #region Open VM Methods

        /// <summary>
        /// Snail mode, goto, jog and joy each open a new window with a new view model for this
        /// device on every call.
        /// </summary>
        private void SnailModeCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Snail Mode Command (Device {Device})", _Device.ConnectionName);
                new SnailModeWindow
                {
                    DataContext = new M2SnailModeViewModel(_Device)
                }.Show();
            }
            else
            {
                Log.Information("M2 DRO VM - Snail Mode Command NULL");
            }
        }

        private void GotoCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Goto Command (Device {Device})", _Device.ConnectionName);

                new GotoWindow
                {
                    DataContext = new M2GotoViewModel(_Device)
                }.Show();
            }
            else
            {
                Log.Information("M2 DRO VM - Goto Command NULL");
            }
        }

        private void JogCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Jog Command (Device {Device})", _Device.ConnectionName);
                new JogWindow
                {
                    DataContext = new M2JogViewModel(_Device)
                }.Show();
            }
            else
            {
                Log.Information("M2 DRO VM - Jog Command NULL");
            }
        }

        private void JoyCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Joy Command (Device {Device})", _Device.ConnectionName);
                new JoyWindow
                {
                    DataContext = new M2JoyViewModel(_Device)
                }.Show();
            }
            else
            {
                Log.Information("M2 DRO VM - Joy Command NULL");
            }
        }

        /// <summary>
        /// Logging is the only part that depends on the device; the follow window opens even with
        /// no device.
        /// </summary>
        private void FollowCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Follow Command (Device {Device})", _Device.ConnectionName);
            }
            else
            {
                Log.Information("M2 DRO VM - Follow Command NULL");
            }

            GlobalWindows.ShowFollowWindow();
        }

        /// <summary>
        /// As with follow, the settings window opens whether or not a device is attached.
        /// </summary>
        private void SettingsCommandMethod()
        {
            if (_Device != null)
            {
                Log.Information("M2 DRO VM - Settings Command (Device {Device})", _Device.ConnectionName);
            }
            else
            {
                Log.Information("M2 DRO VM - Settings Command NULL");
            }

            GlobalWindows.ShowSettingsWindow();
        }

        #endregion

        #endregion

        #region Helpers

        /// <summary>
        /// Reacts to device property changes; nameof(_Device.FollowMaster) is just "FollowMaster",
        /// so this matches the device's property names.
        /// </summary>
        private void Device_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_Device == null)
            {
                return;
            }

            switch (e.PropertyName)
            {
                case nameof(_Device.FollowMaster):
                    {
                        this.RaisePropertyChanged(nameof(ShowFollow));
                        break;
                    }
                case nameof(_Device.FollowEnable):
                    {
                        // The field is written directly, not through the setter, so the device's
                        // own change is not sent back to it.
                        _FollowEnable = _Device.FollowEnable;
                        this.RaisePropertyChanged(nameof(FollowEnable));
                        break;
                    }
            }
        }

        /// <summary>
        /// Only the zero-all preference matters here; it feeds three derived visibility properties,
        /// which are raised together.
        /// </summary>
        private void GlobalPreferences_PreferenceChanged(object? sender, PreferenceChangedEventArgs e)
        {
            if (e.Key == "ShowMotionZeroAllButton")
            {
                _ShowZeroAll = GlobalPreferences.Get<bool>("ShowMotionZeroAllButton");
                this.RaisePropertyChanged(nameof(ShowObjectiveZeroAllRow));
                this.RaisePropertyChanged(nameof(ShowZeroAll));
                this.RaisePropertyChanged(nameof(ShowFollow));
            }
        }

        /// <summary>
        /// Zeroes all axes through the device interface in one call, unlike ZeroActionMethod, which
        /// sets a single axis to 0.
        /// </summary>
        private void ZeroAll()
        {
            if (_Device != null)
            {
                Log.Information("DRO VM - Zero All Command (Device {Device})", _Device.ConnectionName);
                _Device.Interface.ZeroAllAxis();
            }
            else
            {
                Log.Information("DRO VM - Zero All Command NULL");
            }
        }

        /// <summary>
        /// CEnabled depends on GlobalDevices.Condenser, which is not a property of this class, so
        /// it is raised by hand.
        /// </summary>
        private void GlobalDevices_Motion2GlobalCondenserChanged(object? sender, EventArgs e)
        {
            this.RaisePropertyChanged(nameof(CEnabled));
        }

        /// <summary>
        /// Any disconnected state marks the panel as lost; a later connected event clears it.
        /// </summary>
        private void Device_ConnectionStateChanged(object? sender, ConnectionStateChangedEventArgs e)
        {
            _LostConnection = !e.Connected;
            this.RaisePropertyChanged(nameof(LostConnection));
        }

        /// <summary>
        /// Copies each volatile data report into the readouts; reports that arrive while the panel
        /// is not selected are dropped, so the readouts hold their last values.
        /// </summary>
        private void Device_NewVolatileData(object? sender, M2VolatileInfoEventArgs e)
        {
            if (!Selected)
            {
                return;
            }

            M2VolatileInfo info = e.VolatileInfo;
            XDroViewModel.Position = info.X.M8RawToMicrons();
            YDroViewModel.Position = info.Y.M8RawToMicrons();
            ZDroViewModel.Position = info.Z.M8RawToMicrons();
            ADroViewModel.Position = info.A.M8RawToMicrons();
            // The enabled flags are assigned before NoAxes, ShowZeroAll and ShowFollow are raised,
            // so those derived values see the new flags.
            XEnabled = info.XAxisEnabled;
            YEnabled = info.YAxisEnabled;
            ZEnabled = info.ZAxisEnabled;
            AEnabled = info.AAxisEnabled;

            this.RaisePropertyChanged(nameof(NoAxes));
            this.RaisePropertyChanged(nameof(ShowZeroAll));
            this.RaisePropertyChanged(nameof(ShowFollow));

            // Only the A readout shows an angle, and it is marked as having one on every report.
            ADroViewModel.HasAngle = true;
            ADroViewModel.Angle = info.Angle;

            XDroViewModel.LowerLimit = info.XLowerLimit;
            YDroViewModel.LowerLimit = info.YLowerLimit;
            ZDroViewModel.LowerLimit = info.ZLowerLimit;
            ADroViewModel.LowerLimit = info.ALowerLimit;

            XDroViewModel.UpperLimit = info.XUpperLimit;
            YDroViewModel.UpperLimit = info.YUpperLimit;
            ZDroViewModel.UpperLimit = info.ZUpperLimit;
            ADroViewModel.UpperLimit = info.AUpperLimit;

            // Percentages outside 0 to 1 are clamped, for example 1.2 becomes 1 and -0.1 becomes
            // 0.
            XDroViewModel.PositionIndicator = Math.Clamp(info.XPercent, 0, 1);
            YDroViewModel.PositionIndicator = Math.Clamp(info.YPercent, 0, 1);
            ZDroViewModel.PositionIndicator = Math.Clamp(info.ZPercent, 0, 1);
            ADroViewModel.PositionIndicator = Math.Clamp(info.APercent, 0, 1);

            var condenser = GlobalDevices.Condenser;

            // Type falls back to MMO, so the condenser branch needs both a condenser and a device
            // that has reported a slice-scope type.
            if (condenser != null && Type.IsSliceScope())
            {
                // The condenser's last cached data is read here rather than waiting for an event
                // from the condenser; when none exists yet, the C readout and objective flag stay
                // as they were.
                var condenserInfo = condenser.VolatileInfo;
                if (condenserInfo != null)
                {
                    CDroViewModel.Position = condenserInfo.Z.M8RawToMicrons();

                    CDroViewModel.LowerLimit = condenserInfo.ZLowerLimit;
                    CDroViewModel.UpperLimit = condenserInfo.ZUpperLimit;

                    CDroViewModel.PositionIndicator = Math.Clamp(condenserInfo.ZPercent, 0, 1);

                    // An objective counts as present when either condenser X limit flag is false;
                    // for example, a lower limit of true and an upper limit of false gives true.
                    _HasObjective = !condenserInfo.XLowerLimit || !condenserInfo.XUpperLimit;
                    this.RaisePropertyChanged(nameof(HasObjective));
                    this.RaisePropertyChanged(nameof(ShowObjectiveZeroAllRow));

                    this.RaisePropertyChanged(nameof(CEnabled));
                }

                // The objective is queried on every report, even when the condenser has no cached
                // data.
                byte? currentObjective = condenser.Interface.GetObjective();

                if (currentObjective != null)
                {
                    // A value of 2 means Front and any other non-null value means Rear; a null
                    // result leaves the previous objective in place.
                    if (currentObjective == 2)
                    {
                        _Objective = Obvavia.Motion8.Objective.Front;
                    }
                    else
                    {
                        _Objective = Obvavia.Motion8.Objective.Rear;
                    }

                    this.RaisePropertyChanged(nameof(Objective));
                    this.RaisePropertyChanged(nameof(IsFrontObjective));
                    this.RaisePropertyChanged(nameof(IsRearObjective));
                    this.RaisePropertyChanged(nameof(ObjectiveDescription));
                }
            }
            else
            {
                // Without a condenser the objective flag is cleared, and notifications go out only
                // when it actually changes; the last objective value is kept.
                if (_HasObjective)
                {
                    _HasObjective = false;
                    this.RaisePropertyChanged(nameof(HasObjective));
                    this.RaisePropertyChanged(nameof(ShowObjectiveZeroAllRow));
                }

                this.RaisePropertyChanged(nameof(CEnabled));
            }
        }

        /// <summary>
        /// Only the "DeviceType" setting is handled, and it refreshes just the Type property.
        /// </summary>
        private void Device_SettingChanged(object? sender, SettingChangedEventArgs e)
        {
            if (e.Setting.Equals("DeviceType"))
            {
                this.RaisePropertyChanged(nameof(Type));
            }
        }

        /// <summary>
        /// Zeroes one axis by setting its position to 0; the log reads the connection name through
        /// the device interface.
        /// </summary>
        private void ZeroActionMethod(Axis axis)
        {
            if (_Device != null)
            {
                Log.Information("M2DroViewModel - Zero Command (Device {Device})", _Device.Interface.Connection.ConnectionName);

                _Device.SetPosition(axis, 0);
            }
            else
            {
                Log.Information("M2DroViewModel - Zero Command NULL");
            }
        }

        /// <summary>
        /// Zeroes the condenser's Z axis if a condenser exists at the time of the call, and
        /// otherwise does nothing and logs nothing.
        /// </summary>
        private void ZeroConsenserMethod()
        {
            var condenser = GlobalDevices.Condenser;
            if (condenser != null)
            {
                condenser.SetPosition(Axis.Z, 0);
            }
        }

        #endregion
    }
}
