/*
 * Presents one motion device's position readouts and controls as a ReactiveUI view model, with
 * five per-axis SingleDroViewModel children, objective and filter state, temperatures, and
 * commands that forward to a Motion8Device. Data comes in through device events (new DRO data,
 * objective changes, setting and property changes, lost and restored connection) and through a
 * global preference event. Each handler updates cached fields and raises change notifications for
 * the properties derived from them. Control goes out through commands and property setters that
 * call the device; some sit behind a yes/no dialog, and others open a separate window bound to a
 * new view model. The settings panels load device values when their toggle command runs, and those
 * loads pass through setters that write the same values back to the device.
 */
using System;
using System.ComponentModel;
using System.Reactive;
using Avalonia.Controls;
using Material.Dialog;
using Material.Dialog.Icons;
using ReactiveUI;
using Obvavia.LinLab3.Util;
using Obvavia.LinLab3.Views;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;
using Serilog;

namespace Obvavia.LinLab3.ViewModels;

/// <summary>
/// One instance serves one device, or none when only the parameterless constructor runs. Members
/// that reach the device check _Motion8Device for null first and fall back to a log line, a default
/// or a resource string.
/// </summary>
public class DroViewModel : SelectableViewModelBase
{
    private SingleDroViewModel _XDroViewModel;

    private SingleDroViewModel _YDroViewModel;

    private SingleDroViewModel _ZDroViewModel;

    private SingleDroViewModel _ADroViewModel;

    private SingleDroViewModel _CDroViewModel;

    private bool _XEnabled;

    private bool _YEnabled;

    private bool _ZEnabled;

    private bool _AEnabled;

    private bool _CEnabled;

    private bool _FEnabled;

    /// <summary>
    /// Assigned only in the device-taking constructor and never replaced, so every device
    /// subscription made there stays tied to this one object.
    /// </summary>
    private readonly Motion8Device _Motion8Device;

    /// <summary>
    /// Refreshed from the device only when HomeEditOpenedCommandMethod runs. Until then it holds
    /// the enum default, and both HomeInModeIs properties reflect that default.
    /// </summary>
    private HomeInMode _HomeInMode;

    private bool _HomeEditOpened;

    /// <summary>
    /// Kept in microns, as parsed from the text box; the device receives it converted through
    /// MicronsToM8Raw.
    /// </summary>
    private double _DynamicHomeInOffset;

    private bool _AngleSettingsOpened;

    private bool _UseFixedAngle;

    private double _FixedAngle;

    private bool _AllowNegativeAngles;

    private bool _XLeftR;

    private bool _StepSettingsOpened;

    /// <summary>
    /// Flipped only by the Motion8 LostConnection and Reconnected events. Many getters check it to
    /// return placeholders instead of reading the device.
    /// </summary>
    private bool _LostConnection;

    /// <summary>
    /// Starts true in the constructor and is recomputed from every DRO packet, so the objective row
    /// shows until the first packet says otherwise.
    /// </summary>
    private bool _HasObjective;

    /// <summary>
    /// Objective, ObjectiveState, Filter and FilterState are nullable so they can be empty before
    /// the device snapshot is taken; every Is... property built on them returns false while they
    /// are null.
    /// </summary>
    private Objective? _Objective;

    private ObjectiveState? _ObjectiveState;

    private Filter? _Filter;

    private FilterState? _FilterState;

    private bool _Selected;

    /// <summary>
    /// Created lazily on the first stored-points command and reused for every later stored-points
    /// window.
    /// </summary>
    private StoredPointsViewModel _StoredPointsViewModel;

    /// <summary>
    /// The axis whose angle settings the angle panel reads and writes. It is Z for an
    /// InvertedMicroscope and A for every other device type, and it is recomputed when the
    /// DeviceType setting changes.
    /// </summary>
    private Axis _VirtualAxis;

    /// <summary>
    /// Mirrors the ShowMotionZeroAllButton preference; the preference handler rereads it.
    /// </summary>
    private bool _ShowZeroAll;

    /// <summary>
    /// Local copy of the device's FollowEnable, kept in step by the device PropertyChanged handler.
    /// </summary>
    private bool _FollowEnable;

    public override bool Selected
    {
        get
        {
            return _Selected;
        }
        set
        {
            // Raises the notification on every assignment, even when the value is unchanged,
            // unlike the RaiseAndSetIfChanged setters elsewhere in the class.
            _Selected = value;
            this.RaisePropertyChanged("Selected");
        }
    }

    public override int DefaultPriority
    {
        get
        {
            // With no device the priority is int.MaxValue, the largest value any device could
            // report.
            if (_Motion8Device == null)
            {
                return int.MaxValue;
            }
            return _Motion8Device.DeviceType.GetPriority();
        }
    }

    public override string FallbackOrderString
    {
        get
        {
            if (_Motion8Device == null)
            {
                return "";
            }
            // Builds the device's UidString, or its LocalRackID when UidString is null, and
            // appends "A" for Device1 and "B" for any other device. For example, with a null
            // UidString, LocalRackID 3 and Device2, the result is "3B".
            return $"{_Motion8Device.Motion8.UidString ?? _Motion8Device.Motion8.LocalRackID.ToString()}{((_Motion8Device.Device == Device.Device1) ? "A" : "B")}";
        }
    }

    public string Identifier
    {
        get
        {
            // Shown as text when no device is attached; otherwise the device supplies its own
            // identifier.
            if (_Motion8Device == null)
            {
                return "No Connection";
            }
            return _Motion8Device.Identifier;
        }
    }

    public SingleDroViewModel XDroViewModel
    {
        get
        {
            return _XDroViewModel;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _XDroViewModel, value, "XDroViewModel");
        }
    }

    public SingleDroViewModel YDroViewModel
    {
        get
        {
            return _YDroViewModel;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _YDroViewModel, value, "YDroViewModel");
        }
    }

    public SingleDroViewModel ZDroViewModel
    {
        get
        {
            return _ZDroViewModel;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _ZDroViewModel, value, "ZDroViewModel");
        }
    }

    public SingleDroViewModel ADroViewModel
    {
        get
        {
            return _ADroViewModel;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _ADroViewModel, value, "ADroViewModel");
        }
    }

    public SingleDroViewModel CDroViewModel
    {
        get
        {
            return _CDroViewModel;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _CDroViewModel, value, "CDroViewModel");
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

    public bool FEnabled
    {
        get
        {
            return _FEnabled;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _FEnabled, value, "FEnabled");
        }
    }

    /// <summary>
    /// True only when all five axis flags are false and the connection is not marked lost. FEnabled
    /// plays no part. For example, with every axis hidden but _LostConnection set, the result is
    /// false, so the no-axes state does not show while disconnected.
    /// </summary>
    public bool NoAxes => !XEnabled && !YEnabled && !ZEnabled && !AEnabled && !CEnabled && !_LostConnection;

    public string StepSize
    {
        get
        {
            // Returns "0" while disconnected rather than reading the device. Otherwise it converts
            // the device's raw step size through M8RawToMicrons and formats it with the current
            // culture.
            if (_Motion8Device == null || _LostConnection)
            {
                return "0";
            }
            return _Motion8Device.StepSize.M8RawToMicrons().ToString();
        }
        set
        {
            // The setter skips the lost-connection check that the getter makes, so a value typed
            // while disconnected still goes to the device.
            if (_Motion8Device == null)
            {
                return;
            }
            // double.TryParse uses the current culture. Text that fails to parse, including an
            // empty string, throws the exception built by DataValidationHelper.NotANumber, and the
            // device value is left unchanged.
            if (double.TryParse(value, out var result))
            {
                _Motion8Device.StepSize = result.MicronsToM8Raw();
                this.RaisePropertyChanged("StepSize");
                return;
            }
            throw DataValidationHelper.NotANumber();
        }
    }

    public int Thermistor0
    {
        get
        {
            // The thermistor and fan getters fall back to 0 or FanSpeed.Off only when the device
            // or its Temperatures object is null. They are not gated by _LostConnection, so they
            // keep the last values after a disconnect. Their notifications are raised from the DRO
            // data handler.
            if (_Motion8Device == null || _Motion8Device.Motion8.Temperatures == null)
            {
                return 0;
            }
            return _Motion8Device.Motion8.Temperatures.Thermistor0;
        }
    }

    public int Thermistor1
    {
        get
        {
            if (_Motion8Device == null || _Motion8Device.Motion8.Temperatures == null)
            {
                return 0;
            }
            return _Motion8Device.Motion8.Temperatures.Thermistor1;
        }
    }

    public FanSpeed FanSpeed
    {
        get
        {
            if (_Motion8Device == null || _Motion8Device.Motion8.Temperatures == null)
            {
                return FanSpeed.Off;
            }
            return _Motion8Device.Motion8.Temperatures.FanSpeed;
        }
    }

    public bool HasNoBob
    {
        get
        {
            // Treated as having none whenever there is no device or the connection is lost.
            if (_Motion8Device == null || _LostConnection)
            {
                return true;
            }
            LoaderMainVersion bobVersions = _Motion8Device.Motion8.BobVersions;
            // True only when all three parts of the main version equal ushort.MaxValue (65535).
            // For example, 65535.65535.65535 gives true, while 65535.65535.0 gives false.
            return bobVersions.Main.Major == ushort.MaxValue && bobVersions.Main.Minor == ushort.MaxValue && bobVersions.Main.Build == ushort.MaxValue;
        }
    }

    public string VersionText
    {
        get
        {
            if (_Motion8Device == null || _LostConnection)
            {
                return "";
            }
            return _Motion8Device.Motion8.Version.ToString();
        }
    }

    public DeviceType Type
    {
        get
        {
            if (_Motion8Device == null || _LostConnection)
            {
                return DeviceType.Unknown;
            }
            return _Motion8Device.DeviceType;
        }
    }

    /// <summary>
    /// Both flags read _HomeInMode, which is only loaded when the home edit command runs. Their
    /// notifications are raised there as well, not when the device's mode changes on its own.
    /// </summary>
    public bool HomeInModeIsDynamic => _HomeInMode == HomeInMode.Dynamic;

    public bool HomeInModeIsFixed => _HomeInMode == HomeInMode.Fixed;

    public bool HomeEditOpened
    {
        get
        {
            return _HomeEditOpened;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _HomeEditOpened, value, "HomeEditOpened");
        }
    }

    public string DynamicHomeInOffset
    {
        get
        {
            return _DynamicHomeInOffset.ToString();
        }
        set
        {
            // The parsed microns value goes to the device first, then to the field. The device
            // call runs even when the value is unchanged. With no device, only the field and the
            // notification update.
            if (double.TryParse(value, out var result))
            {
                _Motion8Device?.SetDynamicHomeInOffset(result.MicronsToM8Raw());
                this.RaiseAndSetIfChanged(ref _DynamicHomeInOffset, result, "DynamicHomeInOffset");
                return;
            }
            // Invalid text throws; nothing is sent to the device and the field keeps its old
            // value.
            throw DataValidationHelper.NotANumber();
        }
    }

    public bool AngleSettingsOpened
    {
        get
        {
            return _AngleSettingsOpened;
        }
        set
        {
            // Closing the panel (value false) resends AllowNegativeAngles and XLeftR for the
            // current virtual axis, on top of the writes their own setters already made. Opening
            // it sends nothing.
            this.RaiseAndSetIfChanged(ref _AngleSettingsOpened, value, "AngleSettingsOpened");
            if (!value && _Motion8Device != null)
            {
                _Motion8Device.SetAllowNegativeAngles(_VirtualAxis, AllowNegativeAngles);
                _Motion8Device.SetFlipVirtual(_VirtualAxis, XLeftR);
            }
        }
    }

    public bool UseFixedAngle
    {
        get
        {
            return _UseFixedAngle;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _UseFixedAngle, value, "UseFixedAngle");
            // The device write follows the notification and runs on every assignment, changed or
            // not, so loading the panel echoes the device's own value back to it.
            _Motion8Device?.SetUseFixedAngle(_VirtualAxis, UseFixedAngle);
        }
    }

    public string FixedAngle
    {
        get
        {
            return _FixedAngle.ToString();
        }
        set
        {
            if (double.TryParse(value, out var result))
            {
                // The field is set before the device call because the call reads _FixedAngle. The
                // angle goes to the device without the micron conversion used for lengths.
                this.RaiseAndSetIfChanged(ref _FixedAngle, result, "FixedAngle");
                _Motion8Device?.SetFixedAngle(_VirtualAxis, _FixedAngle);
                return;
            }
            // Non-numeric text throws, and neither the field nor the device changes.
            throw DataValidationHelper.NotANumber();
        }
    }

    public bool AllowNegativeAngles
    {
        get
        {
            return _AllowNegativeAngles;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _AllowNegativeAngles, value, "AllowNegativeAngles");
            // Like UseFixedAngle, each assignment writes to the device for the current virtual
            // axis, whether the value changed or not.
            _Motion8Device?.SetAllowNegativeAngles(_VirtualAxis, AllowNegativeAngles);
        }
    }

    public bool XLeftR
    {
        get
        {
            return _XLeftR;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _XLeftR, value, "XLeftR");
            // Sends the flag through SetFlipVirtual for the virtual axis; the panel-close path in
            // AngleSettingsOpened sends it again.
            _Motion8Device?.SetFlipVirtual(_VirtualAxis, XLeftR);
        }
    }

    public bool StepSettingsOpened
    {
        get
        {
            return _StepSettingsOpened;
        }
        set
        {
            this.RaiseAndSetIfChanged(ref _StepSettingsOpened, value, "StepSettingsOpened");
        }
    }

    /// <summary>
    /// Read-only views of state kept by the event handlers; the handlers raise their notifications.
    /// </summary>
    public bool LostConnection => _LostConnection;

    public bool HasObjective => _HasObjective;

    public bool IsFrontObjective
    {
        get
        {
            Objective? objective = _Objective;
            Objective objective2 = Obvavia.Motion8.Objective.Front;
            // A nullable comparison that is false when no objective is known; GetValueOrDefault
            // alone would compare the enum default.
            return objective.GetValueOrDefault() == objective2 && objective.HasValue;
        }
    }

    public bool IsRearObjective
    {
        get
        {
            Objective? objective = _Objective;
            Objective objective2 = Obvavia.Motion8.Objective.Rear;
            return objective.GetValueOrDefault() == objective2 && objective.HasValue;
        }
    }

    public Objective? Objective => _Objective;

    public bool IsObjectiveLifting
    {
        get
        {
            // The meaning of the states is swapped by FEnabled. When FEnabled is true, Lower or
            // LowerWaiting counts as lifting. When it is false, Lift or LiftWaiting does. Any
            // other state, or null, gives false.
            if (FEnabled)
            {
                ObjectiveState? objectiveState = _ObjectiveState;
                ObjectiveState objectiveState2 = Obvavia.Motion8.ObjectiveState.Lower;
                if (!(objectiveState.GetValueOrDefault() == objectiveState2 && objectiveState.HasValue))
                {
                    objectiveState = _ObjectiveState;
                    objectiveState2 = Obvavia.Motion8.ObjectiveState.LowerWaiting;
                    return objectiveState.GetValueOrDefault() == objectiveState2 && objectiveState.HasValue;
                }
                return true;
            }
            ObjectiveState? objectiveState3 = _ObjectiveState;
            ObjectiveState objectiveState4 = Obvavia.Motion8.ObjectiveState.Lift;
            if (!(objectiveState3.GetValueOrDefault() == objectiveState4 && objectiveState3.HasValue))
            {
                objectiveState3 = _ObjectiveState;
                objectiveState4 = Obvavia.Motion8.ObjectiveState.LiftWaiting;
                return objectiveState3.GetValueOrDefault() == objectiveState4 && objectiveState3.HasValue;
            }
            return true;
        }
    }

    public bool IsObjectiveLowering
    {
        get
        {
            // Mirrors IsObjectiveLifting. With FEnabled set, Lift or LiftWaiting counts as
            // lowering; otherwise Lower or LowerWaiting does. The two properties are never both
            // true for the same state.
            if (FEnabled)
            {
                ObjectiveState? objectiveState = _ObjectiveState;
                ObjectiveState objectiveState2 = Obvavia.Motion8.ObjectiveState.Lift;
                if (!(objectiveState.GetValueOrDefault() == objectiveState2 && objectiveState.HasValue))
                {
                    objectiveState = _ObjectiveState;
                    objectiveState2 = Obvavia.Motion8.ObjectiveState.LiftWaiting;
                    return objectiveState.GetValueOrDefault() == objectiveState2 && objectiveState.HasValue;
                }
                return true;
            }
            ObjectiveState? objectiveState3 = _ObjectiveState;
            ObjectiveState objectiveState4 = Obvavia.Motion8.ObjectiveState.Lower;
            if (!(objectiveState3.GetValueOrDefault() == objectiveState4 && objectiveState3.HasValue))
            {
                objectiveState3 = _ObjectiveState;
                objectiveState4 = Obvavia.Motion8.ObjectiveState.LowerWaiting;
                return objectiveState3.GetValueOrDefault() == objectiveState4 && objectiveState3.HasValue;
            }
            return true;
        }
    }

    public bool IsObjectiveChanging
    {
        get
        {
            // True for Change or ChangeWaiting, regardless of FEnabled; false when the state is
            // null.
            ObjectiveState? objectiveState = _ObjectiveState;
            ObjectiveState objectiveState2 = Obvavia.Motion8.ObjectiveState.Change;
            if (!(objectiveState.GetValueOrDefault() == objectiveState2 && objectiveState.HasValue))
            {
                objectiveState = _ObjectiveState;
                objectiveState2 = Obvavia.Motion8.ObjectiveState.ChangeWaiting;
                return objectiveState.GetValueOrDefault() == objectiveState2 && objectiveState.HasValue;
            }
            return true;
        }
    }

    public ObjectiveState? ObjectiveState => _ObjectiveState;

    public string ObjectiveDescription
    {
        get
        {
            // Falls back to the Dro_Null resource string when there is no device, the connection
            // is lost, no objective is known, or the objective is neither Front nor Rear.
            // Otherwise it uses the device's description for the matching side.
            if (_Motion8Device == null || _LostConnection)
            {
                return DynamicResource.GetString("Dro_Null");
            }
            Objective? objective = Objective;
            if (!objective.HasValue)
            {
                return DynamicResource.GetString("Dro_Null");
            }
            switch (objective.GetValueOrDefault())
            {
                case Obvavia.Motion8.Objective.Front:
                    return _Motion8Device.ObjectiveFrontDescription;
                case Obvavia.Motion8.Objective.Rear:
                    return _Motion8Device.ObjectiveRearDescription;
                default:
                    return DynamicResource.GetString("Dro_Null");
            }
        }
    }

    /// <summary>
    /// The row stays visible when either an objective is detected or the zero-all preference is on.
    /// Both the DRO data handler and the preference handler raise this property.
    /// </summary>
    public bool ShowObjectiveZeroAllRow => HasObjective || _ShowZeroAll;

    public bool ShowZeroAll => _ShowZeroAll;

    public bool ShowFollow
    {
        get
        {
            if (_Motion8Device == null)
            {
                return false;
            }
            // Requires the zero-all preference and that the device is not FollowMaster. With no
            // device it is false whatever the preference says.
            return ShowZeroAll && !_Motion8Device.FollowMaster;
        }
    }

    public bool FollowEnable
    {
        get
        {
            return _FollowEnable;
        }
        set
        {
            // Without a device, the assignment is dropped silently and no notification is raised.
            // With one, the local value updates first and is then pushed to the device.
            if (_Motion8Device != null)
            {
                this.RaiseAndSetIfChanged(ref _FollowEnable, value, "FollowEnable");
                _Motion8Device.FollowEnable = value;
            }
        }
    }

    public Filter? Filter => _Filter;

    public bool IsFilter1
    {
        get
        {
            Filter? filter = _Filter;
            Filter filter2 = Obvavia.Motion8.Filter.Cube1;
            // IsFilter1 to IsFilter3 each compare the cached nullable filter and are all false
            // until a filter is known.
            return filter.GetValueOrDefault() == filter2 && filter.HasValue;
        }
    }

    public bool IsFilter2
    {
        get
        {
            Filter? filter = _Filter;
            Filter filter2 = Obvavia.Motion8.Filter.Cube2;
            return filter.GetValueOrDefault() == filter2 && filter.HasValue;
        }
    }

    public bool IsFilter3
    {
        get
        {
            Filter? filter = _Filter;
            Filter filter2 = Obvavia.Motion8.Filter.Cube3;
            return filter.GetValueOrDefault() == filter2 && filter.HasValue;
        }
    }

    public FilterState? FilterState => _FilterState;

    public bool IsFilterChanging
    {
        get
        {
            FilterState? filterState = _FilterState;
            FilterState filterState2 = Obvavia.Motion8.FilterState.Changing;
            // The two filter-state flags test single states and are both false when the state is
            // null.
            return filterState.GetValueOrDefault() == filterState2 && filterState.HasValue;
        }
    }

    public bool IsFilterShipping
    {
        get
        {
            FilterState? filterState = _FilterState;
            FilterState filterState2 = Obvavia.Motion8.FilterState.Shipping;
            return filterState.GetValueOrDefault() == filterState2 && filterState.HasValue;
        }
    }

    public string Filter1Description
    {
        get
        {
            // The filter descriptions use the same Dro_Null fallback as the objective description,
            // but they do not depend on which filter is active.
            if (_Motion8Device == null || _LostConnection)
            {
                return DynamicResource.GetString("Dro_Null");
            }
            return _Motion8Device.PatchScopeFilter1Description;
        }
    }

    public string Filter2Description
    {
        get
        {
            if (_Motion8Device == null || _LostConnection)
            {
                return DynamicResource.GetString("Dro_Null");
            }
            return _Motion8Device.PatchScopeFilter2Description;
        }
    }

    public string Filter3Description
    {
        get
        {
            if (_Motion8Device == null || _LostConnection)
            {
                return DynamicResource.GetString("Dro_Null");
            }
            return _Motion8Device.PatchScopeFilter3Description;
        }
    }

    /// <summary>
    /// Every command is built in the parameterless constructor with no can-execute observable, so
    /// each stays executable without a device; the handler methods do the device checks.
    /// </summary>
    public ReactiveCommand<Unit, Unit> ZeroAllCommand { get; }

    public ReactiveCommand<Unit, Unit> StopCommand { get; }

    public ReactiveCommand<Unit, Unit> HomeInCommand { get; }

    public ReactiveCommand<Unit, Unit> HomeOutCommand { get; }

    public ReactiveCommand<Unit, Unit> HomeEditOpenedCommand { get; }

    public ReactiveCommand<Unit, Unit> SetHomeOutCommand { get; }

    public ReactiveCommand<Unit, Unit> UseFixedHomeInCommand { get; }

    public ReactiveCommand<Unit, Unit> SetHomeInCommand { get; }

    public ReactiveCommand<Unit, Unit> UseDynamicHomeInCommand { get; }

    public ReactiveCommand<Unit, Unit> CondenserHomeInCommand { get; }

    public ReactiveCommand<Unit, Unit> CondenserHomeOutCommand { get; }

    public ReactiveCommand<Unit, Unit> SetCondenserHomeInCommand { get; }

    public ReactiveCommand<Unit, Unit> SetCondenserHomeOutCommand { get; }

    public ReactiveCommand<Unit, Unit> AngleSettingsOpenedCommand { get; }

    public ReactiveCommand<Unit, Unit> StepInCommand { get; }

    public ReactiveCommand<Unit, Unit> StepOutCommand { get; }

    public ReactiveCommand<Unit, Unit> StepSettingsOpenedCommand { get; }

    public ReactiveCommand<Unit, Unit> AddStoredPointCommand { get; }

    public ReactiveCommand<Unit, Unit> GotoNextStoredPointCommand { get; }

    public ReactiveCommand<Unit, Unit> ClearStoredPointsCommand { get; }

    public ReactiveCommand<Unit, Unit> StoredPointsCommand { get; }

    public ReactiveCommand<Unit, Unit> SnailModeCommand { get; }

    public ReactiveCommand<Unit, Unit> GotoCommand { get; }

    public ReactiveCommand<Unit, Unit> JogCommand { get; }

    public ReactiveCommand<Unit, Unit> JoyCommand { get; }

    public ReactiveCommand<Unit, Unit> DevCommand { get; }

    public ReactiveCommand<Unit, Unit> FollowCommand { get; }

    public ReactiveCommand<Unit, Unit> HelpCommand { get; }

    public ReactiveCommand<Unit, Unit> SettingsCommand { get; }

    public ReactiveCommand<Unit, Unit> ChangeToFilter1Command { get; }

    public ReactiveCommand<Unit, Unit> ChangeToFilter2Command { get; }

    public ReactiveCommand<Unit, Unit> ChangeToFilter3Command { get; }

    public DroViewModel()
    {
        // The subscription to the static PreferenceChanged event is made for every instance,
        // device or not, and the preference is read once here so the initial value is correct
        // before any change event.
        GlobalPreferences.PreferenceChanged += GlobalPreferences_PreferenceChanged;
        _ShowZeroAll = GlobalPreferences.Get<bool>("ShowMotionZeroAllButton");
        _LostConnection = false;
        _Selected = false;
        // The five child readouts get their axis and label here. Their zero actions are wired only
        // in the device constructor, so a deviceless instance has none.
        _XDroViewModel = new SingleDroViewModel
        {
            Axis = Axis.X,
            AxisLabel = "X"
        };
        _YDroViewModel = new SingleDroViewModel
        {
            Axis = Axis.Y,
            AxisLabel = "Y"
        };
        _ZDroViewModel = new SingleDroViewModel
        {
            Axis = Axis.Z,
            AxisLabel = "Z"
        };
        _ADroViewModel = new SingleDroViewModel
        {
            Axis = Axis.A,
            AxisLabel = "A"
        };
        _CDroViewModel = new SingleDroViewModel
        {
            Axis = Axis.C,
            AxisLabel = "C"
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
        // Help needs no device and opens directly, without the logging the other handlers do.
        HelpCommand = ReactiveCommand.Create(delegate
        {
            GlobalWindows.OpenHelp();
        });
        SettingsCommand = ReactiveCommand.Create(SettingsCommandMethod);
        ChangeToFilter1Command = ReactiveCommand.Create(ChangeToFilter1CommandMethod);
        ChangeToFilter2Command = ReactiveCommand.Create(ChangeToFilter2CommandMethod);
        ChangeToFilter3Command = ReactiveCommand.Create(ChangeToFilter3CommandMethod);
        // These defaults hold for a deviceless instance. The device constructor may replace
        // _VirtualAxis, and the first DRO packet replaces _HasObjective.
        _HasObjective = true;
        _VirtualAxis = Axis.A;
    }

    public DroViewModel(Motion8Device motion)
        : this()
    {
        _Motion8Device = motion;
        if (_Motion8Device != null)
        {
            // Same rule as the DeviceType setting handler, so the virtual axis matches the device
            // type both at creation and after a later change.
            if (_Motion8Device.DeviceType == DeviceType.InvertedMicroscope)
            {
                _VirtualAxis = Axis.Z;
            }
            else
            {
                _VirtualAxis = Axis.A;
            }
            // Each child's zero button is routed back through ZeroActionMethod with its own axis.
            // This way zeroing goes through this view model's device and logging rather than
            // through the child.
            _XDroViewModel.SetZeroAction(delegate
            {
                ZeroActionMethod(Axis.X);
            });
            _YDroViewModel.SetZeroAction(delegate
            {
                ZeroActionMethod(Axis.Y);
            });
            _ZDroViewModel.SetZeroAction(delegate
            {
                ZeroActionMethod(Axis.Z);
            });
            _ADroViewModel.SetZeroAction(delegate
            {
                ZeroActionMethod(Axis.A);
            });
            _CDroViewModel.SetZeroAction(delegate
            {
                ZeroActionMethod(Axis.C);
            });
            // Events are subscribed before the snapshot below. An event raised in between would be
            // overwritten by the snapshot, which reads the device's current values.
            _Motion8Device.NewDroData += Motion8Device_NewDroData;
            _Motion8Device.Motion8.LostConnection += Motion8_LostConnection;
            _Motion8Device.Motion8.Reconnected += Motion8_Reconnected;
            _Motion8Device.SettingChanged += Motion8Device_SettingChanged;
            _Motion8Device.ObjectiveChanged += Motion8Device_ObjectiveChanged;
            _Motion8Device.PropertyChanged += Motion8Device_PropertyChanged;
            // The snapshot fills the nullable caches, so later ObjectiveChanged events only raise
            // notifications for fields that actually differ.
            _Objective = _Motion8Device.Objective;
            _ObjectiveState = _Motion8Device.ObjectiveState;
            _Filter = _Motion8Device.Filter;
            _FilterState = _Motion8Device.FilterState;
            // The field is set directly so the device's own value is not written back to it
            // through the setter.
            _FollowEnable = _Motion8Device.FollowEnable;
        }
    }

    private void Motion8Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (_Motion8Device == null)
        {
            return;
        }
        // Only two device properties matter here. FollowMaster changes ShowFollow, and
        // FollowEnable is copied into the field; all other property names are ignored.
        string propertyName = e.PropertyName;
        if (!(propertyName == "FollowMaster"))
        {
            if (propertyName == "FollowEnable")
            {
                // Assigning the field rather than the property avoids the setter, which would
                // write the same value back to the device.
                _FollowEnable = _Motion8Device.FollowEnable;
                this.RaisePropertyChanged("FollowEnable");
            }
        }
        else
        {
            this.RaisePropertyChanged("ShowFollow");
        }
    }

    private void GlobalPreferences_PreferenceChanged(object? sender, PreferenceChangedEventArgs e)
    {
        string key = e.Key;
        // Only the ShowMotionZeroAllButton key is handled. The value is reread and all three
        // properties derived from it are raised together.
        if (!(key == "ShowMotionZeroAllButton"))
        {
            return;
        }
        _ShowZeroAll = GlobalPreferences.Get<bool>("ShowMotionZeroAllButton");
        this.RaisePropertyChanged("ShowObjectiveZeroAllRow");
        this.RaisePropertyChanged("ShowZeroAll");
        this.RaisePropertyChanged("ShowFollow");
    }

    /// <summary>
    /// Zeroes all five axes with separate SetPosition calls, whether or not each axis is currently
    /// displayed.
    /// </summary>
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

    private void ZeroActionMethod(Axis axis)
    {
        if (_Motion8Device != null)
        {
            Log.Information("SingleDRO VM - Zero Command (Device {Device})", _Motion8Device.LocalID);
            // Zeroes only the axis bound into the child's zero action.
            _Motion8Device.SetPosition(axis, 0);
        }
        else
        {
            Log.Information("SingleDRO VM - Zero Command NULL");
        }
    }

    private void Motion8Device_NewDroData(object? sender, DeviceDroDataEventArgs e)
    {
        // The flag collects HasObjective from every axis entry present, plus the O entry, and ends
        // true if any of them reports one. If the device is null, it stays false and clears
        // _HasObjective.
        bool flag = false;
        if (_Motion8Device != null)
        {
            // An axis missing from this packet keeps its previous readout and enabled flag. Only
            // entries present in the packet are applied.
            if (e.Values.X != null)
            {
                if (e.Values.X.HasObjective)
                {
                    flag = true;
                }
                XDroViewModel?.Update(e.Values.X);
                // An axis is shown only when the packet asks to display it and its LimitMode is
                // not None. For example, ShouldDisplay true with LimitMode None hides it.
                XEnabled = e.Values.X.ShouldDisplay && e.Values.X.LimitMode != BobLimitMode.None;
            }
            if (e.Values.Y != null)
            {
                if (e.Values.Y.HasObjective)
                {
                    flag = true;
                }
                YDroViewModel?.Update(e.Values.Y);
                YEnabled = e.Values.Y.ShouldDisplay && e.Values.Y.LimitMode != BobLimitMode.None;
            }
            if (e.Values.Z != null)
            {
                if (e.Values.Z.HasObjective)
                {
                    flag = true;
                }
                ZDroViewModel?.Update(e.Values.Z);
                ZEnabled = e.Values.Z.ShouldDisplay && e.Values.Z.LimitMode != BobLimitMode.None;
            }
            if (e.Values.A != null)
            {
                if (e.Values.A.HasObjective)
                {
                    flag = true;
                }
                ADroViewModel?.Update(e.Values.A);
                AEnabled = e.Values.A.ShouldDisplay && e.Values.A.LimitMode != BobLimitMode.None;
            }
            if (e.Values.C != null)
            {
                if (e.Values.C.HasObjective)
                {
                    flag = true;
                }
                CDroViewModel?.Update(e.Values.C);
                CEnabled = e.Values.C.ShouldDisplay && e.Values.C.LimitMode != BobLimitMode.None;
            }
            // The O entry only adds to the objective flag; it has no readout of its own.
            if (e.Values.O != null && e.Values.O.HasObjective)
            {
                flag = true;
            }
            // FEnabled is true whenever the packet carries an F entry. It switches the meaning of
            // IsObjectiveLifting and IsObjectiveLowering, though their notifications are only
            // raised on objective-state changes.
            FEnabled = e.Values.F != null;
            // NoAxes is computed, not stored, so it is raised after the enabled flags change. The
            // temperature values are raised with every packet because they are read from the
            // device on demand.
            this.RaisePropertyChanged("NoAxes");
            this.RaisePropertyChanged("Thermistor0");
            this.RaisePropertyChanged("Thermistor1");
            this.RaisePropertyChanged("FanSpeed");
        }
        // Notifications go out only when the objective flag flips, and they include the combined
        // row visibility that depends on it.
        if (flag != _HasObjective)
        {
            _HasObjective = flag;
            this.RaisePropertyChanged("HasObjective");
            this.RaisePropertyChanged("ShowObjectiveZeroAllRow");
        }
    }

    private void StopCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Stop Command (Device {Device})", _Motion8Device.LocalID);
            // Stop calls GracefulStop on the device; no other stop variant is used here.
            _Motion8Device.GracefulStop();
        }
        else
        {
            Log.Information("DRO VM - Stop Command NULL");
        }
    }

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

    private void HomeEditOpenedCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Home Edit Toggle Command (Device {Device})", _Motion8Device.LocalID);
            // Loads the current home-in mode and offset from the device when the panel toggle
            // runs. The offset takes a round trip: raw value, then microns, then text, then back
            // through the setter, which parses it and sends it to the device again.
            _HomeInMode = _Motion8Device.GetHomeInMode();
            DynamicHomeInOffset = _Motion8Device.GetDynamicHomeInOffset().M8RawToMicrons().ToString();
            // These two notifications are raised by hand because the properties are computed from
            // _HomeInMode, which has no setter of its own.
            this.RaisePropertyChanged("HomeInModeIsDynamic");
            this.RaisePropertyChanged("HomeInModeIsFixed");
        }
        else
        {
            Log.Information("DRO VM - Home Edit Toggle Command NULL");
        }
    }

    private async void SetHomeOutMethod()
    {
        if (_Motion8Device != null)
        {
            // The four home confirmations share this dialog shape and differ only in resource keys
            // and the device call. Dismissing the dialog yields "no" through NegativeResult.
            AlertDialogBuilderParams builderParams = new AlertDialogBuilderParams
            {
                ContentHeader = DynamicResource.GetString("Dro_SetHomeOutPositionTitle"),
                SupportingText = DynamicResource.GetString("Dro_SetHomeOutPositionMessage"),
                StartupLocation = WindowStartupLocation.CenterOwner,
                NegativeResult = new DialogResult("no"),
                Borderless = true,
                DialogButtons = new DialogButton[2]
                {
                new DialogButton
                {
                    Content = DynamicResource.GetString("Yes"),
                    Result = "yes"
                },
                new DialogButton
                {
                    Content = DynamicResource.GetString("No"),
                    Result = "no"
                }
                }
            };
            // The async void handler awaits the modal dialog over the main window. Only an exact
            // "yes" result goes on; any other result does nothing and leaves the panel open.
            if ((await DialogHelper.CreateAlertDialog(builderParams).ShowDialog(GlobalWindows.MainWindow)).GetResult == "yes")
            {
                Log.Information("DRO VM - Set Home Out Command (Device {Device})", _Motion8Device.LocalID);
                _Motion8Device.SetHomeOutPosition();
                // A confirmed home change closes the home edit panel. The condenser confirmations
                // below leave the panel state alone.
                HomeEditOpened = false;
            }
        }
        else
        {
            Log.Information("DRO VM - Set Home Out Command NULL");
        }
    }

    private async void UseFixedHomeInMethod()
    {
        if (_Motion8Device != null)
        {
            AlertDialogBuilderParams builderParams = new AlertDialogBuilderParams
            {
                ContentHeader = DynamicResource.GetString("Dro_SetFixedHomeInTitle"),
                SupportingText = DynamicResource.GetString("Dro_SetFixedHomeInMessage"),
                StartupLocation = WindowStartupLocation.CenterOwner,
                NegativeResult = new DialogResult("no"),
                Borderless = true,
                DialogButtons = new DialogButton[2]
                {
                new DialogButton
                {
                    Content = DynamicResource.GetString("Yes"),
                    Result = "yes"
                },
                new DialogButton
                {
                    Content = DynamicResource.GetString("No"),
                    Result = "no"
                }
                }
            };
            if ((await DialogHelper.CreateAlertDialog(builderParams).ShowDialog(GlobalWindows.MainWindow)).GetResult == "yes")
            {
                Log.Information("DRO VM - Use Fixed Home In Command (Device {Device})", _Motion8Device.LocalID);
                // Switches the device to fixed home-in, but _HomeInMode is not updated here. The
                // HomeInModeIs flags change only when the edit command next runs.
                _Motion8Device.SetHomeInMode(HomeInMode.Fixed);
                HomeEditOpened = false;
            }
        }
        else
        {
            Log.Information("DRO VM - Use Fixed Home In Command NULL");
        }
    }

    private async void SetHomeInMethod()
    {
        if (_Motion8Device != null)
        {
            AlertDialogBuilderParams builderParams = new AlertDialogBuilderParams
            {
                ContentHeader = DynamicResource.GetString("Dro_SetHomeInPositionTitle"),
                SupportingText = DynamicResource.GetString("Dro_SetHomeInPositionMessage"),
                StartupLocation = WindowStartupLocation.CenterOwner,
                NegativeResult = new DialogResult("no"),
                Borderless = true,
                DialogButtons = new DialogButton[2]
                {
                new DialogButton
                {
                    Content = DynamicResource.GetString("Yes"),
                    Result = "yes"
                },
                new DialogButton
                {
                    Content = DynamicResource.GetString("No"),
                    Result = "no"
                }
                }
            };
            if ((await DialogHelper.CreateAlertDialog(builderParams).ShowDialog(GlobalWindows.MainWindow)).GetResult == "yes")
            {
                Log.Information("DRO VM - Set Home In Command (Device {Device})", _Motion8Device.LocalID);
                // Records the device's current position as the home-in position, after
                // confirmation.
                _Motion8Device.SetHomeInPosition();
                HomeEditOpened = false;
            }
        }
        else
        {
            Log.Information("DRO VM - Set Home In Command NULL");
        }
    }

    private async void UseDynamicHomeInMethod()
    {
        if (_Motion8Device != null)
        {
            AlertDialogBuilderParams builderParams = new AlertDialogBuilderParams
            {
                ContentHeader = DynamicResource.GetString("Dro_SetDynamicHomeInTitle"),
                SupportingText = DynamicResource.GetString("Dro_SetDynamicHomeInMessage"),
                StartupLocation = WindowStartupLocation.CenterOwner,
                NegativeResult = new DialogResult("no"),
                Borderless = true,
                DialogButtons = new DialogButton[2]
                {
                new DialogButton
                {
                    Content = DynamicResource.GetString("Yes"),
                    Result = "yes"
                },
                new DialogButton
                {
                    Content = DynamicResource.GetString("No"),
                    Result = "no"
                }
                }
            };
            if ((await DialogHelper.CreateAlertDialog(builderParams).ShowDialog(GlobalWindows.MainWindow)).GetResult == "yes")
            {
                Log.Information("DRO VM - Use Dynamic Home In Command (Device {Device})", _Motion8Device.LocalID);
                // Same pattern as the fixed-mode switch: the device mode changes, and the local
                // mode flags wait for the next panel load.
                _Motion8Device.SetHomeInMode(HomeInMode.Dynamic);
                HomeEditOpened = false;
            }
        }
        else
        {
            Log.Information("DRO VM - Use Dynamic Home In Command NULL");
        }
    }

    private void CondenserHomeInMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Condenser Home In Command (Device {Device})", _Motion8Device.LocalID);
            // The condenser home moves run immediately, with no confirmation, like the main home
            // moves.
            _Motion8Device.CondenserHomeIn();
        }
        else
        {
            Log.Information("DRO VM - Condenser Home In Command NULL");
        }
    }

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

    private async void SetCondenserHomeInMethod()
    {
        if (_Motion8Device != null)
        {
            AlertDialogBuilderParams builderParams = new AlertDialogBuilderParams
            {
                ContentHeader = DynamicResource.GetString("Dro_SetCondenserHomeInPositionTitle"),
                SupportingText = DynamicResource.GetString("Dro_SetCondenserHomeInPositionMessage"),
                StartupLocation = WindowStartupLocation.CenterOwner,
                NegativeResult = new DialogResult("no"),
                Borderless = true,
                DialogButtons = new DialogButton[2]
                {
                new DialogButton
                {
                    Content = DynamicResource.GetString("Yes"),
                    Result = "yes"
                },
                new DialogButton
                {
                    Content = DynamicResource.GetString("No"),
                    Result = "no"
                }
                }
            };
            if ((await DialogHelper.CreateAlertDialog(builderParams).ShowDialog(GlobalWindows.MainWindow)).GetResult == "yes")
            {
                Log.Information("DRO VM - Set Condenser Home In Command (Device {Device})", _Motion8Device.LocalID);
                // Stores the condenser home-in position after confirmation without touching
                // HomeEditOpened.
                _Motion8Device.SetCondenserHomeInPosition();
            }
        }
        else
        {
            Log.Information("DRO VM - Set Condenser Home In Command NULL");
        }
    }

    private async void SetCondenserHomeOutMethod()
    {
        if (_Motion8Device != null)
        {
            AlertDialogBuilderParams builderParams = new AlertDialogBuilderParams
            {
                ContentHeader = DynamicResource.GetString("Dro_SetCondenserHomeOutPositionTitle"),
                SupportingText = DynamicResource.GetString("Dro_SetCondenserHomeOutPositionMessage"),
                StartupLocation = WindowStartupLocation.CenterOwner,
                NegativeResult = new DialogResult("no"),
                Borderless = true,
                DialogButtons = new DialogButton[2]
                {
                new DialogButton
                {
                    Content = DynamicResource.GetString("Yes"),
                    Result = "yes"
                },
                new DialogButton
                {
                    Content = DynamicResource.GetString("No"),
                    Result = "no"
                }
                }
            };
            if ((await DialogHelper.CreateAlertDialog(builderParams).ShowDialog(GlobalWindows.MainWindow)).GetResult == "yes")
            {
                Log.Information("DRO VM - Set Condenser Home Out Command (Device {Device})", _Motion8Device.LocalID);
                // Same as the condenser home-in store, for the home-out position.
                _Motion8Device.SetCondenserHomeOutPosition();
            }
        }
        else
        {
            Log.Information("DRO VM - Set Condenser Home Out Command NULL");
        }
    }

    private void AngleSettingsOpenedCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Angle Settings Toggle Command (Device {Device})", _Motion8Device.LocalID);
            // Each assignment goes through a setter that writes straight back to the device for
            // _VirtualAxis, so opening the panel sends the four values the device just returned.
            // FixedAngle is formatted to text and parsed again on the way.
            UseFixedAngle = _Motion8Device.GetUseFixedAngle(_VirtualAxis);
            FixedAngle = _Motion8Device.GetFixedAngle(_VirtualAxis).ToString();
            AllowNegativeAngles = _Motion8Device.GetAllowNegativeAngles(_VirtualAxis);
            XLeftR = _Motion8Device.GetFlipVirtual(_VirtualAxis);
        }
        else
        {
            Log.Information("DRO VM - Angle Settings Toggle Command NULL");
        }
    }

    private void StepSettingsOpenedCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Step Settings Toggle Command (Device {Device})", _Motion8Device.LocalID);
            // Goes through the StepSize setter, which parses the text and reassigns the device's
            // step size with the value it already has.
            StepSize = _Motion8Device.StepSize.M8RawToMicrons().ToString();
        }
        else
        {
            Log.Information("DRO VM - Step Settings Toggle Command NULL");
        }
    }

    private void StepInCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Step In Command (Device {Device})", _Motion8Device.LocalID);
            // Step moves one step size on the device; StepBack runs the reverse command.
            _Motion8Device.Step();
        }
        else
        {
            Log.Information("DRO VM - Step In Command NULL");
        }
    }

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

    private void AddStoredPointCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Add Stored Point Command (Device {Device})", _Motion8Device.LocalID);
            // The stored-point commands act on the device's own point list; this view model keeps
            // no copy of it.
            _Motion8Device.AddStoredPoint();
        }
        else
        {
            Log.Information("DRO VM - Add Stored Point Command NULL");
        }
    }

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

    private void StoredPointsCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Stored Points Command (Device {Device})", _Motion8Device.LocalID);
            // The view model is created once and shared, but each command opens a new window.
            // Several open windows therefore bind to the same instance.
            if (_StoredPointsViewModel == null)
            {
                _StoredPointsViewModel = new StoredPointsViewModel(_Motion8Device);
            }
            StoredPointsWindow window = new StoredPointsWindow
            {
                DataContext = _StoredPointsViewModel,
                Topmost = GlobalPreferences.Get<bool>("AlwaysOnTop")
            };
            window.Show();
        }
        else
        {
            Log.Information("DRO VM - Stored Points Command NULL");
        }
    }

    private void SnailModeCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Snail Mode Command (Device {Device})", _Motion8Device.LocalID);
            // The snail, goto, jog and joy windows each get a fresh view model on every command,
            // so no state carries over between openings.
            SnailModeWindow window = new SnailModeWindow
            {
                DataContext = new SnailModeViewModel(_Motion8Device),
                Topmost = GlobalPreferences.Get<bool>("AlwaysOnTop")
            };
            window.Show();
        }
        else
        {
            Log.Information("DRO VM - Snail Mode Command NULL");
        }
    }

    private void GotoCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Goto Command (Device {Device})", _Motion8Device.LocalID);
            GotoWindow window = new GotoWindow
            {
                DataContext = new GotoViewModel(_Motion8Device),
                Topmost = GlobalPreferences.Get<bool>("AlwaysOnTop")
            };
            window.Show();
        }
        else
        {
            Log.Information("DRO VM - Goto Command NULL");
        }
    }

    private void JogCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Jog Command (Device {Device})", _Motion8Device.LocalID);
            JogWindow window = new JogWindow
            {
                DataContext = new JogViewModel(_Motion8Device),
                Topmost = GlobalPreferences.Get<bool>("AlwaysOnTop")
            };
            window.Show();
        }
        else
        {
            Log.Information("DRO VM - Jog Command NULL");
        }
    }

    private void JoyCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Joy Command (Device {Device})", _Motion8Device.LocalID);
            JoyWindow window = new JoyWindow
            {
                DataContext = new JoyViewModel(_Motion8Device),
                Topmost = GlobalPreferences.Get<bool>("AlwaysOnTop")
            };
            window.Show();
        }
        else
        {
            Log.Information("DRO VM - Joy Command NULL");
        }
    }

    private void DevCommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Dev Command (Device {Device})", _Motion8Device.LocalID);
            DeveloperWindow window = new DeveloperWindow
            {
                DataContext = new DevViewModel(_Motion8Device.Motion8),
                Topmost = GlobalPreferences.Get<bool>("AlwaysOnTop")
            };
            window.Show();
        }
        else
        {
            Log.Information("DRO VM - Dev Command NULL");
        }
    }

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
        // The follow window opens whether or not a device is attached; the device check only picks
        // the log message.
        GlobalWindows.ShowFollowWindow();
    }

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
        // Settings opens the same way, with or without a device.
        GlobalWindows.ShowSettingsWindow();
    }

    private void ChangeToFilter1CommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Change To Filter 1 Command (Device {Device})", _Motion8Device.LocalID);
            // Requests a move to the given filter cube. The cached _Filter and _FilterState change
            // only when the device raises ObjectiveChanged.
            _Motion8Device.MoveToFilter(Obvavia.Motion8.Filter.Cube1);
        }
        else
        {
            Log.Information("DRO VM - Change To Filter 1 Command NULL");
        }
    }

    private void ChangeToFilter2CommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Change To Filter 2 Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.MoveToFilter(Obvavia.Motion8.Filter.Cube2);
        }
        else
        {
            Log.Information("DRO VM - Change To Filter 2 Command NULL");
        }
    }

    private void ChangeToFilter3CommandMethod()
    {
        if (_Motion8Device != null)
        {
            Log.Information("DRO VM - Change To Filter 3 Command (Device {Device})", _Motion8Device.LocalID);
            _Motion8Device.MoveToFilter(Obvavia.Motion8.Filter.Cube3);
        }
        else
        {
            Log.Information("DRO VM - Change To Filter 3 Command NULL");
        }
    }

    private void Motion8_Reconnected(object? sender, EventArgs e)
    {
        // NoAxes is raised with LostConnection because its value includes the connection flag. The
        // getters that return placeholders while disconnected are not re-raised here.
        _LostConnection = false;
        this.RaisePropertyChanged("LostConnection");
        this.RaisePropertyChanged("NoAxes");
    }

    private void Motion8_LostConnection(object? sender, EventArgs e)
    {
        // Once set, the StepSize, VersionText, Type, HasNoBob and description getters return their
        // placeholders on their next read.
        _LostConnection = true;
        this.RaisePropertyChanged("LostConnection");
        this.RaisePropertyChanged("NoAxes");
    }

    private void Motion8Device_SettingChanged(object? sender, SettingChangedEventArgs e)
    {
        // Only the DeviceType setting is handled. It recomputes the virtual axis by the same rule
        // as the constructor, with a null device falling to A, and raises Type. The angle panel
        // values are not reloaded.
        if (e.Setting.Equals("DeviceType"))
        {
            if (_Motion8Device != null && _Motion8Device.DeviceType == DeviceType.InvertedMicroscope)
            {
                _VirtualAxis = Axis.Z;
            }
            else
            {
                _VirtualAxis = Axis.A;
            }
            this.RaisePropertyChanged("Type");
        }
    }

    private void Motion8Device_ObjectiveChanged(object? sender, ObjectiveEventArgs e)
    {
        if (_Motion8Device != null)
        {
            // The log line needs the device's LocalID, but the cached fields update even without a
            // device.
            Log.Information("DRO VM - Objective Changed (Device {Device} Obj: {Objective}, Objective State: {ObjectiveState})", _Motion8Device.LocalID, e.Objective, e.ObjectiveState);
        }
        Objective? objective = _Objective;
        Objective objective2 = e.Objective;
        // Each of the four fields is compared on its own, and only the ones that differ are
        // replaced and announced. While a cached field is still null, any incoming value counts as
        // a change.
        if (!(objective.GetValueOrDefault() == objective2 && objective.HasValue))
        {
            _Objective = e.Objective;
            this.RaisePropertyChanged("Objective");
            this.RaisePropertyChanged("IsFrontObjective");
            this.RaisePropertyChanged("IsRearObjective");
            this.RaisePropertyChanged("ObjectiveDescription");
        }
        ObjectiveState? objectiveState = _ObjectiveState;
        ObjectiveState objectiveState2 = e.ObjectiveState;
        if (!(objectiveState.GetValueOrDefault() == objectiveState2 && objectiveState.HasValue))
        {
            _ObjectiveState = e.ObjectiveState;
            this.RaisePropertyChanged("ObjectiveState");
            // The derived state flags are raised alongside ObjectiveState because they are
            // computed from it.
            this.RaisePropertyChanged("IsObjectiveLifting");
            this.RaisePropertyChanged("IsObjectiveLowering");
            this.RaisePropertyChanged("IsObjectiveChanging");
        }
        Filter? filter = _Filter;
        Filter filter2 = e.Filter;
        if (!(filter.GetValueOrDefault() == filter2 && filter.HasValue))
        {
            _Filter = e.Filter;
            this.RaisePropertyChanged("Filter");
            // All three filter flags are raised together, since a change can clear one and set
            // another.
            this.RaisePropertyChanged("IsFilter1");
            this.RaisePropertyChanged("IsFilter2");
            this.RaisePropertyChanged("IsFilter3");
        }
        FilterState? filterState = _FilterState;
        FilterState filterState2 = e.FilterState;
        if (!(filterState.GetValueOrDefault() == filterState2 && filterState.HasValue))
        {
            _FilterState = e.FilterState;
            this.RaisePropertyChanged("FilterState");
            // The changing and shipping flags are raised with FilterState because both are
            // computed from it.
            this.RaisePropertyChanged("IsFilterChanging");
            this.RaisePropertyChanged("IsFilterShipping");
        }
    }
}
