/*
 * Presents one motion controller's readout and controls to the view: five per-axis
 * SingleDroViewModel children, shown-axis flags, objective and filter state, home, angle and step
 * settings, and the commands behind the buttons. The device constructor chains to the
 * parameterless one, which builds the children and commands, then attaches the per-axis zero
 * actions and subscribes to the device's DRO data, connection, setting, objective and property
 * events. Those events write private fields and raise change notifications, including for computed
 * properties such as NoAxes or IsObjectiveLifting that have no setter of their own. User edits
 * flow the other way: property setters and command methods forward values to the Motion8Device,
 * and most commands only log when no device was given.
 */
using System;
using System.ComponentModel;
using System.Reactive;
using Avalonia.Controls;
using ReactiveUI;
using Obvavia.LinLab3.Notifications;
using Obvavia.LinLab3.Util;
using Obvavia.LinLab3.Views;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;
using Serilog;

namespace Obvavia.LinLab3.ViewModels;

/// <summary>
/// Overrides Selected, DefaultPriority and FallbackOrderString from SelectableViewModelBase;
/// everything else is view-facing state kept in step with one optional device.
/// </summary>
public class DroViewModel : SelectableViewModelBase
{
    /// <summary>
    /// The parameterless constructor creates all five children with their Axis and label, so these
    /// are non-null unless a caller assigns null through the public setters.
    /// </summary>
    private SingleDroViewModel _XDroViewModel;
    private SingleDroViewModel _YDroViewModel;
    private SingleDroViewModel _ZDroViewModel;
    private SingleDroViewModel _ADroViewModel;
    private SingleDroViewModel _CDroViewModel;

    /// <summary>
    /// Rewritten from each DRO packet in Motion8Device_NewDroData; _FEnabled only records whether
    /// an F value arrived.
    /// </summary>
    private bool _XEnabled;
    private bool _YEnabled;
    private bool _ZEnabled;
    private bool _AEnabled;
    private bool _CEnabled;
    private bool _FEnabled;

    /// <summary>
    /// Null when the parameterless constructor is used or null is passed; every member that touches
    /// the device checks it first.
    /// </summary>
    private readonly Motion8Device? _Motion8Device;

    /// <summary>
    /// Read from the device only in HomeEditOpenedCommandMethod; the Use...HomeIn commands change
    /// the device mode but leave this field as it was.
    /// </summary>
    private HomeInMode _HomeInMode;
    private bool _HomeEditOpened = false;
    /// <summary>
    /// Kept in microns as typed; converted to raw device units only when sent in the
    /// DynamicHomeInOffset setter.
    /// </summary>
    private double _DynamicHomeInOffset;

    /// <summary>
    /// The angle fields cache the device's settings for _VirtualAxis so the edit panel can bind to
    /// them.
    /// </summary>
    private bool _AngleSettingsOpened=false;
    private bool _UseFixedAngle;
    private double _FixedAngle;
    private bool _AllowNegativeAngles;
    private bool _XLeftR;

    private bool _StepSettingsOpened=false;

    /// <summary>
    /// Set by the connection events; many getters return placeholders while it is true.
    /// </summary>
    private bool _LostConnection;

    /// <summary>
    /// Starts true, so the objective row shows until the first DRO packet decides otherwise.
    /// </summary>
    private bool _HasObjective=true;
    private Objective? _Objective;
    private ObjectiveState? _ObjectiveState;

    private Filter? _Filter;
    private FilterState? _FilterState;

    private bool _Selected;

    /// <summary>
    /// Created on first use and then reused, unlike the view models of the other pop-up windows,
    /// which are new on every command.
    /// </summary>
    private StoredPointsViewModel? _StoredPointsViewModel;

    /// <summary>
    /// Axis that every angle setting applies to: Z on BabelScope devices, A otherwise, recomputed
    /// when the DeviceType setting changes.
    /// </summary>
    private Axis _VirtualAxis = Axis.A;

    /// <summary>
    /// Cached copy of the ShowMotionZeroAllButton preference, refreshed in
    /// GlobalPreferences_PreferenceChanged.
    /// </summary>
    private bool _ShowZeroAll=false;

    /// <summary>
    /// Builds all state that needs no device; the device constructor runs this first, so the
    /// children exist before it attaches zero actions. The preference subscription is made here for
    /// every instance, with or without a device.
    /// </summary>
    public DroViewModel()
    {
        GlobalPreferences.PreferenceChanged += GlobalPreferences_PreferenceChanged;
        // Read once here; later changes arrive through the PreferenceChanged handler subscribed
        // just above.
        _ShowZeroAll = GlobalPreferences.Get<bool>("ShowMotionZeroAllButton");
        
        // Defaults
        _LostConnection = false;
        _Selected = false;
        // Each child gets its axis and label here; their readings come later from Update calls in
        // Motion8Device_NewDroData.
        _XDroViewModel = new SingleDroViewModel { Axis = Axis.X, AxisLabel = "X" };
        _YDroViewModel = new SingleDroViewModel { Axis = Axis.Y, AxisLabel = "Y" };
        _ZDroViewModel = new SingleDroViewModel { Axis = Axis.Z, AxisLabel = "Z" };
        _ADroViewModel = new SingleDroViewModel { Axis = Axis.A, AxisLabel = "A" };
        _CDroViewModel = new SingleDroViewModel { Axis = Axis.C, AxisLabel = "C" };

        // Initialize Buttons/Commands/Callbacks
        ZeroAllCommand = ReactiveCommand.Create(ZeroAll);
        // Each command wraps a parameterless method with no can-execute condition, so buttons stay
        // enabled without a device and the methods do their own null checks.
        StopCommand = ReactiveCommand.Create(StopCommandMethod);
        HomeInCommand = ReactiveCommand.Create(HomeInCommandMethod);
        HomeOutCommand = ReactiveCommand.Create(HomeOutCommandMethod);
        HomeEditOpenedCommand = ReactiveCommand.Create(HomeEditOpenedCommandMethod);
        SetHomeOutCommand = ReactiveCommand.Create(SetHomeOutMethod);
        UseFixedHomeInCommand = ReactiveCommand.Create(UseFixedHomeInMethod);
        SetHomeInCommand = ReactiveCommand.Create(SetHomeInMethod);
        UseDynamicHomeInCommand = ReactiveCommand.Create(UseDynamicHomeInMethod);
        CondenserHomeInCommand = ReactiveCommand.Create(CondenserHomeInMethod);
        CondenserHomeOutCommand = ReactiveCommand.Create(CondenserHomeOutMethod);
        SetCondenserHomeInCommand = ReactiveCommand.Create(SetCondenserHomeInMethod);
        SetCondenserHomeOutCommand = ReactiveCommand.Create(SetCondenserHomeOutMethod);
        AngleSettingsOpenedCommand = ReactiveCommand.Create(AngleSettingsOpenedCommandMethod);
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
        DevCommand = ReactiveCommand.Create(DevCommandMethod);
        FollowCommand = ReactiveCommand.Create(FollowCommandMethod);
        // Help is the only command with no device check and no log line.
        HelpCommand = ReactiveCommand.Create(() => GlobalWindows.OpenHelp());
        SettingsCommand = ReactiveCommand.Create(SettingsCommandMethod);
        ChangeToFilter1Command = ReactiveCommand.Create(ChangeToFilter1CommandMethod);
        ChangeToFilter2Command = ReactiveCommand.Create(ChangeToFilter2CommandMethod);
        ChangeToFilter3Command = ReactiveCommand.Create(ChangeToFilter3CommandMethod);
    }

    /// <summary>
    /// Without a device only the defaults from the parameterless constructor apply: no zero
    /// actions, no event subscriptions, and null objective and filter.
    /// </summary>
    public DroViewModel(Motion8Device? motion) : this()
    {
        _Motion8Device = motion;

        if (_Motion8Device != null)
        {
            // Same rule as the DeviceType case in Motion8Device_SettingChanged, applied once at
            // construction.
            if (_Motion8Device.DeviceType == DeviceType.BabelScope)
            {
                _VirtualAxis = Axis.Z;
            }
            else
            {
                _VirtualAxis = Axis.A;
            }

            // Set callbacks for single DRO zero button
            _XDroViewModel.SetZeroAction(() => ZeroActionMethod(Axis.X));
            // Zero actions are attached only when a device exists; each lambda captures its own
            // axis and routes to ZeroActionMethod.
            _YDroViewModel.SetZeroAction(() => ZeroActionMethod(Axis.Y));
            _ZDroViewModel.SetZeroAction(() => ZeroActionMethod(Axis.Z));
            _ADroViewModel.SetZeroAction(() => ZeroActionMethod(Axis.A));
            _CDroViewModel.SetZeroAction(() => ZeroActionMethod(Axis.C));

            // From here the handlers keep the fields in step; the reads that follow seed them with
            // the device's current values for the time before the first event.
            _Motion8Device.NewDroData += Motion8Device_NewDroData;
            _Motion8Device.Motion8.LostConnection += Motion8_LostConnection;
            _Motion8Device.Motion8.Reconnected += Motion8_Reconnected;
            _Motion8Device.SettingChanged += Motion8Device_SettingChanged;
            _Motion8Device.ObjectiveChanged += Motion8Device_ObjectiveChanged;
            _Motion8Device.PropertyChanged += Motion8Device_PropertyChanged;

            // Seeded so the objective and filter bindings are right before any ObjectiveChanged
            // event arrives.
            _Objective = _Motion8Device.Objective;
            _ObjectiveState = _Motion8Device.ObjectiveState;

            _Filter = _Motion8Device.Filter;
            _FilterState = _Motion8Device.FilterState;

            // Writes the field, not the FollowEnable setter, so the seed value is not sent back to
            // the device.
            _FollowEnable = _Motion8Device.FollowEnable;
        }
    }

    #region Selectable ViewModel Functions

    /// <summary>
    /// Raises a notification on every assignment, even when the value is unchanged.
    /// </summary>
    public override bool Selected
    {
        get => _Selected;
        set
        {
            _Selected = value;
            this.RaisePropertyChanged(nameof(Selected));
        }
    }

    /// <summary>
    /// With no device this returns int.MaxValue; otherwise the priority comes from the device
    /// type's GetPriority.
    /// </summary>
    public override int DefaultPriority
    {
        get
        {
            if (_Motion8Device == null) return int.MaxValue;
            return _Motion8Device.DeviceType.GetPriority();
        }
    }

    /// <summary>
    /// Joins the controller's identity with a device letter; for example a null UidString,
    /// LocalRackID 3 and DEVICE_A give "3A". Returns an empty string with no device.
    /// </summary>
    public override string FallbackOrderString
    {
        get
        {
            if (_Motion8Device == null) return "";
            var theString = _Motion8Device.Motion8.UidString ?? _Motion8Device.Motion8.LocalRackID.ToString();
            // Any device value other than DEVICE_A yields "B".
            var theDevice = _Motion8Device.Device == Device.DEVICE_A ? "A" : "B";
            return $"{theString}{theDevice}";
        }
    }

    #endregion
    
    #region Information

    /// <summary>
    /// Only a missing device gives "No Connection"; a lost connection still returns the device's
    /// identifier.
    /// </summary>
    public string Identifier
    {
        get
        {
            if (_Motion8Device == null) return "No Connection";

            return _Motion8Device.Identifier;
        }
    }

    #endregion

    #region Single DRO View Models
    
    /// <summary>
    /// Each child setter raises only when a different instance is assigned; the constructors never
    /// call these setters.
    /// </summary>
    public SingleDroViewModel XDroViewModel
    {
        get => _XDroViewModel;
        set => this.RaiseAndSetIfChanged(ref _XDroViewModel, value);
    }

    public SingleDroViewModel YDroViewModel
    {
        get => _YDroViewModel;
        set => this.RaiseAndSetIfChanged(ref _YDroViewModel, value);
    }

    public SingleDroViewModel ZDroViewModel
    {
        get => _ZDroViewModel;
        set => this.RaiseAndSetIfChanged(ref _ZDroViewModel, value);
    }

    public SingleDroViewModel ADroViewModel
    {
        get => _ADroViewModel;
        set => this.RaiseAndSetIfChanged(ref _ADroViewModel, value);
    }

    public SingleDroViewModel CDroViewModel
    {
        get => _CDroViewModel;
        set => this.RaiseAndSetIfChanged(ref _CDroViewModel, value);
    }
    
    #endregion

    #region Enabled Axes
    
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
    /// Besides showing the F axis, this flag decides which objective states count as lifting and
    /// which as lowering.
    /// </summary>
    public bool FEnabled
    {
        get => _FEnabled;
        set => this.RaiseAndSetIfChanged(ref _FEnabled, value);
    }

    /// <summary>
    /// True only while connected and none of the five axis flags is set; FEnabled is not counted.
    /// It is false during a lost connection whatever the flags say, and is raised after each DRO
    /// packet and each connection change.
    /// </summary>
    public bool NoAxes => !XEnabled && !YEnabled && !ZEnabled && !AEnabled && !CEnabled && !_LostConnection;

    #endregion

    #region Motion Step Distance

    /// <summary>
    /// Shown in microns: the getter converts the device's raw step size and the setter converts
    /// typed microns back to raw.
    /// </summary>
    public string StepSize
    {
        get
        {
            // Placeholder while there is no device or the connection is lost.
            if (_Motion8Device == null || _LostConnection) return "0";
            var raw = _Motion8Device.StepSize;
            var m = raw.M8RawToMicrons();
            return $"{m}";
        }
        set
        {
            if (_Motion8Device != null)
            {
                // Parsed with double.TryParse, so the current culture's number format applies.
                if(double.TryParse(value, out var stepMicrons))
                {
                    _Motion8Device.StepSize = stepMicrons.MicronsToM8Raw();
                    this.RaisePropertyChanged(nameof(StepSize));
                }
                else
                {
                    // Invalid text throws the exception built by DataValidationHelper and the
                    // device keeps its step size; without a device the setter ignores any input,
                    // valid or not.
                    throw DataValidationHelper.NotANumber();
                }
            }
        }
    }

    #endregion

    #region Temperatures and FanSpeed
    
    /// <summary>
    /// Returns 0 when there is no device or no Temperatures object; unlike StepSize it does not
    /// check _LostConnection. Raised after every DRO packet.
    /// </summary>
    public int Thermistor0
    {
        get
        {
            if (_Motion8Device == null || _Motion8Device.Motion8.Temperatures == null)
                return 0;

            return _Motion8Device.Motion8.Temperatures.Thermistor0;
        }
    }

    public int Thermistor1
    {
        get
        {
            if (_Motion8Device == null || _Motion8Device.Motion8.Temperatures == null)
                return 0;
            return _Motion8Device.Motion8.Temperatures.Thermistor1;
        }
    }

    /// <summary>
    /// The literal 0 returns the zero value of FanSpeed when no temperature data exists.
    /// </summary>
    public FanSpeed FanSpeed
    {
        get
        {
            if (_Motion8Device == null || _Motion8Device.Motion8.Temperatures == null)
                return 0;
            return _Motion8Device.Motion8.Temperatures.FanSpeed;
        }
    }
    
    #endregion

    #region FW/BL Version

    /// <summary>
    /// True with no device or a lost connection; otherwise true only when Main's Major, Minor and
    /// Build are all 65535.
    /// </summary>
    public bool HasNoBob
    {
        get
        {
            if (_Motion8Device == null || _LostConnection) return true;

            var verInfo = _Motion8Device.Motion8.BobVersions;
            return (verInfo.Main.Major == 65535 && verInfo.Main.Minor == 65535 && verInfo.Main.Build == 65535);
        }
    }

    /// <summary>
    /// Empty with no device or a lost connection; otherwise the formatted Motion8 version.
    /// </summary>
    public string VersionText
    {
        get
        {
            if (_Motion8Device == null || _LostConnection) return "";

            return $"{_Motion8Device.Motion8.Version}";
        }
    }

    #endregion

    #region Motion8 Device Type

    /// <summary>
    /// DeviceType.None stands in while there is no device or the connection is lost; raised when
    /// the DeviceType setting changes.
    /// </summary>
    public DeviceType Type
    {
        get
        {
            if (_Motion8Device == null || _LostConnection) return DeviceType.None;
            return _Motion8Device.DeviceType;
        }
    }

    #endregion

    #region Home-In Edit Controls

    /// <summary>
    /// Both flags derive from _HomeInMode and are raised only in HomeEditOpenedCommandMethod, after
    /// that field is refreshed.
    /// </summary>
    public bool HomeInModeIsDynamic => _HomeInMode == HomeInMode.HOME_IN_MODE_DYNAMIC;
    public bool HomeInModeIsFixed => _HomeInMode == HomeInMode.HOME_IN_MODE_FIXED;
    public bool HomeEditOpened
    {
        get => _HomeEditOpened;
        set => this.RaiseAndSetIfChanged(ref _HomeEditOpened, value);
    }
    /// <summary>
    /// The getter shows the stored micron value; the setter parses microns, sends the raw
    /// conversion to the device, then stores the parsed value.
    /// </summary>
    public string DynamicHomeInOffset
    {
        get => $"{_DynamicHomeInOffset}";
        set 
        {
            if(double.TryParse(value, out var raw))
            {
                // The device write happens on every valid set, even when the value equals the
                // stored one; RaiseAndSetIfChanged below notifies only on a change.
                _Motion8Device?.SetDynamicHomeInOffset(raw.MicronsToM8Raw());
                this.RaiseAndSetIfChanged(ref _DynamicHomeInOffset, raw);
            }
            else
            {
                // Invalid text throws before anything is sent or stored, leaving both device and
                // field unchanged.
                throw DataValidationHelper.NotANumber();
            }
        }
    }
    
    #endregion

    #region Angle Edit Controls

    /// <summary>
    /// Closing the panel resends the negative-angle and flip settings for _VirtualAxis; opening it
    /// sends nothing.
    /// </summary>
    public bool AngleSettingsOpened
    {
        get => _AngleSettingsOpened;
        set
        {
            this.RaiseAndSetIfChanged(ref _AngleSettingsOpened, value);

            // Only those two settings are resent; UseFixedAngle and FixedAngle reach the device
            // only through their own setters.
            if (value == false && _Motion8Device != null)
            {
                _Motion8Device.SetAllowNegativeAngles(_VirtualAxis, AllowNegativeAngles);
                _Motion8Device.SetFlipVirtual(_VirtualAxis, XLeftR);
            }
        }
    }
    /// <summary>
    /// Each set forwards the value to the device for _VirtualAxis, whether or not it changed.
    /// </summary>
    public bool UseFixedAngle
    {
        get => _UseFixedAngle;
        set
        {
            this.RaiseAndSetIfChanged(ref _UseFixedAngle, value);
            _Motion8Device?.SetUseFixedAngle(_VirtualAxis, UseFixedAngle);
        }
    }

    /// <summary>
    /// Parsed with the current culture; the parsed number is stored first, and the stored field is
    /// what gets sent to the device.
    /// </summary>
    public string FixedAngle
    {
        get => $"{_FixedAngle}";
        set
        {
            if(double.TryParse(value, out var parsed))
            {
                this.RaiseAndSetIfChanged(ref _FixedAngle, parsed);
                _Motion8Device?.SetFixedAngle(_VirtualAxis, _FixedAngle);
            }
            else
            {
                // Invalid text throws before anything is stored or sent.
                throw DataValidationHelper.NotANumber();
            }
        }
    }

    /// <summary>
    /// Each set forwards the flag for _VirtualAxis to the device, changed or not.
    /// </summary>
    public bool AllowNegativeAngles
    {
        get => _AllowNegativeAngles;
        set
        {
            this.RaiseAndSetIfChanged(ref _AllowNegativeAngles, value);
            _Motion8Device?.SetAllowNegativeAngles(_VirtualAxis, AllowNegativeAngles);
        }
    }

    /// <summary>
    /// Forwarded to the device as SetFlipVirtual for _VirtualAxis on every set.
    /// </summary>
    public bool XLeftR
    {
        get => _XLeftR;
        set
        {
            this.RaiseAndSetIfChanged(ref _XLeftR, value);
            _Motion8Device?.SetFlipVirtual(_VirtualAxis, XLeftR);
        }
    }

    #endregion

    #region Step Size Edit Controls

    /// <summary>
    /// Only a view flag; the current step size is loaded by StepSettingsOpenedCommandMethod, not by
    /// this setter.
    /// </summary>
    public bool StepSettingsOpened
    {
        get => _StepSettingsOpened;
        set => this.RaiseAndSetIfChanged(ref _StepSettingsOpened, value);
    }
    #endregion

    #region Objective Information Properties

    /// <summary>
    /// Read-only view of the flag the connection handlers set; they raise its notification.
    /// </summary>
    public bool LostConnection => _LostConnection;

    /// <summary>
    /// Recomputed from each DRO packet; starts true.
    /// </summary>
    public bool HasObjective => _HasObjective;

    /// <summary>
    /// Both are false while _Objective is null.
    /// </summary>
    public bool IsFrontObjective => _Objective == Objective.Front;
    public bool IsRearObjective => _Objective == Objective.Rear;
    
    public Objective? Objective => _Objective;

    /// <summary>
    /// Which states count as lifting depends on FEnabled. For example, with FEnabled false and
    /// state FrontLifting this returns false and IsObjectiveLowering returns true; with FEnabled
    /// true the two results swap.
    /// </summary>
    public bool IsObjectiveLifting =>
        FEnabled
            ? _ObjectiveState is ObjectiveState.FrontLifting or ObjectiveState.RearLifting
            : _ObjectiveState is ObjectiveState.FrontLowering or ObjectiveState.RearLowering;

    /// <summary>
    /// Mirror of IsObjectiveLifting under the same FEnabled rule.
    /// </summary>
    public bool IsObjectiveLowering =>
        FEnabled
            ? _ObjectiveState is ObjectiveState.FrontLowering or ObjectiveState.RearLowering
            : _ObjectiveState is ObjectiveState.FrontLifting or ObjectiveState.RearLifting;
    
    /// <summary>
    /// True for Changing and FlipSwitching; null or any other state gives false.
    /// </summary>
    public bool IsObjectiveChanging =>
        _ObjectiveState is ObjectiveState.Changing or ObjectiveState.FlipSwitching;
    
    public ObjectiveState? ObjectiveState => _ObjectiveState;

    /// <summary>
    /// Falls back to the Dro_Null resource string with no device, a lost connection, or an
    /// objective that is neither Front nor Rear, null included; the ! asserts the lookup is
    /// non-null.
    /// </summary>
    public string ObjectiveDescription
    {
        get
        {
            if (_Motion8Device == null || _LostConnection) return DynamicResource.GetString("Dro_Null")!;

            switch (Objective)
            {
                case Objective.Front:
                    return _Motion8Device.ObjectiveFrontDescription;
                case Objective.Rear:
                    return _Motion8Device.ObjectiveRearDescription;
                default: 
                    return DynamicResource.GetString("Dro_Null")!;
            }
        }
    }

    /// <summary>
    /// The row shows when any axis reports an objective or the preference is on.
    /// </summary>
    public bool ShowObjectiveZeroAllRow => HasObjective || _ShowZeroAll == true;
    public bool ShowZeroAll => _ShowZeroAll == true;
    /// <summary>
    /// Needs a device, the zero-all preference, and a device that is not FollowMaster; raised from
    /// both the preference handler and the device PropertyChanged handler.
    /// </summary>
    public bool ShowFollow
    {
        get
        {
            if (_Motion8Device == null) return false;
            return ShowZeroAll && !_Motion8Device.FollowMaster;
        }
    }

    /// <summary>
    /// Device-side changes come back through Motion8Device_PropertyChanged, which writes this field
    /// directly rather than through the setter, so they are not sent back.
    /// </summary>
    private bool _FollowEnable;
    public bool FollowEnable
    {
        get => _FollowEnable;
        set
        {
            // Without a device the assignment is ignored entirely and no notification is raised.
            if (_Motion8Device != null)
            {
                // Notifies only on a change, but the device assignment on the next line runs on
                // every set.
                this.RaiseAndSetIfChanged(ref _FollowEnable, value);
                _Motion8Device.FollowEnable = value;
            }
        }
    }

    #endregion

    #region Patchscope: Filter properties

    /// <summary>
    /// The three IsFilter flags are all false while _Filter is null.
    /// </summary>
    public Filter? Filter => _Filter;

    public bool IsFilter1 => _Filter == Filter.First;

    public bool IsFilter2 => _Filter == Filter.Second;

    public bool IsFilter3 => _Filter == Filter.Third;
    
    public FilterState? FilterState => _FilterState;

    /// <summary>
    /// Both state flags are false while _FilterState is null.
    /// </summary>
    public bool IsFilterChanging => _FilterState == FilterState.Changing;

    public bool IsFilterShipping => _FilterState == FilterState.Shipping;

    #endregion

    #region Patchscope: Filter texts

    /// <summary>
    /// The three descriptions share the Dro_Null fallback for no device or a lost connection and
    /// otherwise read the device's PatchScope text.
    /// </summary>
    public string Filter1Description
    {
        get
        {
            if (_Motion8Device == null || _LostConnection) return DynamicResource.GetString("Dro_Null")!;

            return _Motion8Device.PatchScopeFilter1Description;
        }
    }
    public string Filter2Description
    {
        get
        {
            if (_Motion8Device == null || _LostConnection) return DynamicResource.GetString("Dro_Null")!;

            return _Motion8Device.PatchScopeFilter2Description;
        }
    }
    public string Filter3Description
    {
        get
        {
            if (_Motion8Device == null || _LostConnection) return DynamicResource.GetString("Dro_Null")!;

            return _Motion8Device.PatchScopeFilter3Description;
        }
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Only FollowMaster and FollowEnable changes matter here; every other property name is
    /// ignored.
    /// </summary>
    private void Motion8Device_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_Motion8Device == null) return;

        switch (e.PropertyName)
        {
            case nameof(Motion8Device.FollowMaster):
                this.RaisePropertyChanged(nameof(ShowFollow));
                break;
            case nameof(Motion8Device.FollowEnable):
                // Copies the device value into the field before notifying, so the FollowEnable
                // getter returns the new value.
                _FollowEnable = _Motion8Device.FollowEnable;
                this.RaisePropertyChanged(nameof(FollowEnable));
                break;
        }
    }

    /// <summary>
    /// Only the ShowMotionZeroAllButton key is handled; the three properties derived from
    /// _ShowZeroAll are raised together.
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

    #endregion

    #region Command Functions

    /// <summary>
    /// Sets all five axes to position 0 in X, Y, Z, A, C order, whichever axes are currently shown.
    /// </summary>
    public ReactiveCommand<Unit, Unit> ZeroAllCommand { get; }
    private void ZeroAll()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Zero All Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.SetPosition(Axis.X, 0);
            _Motion8Device.SetPosition(Axis.Y, 0);
            _Motion8Device.SetPosition(Axis.Z, 0);
            _Motion8Device.SetPosition(Axis.A, 0);
            _Motion8Device.SetPosition(Axis.C, 0);
        }
        else
        {
            Log.Information("DRO VM - Zero All Command NULL");
        }
    }

    /// <summary>
    /// Target of the child zero buttons; zeroes one axis and logs under the SingleDRO prefix.
    /// </summary>
    private void ZeroActionMethod(Axis axis)
    {
        if (_Motion8Device != null)
        {
            Log.Information("SingleDRO VM - Zero Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.SetPosition(axis, 0);
        }
        else
        {
            Log.Information("SingleDRO VM - Zero Command NULL");
        }
    }
    
    #endregion
    
    #region Helper Function

    /// <summary>
    /// Takes one DRO packet and updates children, shown-axis flags and HasObjective. Axes whose
    /// value is null keep their previous child reading and flag. For example, X without an
    /// objective and Z with one set hasObj to true.
    /// </summary>
    private void Motion8Device_NewDroData(
        object? sender, 
        DeviceDroDataEventArgs e)
    {
        // Starts false each packet, so HasObjective stays true only while some axis or O reports
        // an objective.
        bool hasObj = false;
        if (_Motion8Device != null)
        {
            // Without a device nothing below runs and hasObj stays false, so HasObjective becomes
            // false.
            if (e.Values.X != null)
            {
                if (e.Values.X.HasObjective) hasObj = true;
                XDroViewModel?.Update(e.Values.X);
                // An axis shows only when its data asks to be displayed and its limit mode is not
                // Off.
                XEnabled = e.Values.X.ShouldDisplay && (e.Values.X.LimitMode != Motion8LimitMode.Off);
            }
            
            if (e.Values.Y != null)
            {
                if (e.Values.Y.HasObjective) hasObj = true;
                YDroViewModel?.Update(e.Values.Y);
                YEnabled = e.Values.Y.ShouldDisplay && (e.Values.Y.LimitMode != Motion8LimitMode.Off);
            }
            
            if (e.Values.Z != null)
            {
                if(e.Values.Z.HasObjective) hasObj = true;
                ZDroViewModel?.Update(e.Values.Z);
                ZEnabled = e.Values.Z.ShouldDisplay && (e.Values.Z.LimitMode != Motion8LimitMode.Off);
            }
            
            if (e.Values.A != null)
            {
                if(e.Values.A.HasObjective) hasObj = true;
                ADroViewModel?.Update(e.Values.A);
                AEnabled = e.Values.A.ShouldDisplay && (e.Values.A.LimitMode != Motion8LimitMode.Off);
            }
            
            if (e.Values.C != null)
            {
                if(e.Values.C.HasObjective) hasObj = true;
                CDroViewModel?.Update(e.Values.C);
                CEnabled = e.Values.C.ShouldDisplay && (e.Values.C.LimitMode != Motion8LimitMode.Off);
            }
            
            // O only contributes to hasObj and has no child; F counts only by presence.
            if (e.Values.O is {HasObjective: true}) hasObj = true;
            FEnabled = e.Values.F != null;

            // Not Axis specific, so Bind to Device not Axis.
            this.RaisePropertyChanged(nameof(NoAxes));
            // These are computed or device-backed with no setter to raise them, so they are raised
            // on every packet.
            this.RaisePropertyChanged(nameof(Thermistor0));
            this.RaisePropertyChanged(nameof(Thermistor1));
            this.RaisePropertyChanged(nameof(FanSpeed));
        }

        // Notifies only on a change; ShowObjectiveZeroAllRow depends on HasObjective and is raised
        // with it.
        if (hasObj != _HasObjective)
        {
            _HasObjective = hasObj;
            this.RaisePropertyChanged(nameof(HasObjective));
            this.RaisePropertyChanged(nameof(ShowObjectiveZeroAllRow));
        }
    }

    #endregion

    #region Command Methods

    /// <summary>
    /// Asks the device for a graceful stop rather than an abrupt one.
    /// </summary>
    public ReactiveCommand<Unit, Unit> StopCommand { get; }
    private void StopCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Stop Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.GracefulStop();
        }
        else
        {
            Log.Information("DRO VM - Stop Command NULL");
        }
    }

    public ReactiveCommand<Unit, Unit> HomeInCommand { get; }
    /// <summary>
    /// Home-in uses whatever mode is set on the device, fixed or dynamic.
    /// </summary>
    private void HomeInCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Home In Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.HomeIn();
        }
        else
        {
            Log.Information("DRO VM - Home In Command NULL");
        }
        
    }

    public ReactiveCommand<Unit, Unit> HomeOutCommand { get; }
    private void HomeOutCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Home Out Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.HomeOut();
        }
        else
        {
            Log.Information("DRO VM - Home Out Command NULL");
        }
    }

    /// <summary>
    /// Refreshes the panel's data: reads the home-in mode and dynamic offset, then raises the two
    /// mode flags. HomeEditOpened itself is left unchanged.
    /// </summary>
    public ReactiveCommand<Unit, Unit> HomeEditOpenedCommand { get; }
    private void HomeEditOpenedCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Home Edit Toggle Command (Device {Device})", _Motion8Device.LocalID);
            _HomeInMode = _Motion8Device.GetHomeInMode();
            // Assigning through the DynamicHomeInOffset setter converts raw to microns, re-parses
            // the string and sends the converted raw value back to the device.
            DynamicHomeInOffset = _Motion8Device.GetDynamicHomeInOffset().M8RawToMicrons().ToString()!;
            this.RaisePropertyChanged(nameof(HomeInModeIsDynamic));
            this.RaisePropertyChanged(nameof(HomeInModeIsFixed));
        }
        else
        {
            Log.Information("DRO VM - Home Edit Toggle Command NULL");
        }
        
    }

    /// <summary>
    /// The four home-edit commands close the panel by setting HomeEditOpened to false after the
    /// device call.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SetHomeOutCommand { get; }
    private void SetHomeOutMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Set Home Out Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.SetHomeOutPosition();
            HomeEditOpened = false;
        }
        else
        {
            Log.Information("DRO VM - Set Home Out Command NULL");
        }
    }

    /// <summary>
    /// _HomeInMode is not updated here, so the mode flags keep their old values until
    /// HomeEditOpenedCommandMethod runs again.
    /// </summary>
    public ReactiveCommand<Unit, Unit> UseFixedHomeInCommand { get; }
    private void UseFixedHomeInMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Use Fixed Home In Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.SetHomeInMode(HomeInMode.HOME_IN_MODE_FIXED);
            HomeEditOpened = false;
        }
        else
        {
            Log.Information("DRO VM - Use Fixed Home In Command NULL");
        }
    }

    public ReactiveCommand<Unit, Unit> SetHomeInCommand { get; }
    private void SetHomeInMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Set Home In Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.SetHomeInPosition();
            HomeEditOpened = false;
        }
        else
        {
            Log.Information("DRO VM - Set Home In Command NULL");
        }
        
    }

    public ReactiveCommand<Unit, Unit> UseDynamicHomeInCommand { get; }
    private void UseDynamicHomeInMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Use Dynamic Home In Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.SetHomeInMode(HomeInMode.HOME_IN_MODE_DYNAMIC);
            HomeEditOpened = false;
        }
        else
        {
            Log.Information("DRO VM - Use Dynamic Home In Command NULL");
        }
       
    }

    /// <summary>
    /// The four condenser commands call the device only and, unlike the home-edit commands, leave
    /// HomeEditOpened as it was.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CondenserHomeInCommand { get; }
    private void CondenserHomeInMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Condenser Home In Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.CondenserHomeIn();
        }
        else
        {
            Log.Information("DRO VM - Condenser Home In Command NULL");
        }
    }

    public ReactiveCommand<Unit, Unit> CondenserHomeOutCommand { get; }
    private void CondenserHomeOutMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Condenser Home Out Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.CondenserHomeOut();
        }
        else
        {
            Log.Information("DRO VM - Condenser Home Out Command NULL");
        }
    }

    public ReactiveCommand<Unit, Unit> SetCondenserHomeInCommand { get; }
    private void SetCondenserHomeInMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Set Condenser Home In Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.SetCondenserHomeInPosition();
        }
        else
        {
            Log.Information("DRO VM - Set Condenser Home In Command NULL");
        }
    }

    public ReactiveCommand<Unit, Unit> SetCondenserHomeOutCommand { get; }
    private void SetCondenserHomeOutMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Set Condenser Home Out Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.SetCondenserHomeOutPosition();
        }
        else
        {
            Log.Information("DRO VM - Set Condenser Home Out Command NULL");
        }
    }

    /// <summary>
    /// Loads the four angle settings for _VirtualAxis through their setters; each setter also sends
    /// its value back to the device. AngleSettingsOpened is not changed here.
    /// </summary>
    public ReactiveCommand<Unit, Unit> AngleSettingsOpenedCommand { get; }
    private void AngleSettingsOpenedCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Angle Settings Toggle Command (Device {Device})", _Motion8Device.LocalID);
            UseFixedAngle = _Motion8Device.GetUseFixedAngle(_VirtualAxis);
            // FixedAngle takes a string, so the device value goes through ToString and then
            // TryParse in the setter.
            FixedAngle = _Motion8Device.GetFixedAngle(_VirtualAxis).ToString();
            AllowNegativeAngles = _Motion8Device.GetAllowNegativeAngles(_VirtualAxis);
            XLeftR = _Motion8Device.GetFlipVirtual(_VirtualAxis);
        }
        else
        {
            Log.Information("DRO VM - Angle Settings Toggle Command NULL");
        }
        
    }

    // Special Function Start
    public ReactiveCommand<Unit, Unit> StepInCommand { get; }
    /// <summary>
    /// Step and StepBack are direct device calls; nothing here changes StepSize.
    /// </summary>
    private void StepInCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Step In Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.Step();
        }
        else
        {
            Log.Information("DRO VM - Step In Command NULL");
        }
    }
    
    public ReactiveCommand<Unit, Unit> StepOutCommand { get; }
    private void StepOutCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Step Out Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.StepBack();
        }
        else
        {
            Log.Information("DRO VM - Step Out Command NULL");
        }
    }
    
    public ReactiveCommand<Unit, Unit> StepSettingsOpenedCommand { get; }
    /// <summary>
    /// Assigning StepSize through its setter converts raw to microns, re-parses the string,
    /// converts it back to raw and writes it to the device.
    /// </summary>
    private void StepSettingsOpenedCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Step Settings Toggle Command (Device {Device})", _Motion8Device.LocalID);
            StepSize = _Motion8Device.StepSize.M8RawToMicrons().ToString()!;
        }
        else
        {
            Log.Information("DRO VM - Step Settings Toggle Command NULL");
        }
    }
    /// <summary>
    /// The three stored-point commands act on the device only; the StoredPointsViewModel is not
    /// notified here.
    /// </summary>
    public ReactiveCommand<Unit, Unit> AddStoredPointCommand { get; }
    private void AddStoredPointCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Add Stored Point Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.AddStoredPoint();
        }
        else
        {
            Log.Information("DRO VM - Add Stored Point Command NULL");
        }
    }
    public ReactiveCommand<Unit, Unit> GotoNextStoredPointCommand { get; }
    private void GotoNextStoredPointCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Next Stored Point Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.GotoNextStoredPoint();
        }
        else
        {
            Log.Information("DRO VM - NExt Stored Point Command NULL");
        }
    }
    public ReactiveCommand<Unit, Unit> ClearStoredPointsCommand { get; }
    private void ClearStoredPointsCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Clear Stored Points Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.ClearStoredPoints();
        }
        else
        {
            Log.Information("DRO VM - Clear Stored Points Command NULL");
        }
    }
    /// <summary>
    /// Each call opens a new window, but all of them share the one StoredPointsViewModel created on
    /// first use.
    /// </summary>
    public ReactiveCommand<Unit, Unit> StoredPointsCommand { get; }
    private void StoredPointsCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Stored Points Command (Device {Device})", _Motion8Device.LocalID);
            _StoredPointsViewModel ??= new StoredPointsViewModel(_Motion8Device);
            var window = new StoredPointsWindow
            {
                DataContext = _StoredPointsViewModel
            };
            window.Show();
        }
        else
        {
            Log.Information("DRO VM - Stored Points Command NULL");
        }
    }
    /// <summary>
    /// The snail, goto, jog and joy commands each create a new window with a new view model bound
    /// to this device.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SnailModeCommand { get; }
    private void SnailModeCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Snail Mode Command (Device {Device})", _Motion8Device.LocalID);
            var window = new SnailModeWindow
            {
                DataContext = new SnailModeViewModel(_Motion8Device)
            };
            window.Show();
        }
        else
        {
            Log.Information("DRO VM - Snail Mode Command NULL");
        }
    }
    public ReactiveCommand<Unit, Unit> GotoCommand { get; }
    private void GotoCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Goto Command (Device {Device})", _Motion8Device.LocalID);
            var window = new GotoWindow()
            {
                DataContext = new GotoViewModel(_Motion8Device)
            };
            window.Show();
        }
        else
        {
            Log.Information("DRO VM - Goto Command NULL");
        }
    }

    public ReactiveCommand<Unit, Unit> JogCommand { get; }
    private void JogCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Jog Command (Device {Device})", _Motion8Device.LocalID);
            var window = new JogWindow()
            {
                DataContext = new JogViewModel(_Motion8Device)
            };
            window.Show();
        }
        else
        {
            Log.Information("DRO VM - Jog Command NULL");
        }
    }
    public ReactiveCommand<Unit, Unit> JoyCommand { get; }
    private void JoyCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Joy Command (Device {Device})", _Motion8Device.LocalID);
            var window = new JoyWindow()
            {
                DataContext = new JoyViewModel(_Motion8Device)
            };
            window.Show();
        }
        else
        {
            Log.Information("DRO VM - Joy Command NULL");
        }
    }
    /// <summary>
    /// The developer view model gets the underlying Motion8 rather than the Motion8Device wrapper.
    /// </summary>
    public ReactiveCommand<Unit, Unit> DevCommand { get; }
    private void DevCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Dev Command (Device {Device})", _Motion8Device.LocalID);
            var window = new DeveloperWindow()
            {
                DataContext = new DevViewModel(_Motion8Device.Motion8)
            };
            window.Show();
        }
        else
        {
            Log.Information("DRO VM - Dev Command NULL");
        }
    }
    /// <summary>
    /// The follow window opens through GlobalWindows even with no device; the device check only
    /// picks the log line.
    /// </summary>
    public ReactiveCommand<Unit, Unit> FollowCommand { get; }
    private void FollowCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Follow Command (Device {Device})", _Motion8Device.LocalID);
        }
        else
        {
            Log.Information("DRO VM - Follow Command NULL");
        }
        GlobalWindows.ShowFollowWindow();
    }

    public ReactiveCommand<Unit, Unit> HelpCommand { get; }

    public ReactiveCommand<Unit, Unit> SettingsCommand { get; }
    /// <summary>
    /// Like Follow, the settings window opens with or without a device.
    /// </summary>
    private void SettingsCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Settings Command (Device {Device})", _Motion8Device.LocalID);
        }
        else
        {
            Log.Information("DRO VM - Settings Command NULL");
        }
        GlobalWindows.ShowSettingsWindow();
    }
    /// <summary>
    /// Only requests the move; Filter and FilterState change when the device reports them through
    /// Motion8Device_ObjectiveChanged.
    /// </summary>
    public ReactiveCommand<Unit, Unit> ChangeToFilter1Command { get; }
    private void ChangeToFilter1CommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Change To Filter 1 Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.MoveToFilter(Filter.First);
        }
        else
        {
            Log.Information("DRO VM - Change To Filter 1 Command NULL");
        }
    }

    public ReactiveCommand<Unit, Unit> ChangeToFilter2Command { get; }
    private void ChangeToFilter2CommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Change To Filter 2 Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.MoveToFilter(Filter.Second);
        }
        else
        {
            Log.Information("DRO VM - Change To Filter 2 Command NULL");
        }
    }

    public ReactiveCommand<Unit, Unit> ChangeToFilter3Command { get; }
    private void ChangeToFilter3CommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Change To Filter 3 Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.MoveToFilter(Filter.Third);
        }
        else
        {
            Log.Information("DRO VM - Change To Filter 3 Command NULL");
        }
    }

    #endregion
    
    #region Serial Connection

    /// <summary>
    /// Raises NoAxes too, since it depends on _LostConnection; other getters that check the flag
    /// are not raised here.
    /// </summary>
    private void Motion8_Reconnected(object? sender, EventArgs e)
    {
        _LostConnection = false;
        this.RaisePropertyChanged(nameof(LostConnection));
        this.RaisePropertyChanged(nameof(NoAxes));
    }

    /// <summary>
    /// Sets the flag that makes StepSize, VersionText, Type and the descriptions return
    /// placeholders, and raises the two properties listed below.
    /// </summary>
    private void Motion8_LostConnection(object? sender, EventArgs e)
    {
        _LostConnection = true;
        this.RaisePropertyChanged(nameof(LostConnection));
        this.RaisePropertyChanged(nameof(NoAxes));
    }    

    #endregion

    #region Motion8Device Config Changed

    /// <summary>
    /// Only the DeviceType setting is handled; with no device the virtual axis falls back to A.
    /// </summary>
    private void Motion8Device_SettingChanged(object? sender, SettingChangedEventArgs e)
    {
        switch (e.Setting)
        {
            case "DeviceType":
                if (_Motion8Device != null && _Motion8Device.DeviceType == DeviceType.BabelScope)
                {
                    _VirtualAxis = Axis.Z;
                }
                else
                {
                    _VirtualAxis = Axis.A;
                }
                this.RaisePropertyChanged(nameof(Type));
                break;
        }
    }

    /// <summary>
    /// Logs every event when a device exists, then checks four values independently and raises only
    /// the groups that changed. For example, if only the filter state differs, only FilterState,
    /// IsFilterChanging and IsFilterShipping are raised.
    /// </summary>
    private void Motion8Device_ObjectiveChanged(object? sender, ObjectiveEventArgs e)
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Objective Changed (Device {Device} Obj: {Objective}, Objective State: {ObjectiveState})",
                _Motion8Device.LocalID, e.Objective, e.ObjectiveState);
        }

        if (_Objective != e.Objective)
        {
            _Objective = e.Objective;
            this.RaisePropertyChanged(nameof(Objective));
            this.RaisePropertyChanged(nameof(IsFrontObjective));
            this.RaisePropertyChanged(nameof(IsRearObjective));
            // ObjectiveDescription is raised with the objective because its text depends on which
            // objective is selected.
            this.RaisePropertyChanged(nameof(ObjectiveDescription));
        }

        if (_ObjectiveState != e.ObjectiveState)
        {
            _ObjectiveState = e.ObjectiveState;
            this.RaisePropertyChanged(nameof(ObjectiveState));
            // Lifting and lowering also depend on FEnabled, but only this state change raises them
            // here.
            this.RaisePropertyChanged(nameof(IsObjectiveLifting));
            this.RaisePropertyChanged(nameof(IsObjectiveLowering));
            this.RaisePropertyChanged(nameof(IsObjectiveChanging));
        }

        if (_Filter != e.Filter)
        {
            _Filter = e.Filter;
            this.RaisePropertyChanged(nameof(Filter));
            this.RaisePropertyChanged(nameof(IsFilter1));
            this.RaisePropertyChanged(nameof(IsFilter2));
            this.RaisePropertyChanged(nameof(IsFilter3));
        }

        if (_FilterState != e.FilterState)
        {
            _FilterState = e.FilterState;
            this.RaisePropertyChanged(nameof(FilterState));
            this.RaisePropertyChanged(nameof(IsFilterChanging));
            this.RaisePropertyChanged(nameof(IsFilterShipping));
        }
    }

    #endregion
}
