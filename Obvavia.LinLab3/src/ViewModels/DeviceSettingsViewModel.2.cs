/*
 * Lets a user view and edit one Motion8 device's settings. The device-backed constructor reads the
 * device's stored settings into observable fields and into per-profile and per-axis child view
 * models. The user or code then edits them, and Apply runs on a background task, writes back only
 * the values that differ from the device's last-read settings, and then rereads them. Device type,
 * subtype and PplMap each pair a list index with a value, and the Set...SelectedIndex methods keep
 * the two in step. Once loading is done, a device type change resets values through Defaults,
 * while UpdateDeviceTypeLinkedValues derives axis visibility, axis roles, profile assignments and
 * objective flags from the type. The attached RackSettingsViewModel is told when the type, HasMOC
 * or description changes.
 */
using Avalonia.Controls;
using LiveChartsCore.Defaults;
using Material.Dialog;
using ReactiveUI;
using Obvavia.LinLab3.Converters;
using Obvavia.LinLab3.Util;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;
using Serilog;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Obvavia.LinLab3.ViewModels;

/// <summary>
/// Settings page for a single device; it derives from SettingsViewModelBase, whose Apply and
/// Defaults it overrides.
/// </summary>
public class DeviceSettingsViewModel : SettingsViewModelBase
{
    /// <summary>
    /// Stays null when the parameterless constructor is used; every device read, write, rack
    /// notification and the calibration command check it first.
    /// </summary>
    private Motion8Device _Motion8Device;

    /// <summary>
    /// Null means no message; HasMessage reports exactly that, and SetMessage is the only code that
    /// changes it after construction.
    /// </summary>
    private string _Message;
    //Apply checks
    private bool _AllAxesConfigured;

    /// <summary>
    /// The current type, kept separately from _DeviceTypeSelectedIndex because a type loaded from
    /// the device may have no entry in _DeviceTypeList, leaving the index at -1.
    /// </summary>
    private DeviceType _DeviceType;
    /// <summary>
    /// Starts at -1 so that the first selection of any index, including 0, counts as a change in
    /// SetDeviceTypeSelectedIndex.
    /// </summary>
    private int _DeviceTypeSelectedIndex;
    /// <summary>
    /// Display name and value pairs shown to the user; a position in this array is what
    /// _DeviceTypeSelectedIndex refers to.
    /// </summary>
    private StringValuePair<DeviceType>[] _DeviceTypeList;

    /// <summary>
    /// Whether the device has the MOC axis; UpdateDeviceTypeLinkedValues adds AxisFlags.MOC to
    /// AxesUsed only for types that honour it.
    /// </summary>
    private bool _HasMOC;

    /// <summary>
    /// Sub type used by SetSubTypeDefaults to choose the X and Y axis values for the types that
    /// call it.
    /// </summary>
    private DeviceType _DeviceSubType;
    /// <summary>
    /// Starts at -1 for the same reason as _DeviceTypeSelectedIndex.
    /// </summary>
    private int _DeviceSubTypeSelectedIndex;
    /// <summary>
    /// The only sub types offered; each one has a case in SetSubTypeDefaults.
    /// </summary>
    private StringValuePair<DeviceType>[] _DeviceSubTypeList;

    /// <summary>
    /// Holds one of the six XYZ permutations listed in _PplMapList.
    /// </summary>
    private PplMap _PplMap;
    /// <summary>
    /// Unlike the two device type indices this field is not set to -1 in the constructor, so it
    /// starts at 0, and SetPplMapSelectedIndex treats a request for index 0 as no change.
    /// </summary>
    private int _PplMapSelectedIndex;
    private StringValuePair<PplMap>[] _PplMapList;

    private bool _ControlReverseX;
    private bool _ControlReverseY;
    private bool _ControlReverseZ;
    /// <summary>
    /// Slow and fast control scales are sent to the device together with the other control values
    /// by a single call in Apply; Defaults sets them to 20 and 200.
    /// </summary>
    private float _ControlSlowScale;
    private float _ControlFastScale;
    /// <summary>
    /// Velocity button speeds; Defaults sets them to 10 and 1000.
    /// </summary>
    private int _ControlVelButtonSlowSpeed;
    private int _ControlVelButtonFastSpeed;

    private string _Description;

    /// <summary>
    /// Flag set of the axes the device uses, recomputed by UpdateDeviceTypeLinkedValues whenever
    /// the type or HasMOC changes.
    /// </summary>
    private AxisFlags _AxesUsed;

    /// <summary>
    /// True for types with an objective changer, as set in UpdateDeviceTypeLinkedValues.
    /// </summary>
    private bool _HasObjective;
    private int _ObjectiveSpeed;
    /// <summary>
    /// Stored in raw device units; the public property converts it to and from microns.
    /// </summary>
    private int _ObjectiveLiftDistance;
    /// <summary>
    /// Raw device units as well; the calibration command writes a measured micron value into it
    /// through the property.
    /// </summary>
    private int _ObjectiveDisplacementDistance;
    private string _ObjectiveFrontDescription;
    private string _ObjectiveRearDescription;

    /// <summary>
    /// True only for PatchScope and PatchScopeXY, as set in UpdateDeviceTypeLinkedValues.
    /// </summary>
    private bool _IsPatchScope;
    /// <summary>
    /// Objective slow speed and slow distance are written to the device together, and only if it
    /// reported PatchScopeSettings.
    /// </summary>
    private int _ObjectiveSlowSpeed;
    private int _ObjectiveSlowDistance;
    /// <summary>
    /// Filter descriptions are read from and written to Motion8Device properties, not to the
    /// settings snapshot.
    /// </summary>
    private string _Filter1Description;
    private string _Filter2Description;
    private string _Filter3Description;

    /// <summary>
    /// Snapshot taken by LoadValuesFromDevice; Apply compares against _Motion8Device.Settings
    /// instead, which GetSettings refreshes.
    /// </summary>
    private Motion8DeviceSettings _Settings;

    /// <summary>
    /// Turns a DeviceType into its display string for the lists and for default descriptions; see
    /// GetTypeString.
    /// </summary>
    private TypeDynamicResourceStringConverter _DeviceTypeStringConverter;

    /// <summary>
    /// One child view model per device profile. Defaults and UpdateDeviceTypeLinkedValues address
    /// entries 0 to 2 by position, so at least three are expected once the list is filled.
    /// </summary>
    private List<DeviceProfileSettingsViewModel> _DeviceProfiles;

    /// <summary>
    /// One child view model per axis, addressed by the integer value of Axis as well as by fixed
    /// positions up to 6.
    /// </summary>
    private List<DeviceAxisViewModel> _DeviceAxes;

    /// <summary>
    /// Receives change notices about this device; it may be null, and every notice is made with ?.
    /// so nothing happens then.
    /// </summary>
    private RackSettingsViewModel _RackViewModel;

    /// <summary>
    /// False until LoadValuesFromDevice finishes, so the selection changes it makes do not trigger
    /// Defaults or SetSubTypeDefaults and overwrite the values just read.
    /// </summary>
    private bool _Loaded;

    /// <summary>
    /// Builds an empty page with fixed selection lists and empty strings, so that Description and
    /// the other text properties are never null before loading.
    /// </summary>
    public DeviceSettingsViewModel()
    {
        _Loaded = false;

        _DeviceTypeSelectedIndex = -1;
        _DeviceSubTypeSelectedIndex = -1;

        _DeviceTypeStringConverter = new TypeDynamicResourceStringConverter();

        // Built by GetFromType, so each entry's display text comes from the converter at
        // construction time; types such as TirfScanner, ServoWheel, MSFourRotate, Scanner and
        // PatchScopeXY are not offered here.
        _DeviceTypeList = new StringValuePair<DeviceType>[]{
            GetFromType(DeviceType.SlideScanner),
            GetFromType(DeviceType.ObjectiveScanner),
            GetFromType(DeviceType.XYZStage3),
            GetFromType(DeviceType.ZeissStage),
            GetFromType(DeviceType.XYZStage3TA),
            GetFromType(DeviceType.XZStage),
            GetFromType(DeviceType.XYStage),
            GetFromType(DeviceType.MSFourFlat),
            GetFromType(DeviceType.ObvaviaBase),
            GetFromType(DeviceType.NikonTiE),
            GetFromType(DeviceType.RefurbishedOlyBX),
            GetFromType(DeviceType.NikonA1),
            GetFromType(DeviceType.ObvaviaBaseTA),
            GetFromType(DeviceType.PatchScopePositioner),
            GetFromType(DeviceType.TangoXYTA),
            GetFromType(DeviceType.PMOnly),
            GetFromType(DeviceType.PatchScope)
        };
        // Only these six types can be chosen as a sub type.
        _DeviceSubTypeList = new StringValuePair<DeviceType>[]{
            GetFromType(DeviceType.ObvaviaBase),
            GetFromType(DeviceType.ObjectiveScanner),
            GetFromType(DeviceType.ZeissStage),
            GetFromType(DeviceType.XYStage),
            GetFromType(DeviceType.MSFourFlat),
            GetFromType(DeviceType.NikonTiE)
        };

        // Each entry lists the order in which the three axes are mapped, and the label text
        // matches the enum name.
        _PplMapList = new StringValuePair<PplMap>[]{
            new StringValuePair<PplMap>("XYZ", PplMap.XYZ),
            new StringValuePair<PplMap>("XZY", PplMap.XZY),
            new StringValuePair<PplMap>("YXZ", PplMap.YXZ),
            new StringValuePair<PplMap>("ZXY", PplMap.ZXY),
            new StringValuePair<PplMap>("YZX", PplMap.YZX),
            new StringValuePair<PplMap>("ZYX", PplMap.ZYX),
        };

        _AxesUsed = AxisFlags.None;

        _DeviceProfiles = new List<DeviceProfileSettingsViewModel>();

        _DeviceAxes = new List<DeviceAxisViewModel>();

        // XYZStage3 is the starting type for a page with no device; _DeviceTypeSelectedIndex still
        // stays -1, so the list shows no selection.
        _DeviceType = DeviceType.XYZStage3;
        _Description = "";
        _ObjectiveFrontDescription = "";
        _ObjectiveRearDescription = "";
        _Filter1Description = "";
        _Filter2Description = "";
        _Filter3Description = "";

        // The command runs FocusDisplacementCalibrationCommandMethod, which is async void, so the
        // command completes as soon as the first dialog is shown.
        FocusDisplacementCalibrationCommand = ReactiveCommand.Create(FocusDisplacementCalibrationCommandMethod);
    }

    /// <summary>
    /// Runs the parameterless constructor first so the lists and collections exist before
    /// LoadValuesFromDevice fills them from the device.
    /// </summary>
    public DeviceSettingsViewModel(Motion8Device motion) : this()
    {
        _Motion8Device = motion;

        LoadValuesFromDevice();
    }

    /// <summary>
    /// Bound to whether the message banner is shown; SetMessage raises change notices for both this
    /// and Message.
    /// </summary>
    public bool HasMessage
    {
        get => _Message != null;
    }
    public string Message => _Message;
    public bool AllAxesConfigured
    {

        get => _AllAxesConfigured;
        // Setting true clears the message; setting false shows the localised not-all-configured
        // text. Change notices are raised through SetMessage for Message and HasMessage.
        set
        {
            _AllAxesConfigured = value;
            if(_AllAxesConfigured)
            {
                SetMessage(null);
            }
            else
            {
                SetMessage(DynamicResource.GetString("DeviceSettingsVM_NotAllConfigured"));
            }
        }
    }

    /// <summary>
    /// Set by the owner after construction; until then, type and description changes reach no rack.
    /// </summary>
    public RackSettingsViewModel RackViewModel
    {
        get => _RackViewModel;
        set
        {
            _RackViewModel = value;
        }
    }
    public StringValuePair<DeviceType>[] DeviceTypeList => _DeviceTypeList;
    public int DeviceTypeSelectedIndex
    {
        //should use one of the two methods below instead of these
        get => _DeviceTypeSelectedIndex;
        // Routes through SetDeviceTypeSelectedIndex, so out-of-range or unchanged indices are
        // ignored.
        set
        {
            SetDeviceTypeSelectedIndex(value);
        }
    }
    /// <summary>
    /// Setting a type absent from DeviceTypeList leaves both the index and the type unchanged,
    /// because SetDeviceType finds no match.
    /// </summary>
    public DeviceType DeviceType
    {
        //should use one of the two methods below instead of these
        get => _DeviceType;
        set
        {
            SetDeviceType(value);
        }
    }

    /// <summary>
    /// The sub type selector only applies to ObvaviaBase, PatchScopePositioner and PatchScope;
    /// SetDeviceTypeSelectedIndex raises a change notice for this after a type change.
    /// </summary>
    public bool DeviceSubTypeValid
    {
        get => DeviceType == DeviceType.ObvaviaBase || DeviceType == DeviceType.PatchScopePositioner || DeviceType == DeviceType.PatchScope;
    }
    
    /// <summary>
    /// A narrower set than DeviceSubTypeValid: PatchScope is left out, and
    /// UpdateDeviceTypeLinkedValues adds MOC for PatchScope regardless of HasMOC.
    /// </summary>
    public bool HasMOCValid
    {
        get => DeviceType == DeviceType.ObvaviaBase || DeviceType == DeviceType.PatchScopePositioner;
    }

    public bool HasMOC
    {
        get => _HasMOC;
        // The notice is raised only if the value changes, but the linked values are recomputed and
        // the rack is notified on every set.
        set
        {
            this.RaiseAndSetIfChanged(ref _HasMOC, value);
            // Recomputing is what adds or removes AxisFlags.MOC in AxesUsed for ObvaviaBase,
            // ServoWheel and PatchScopePositioner; it also resets every profile assignment and
            // axis visibility.
            UpdateDeviceTypeLinkedValues();
            if (_Motion8Device != null)
            {
                _RackViewModel?.ChildDeviceTypeChanged(_Motion8Device.Device, _DeviceType, HasMOC);
            }
        }
    }
    public StringValuePair<DeviceType>[] DeviceSubTypeList => _DeviceSubTypeList;
    /// <summary>
    /// Routes through SetDeviceSubTypeSelectedIndex, which applies SetSubTypeDefaults once loading
    /// is done.
    /// </summary>
    public int DeviceSubTypeSelectedIndex
    {
        //should use one of the two methods below instead of these
        get => _DeviceSubTypeSelectedIndex;
        set
        {
            SetDeviceSubTypeSelectedIndex(value);
        }
    }
    public DeviceType DeviceSubType
    {
        //should use one of the two methods below instead of these
        get => _DeviceSubType;
        set
        {
            SetDeviceSubType(value);
        }
    }
    public StringValuePair<PplMap>[] PplMapList => _PplMapList;
    /// <summary>
    /// Routes through SetPplMapSelectedIndex; unlike the type indices, a change here resets nothing
    /// else.
    /// </summary>
    public int PplMapSelectedIndex
    {
        //should use one of the two methods below instead of these
        get => _PplMapSelectedIndex;
        set
        {
            SetPplMapSelectedIndex(value);
        }
    }
    /// <summary>
    /// Assigning a map finds its index in PplMapList and selects it, which is how
    /// LoadValuesFromDevice and Defaults set it.
    /// </summary>
    public PplMap PplMap
    {
        get => _PplMap;
        set
        {
            SetPplMap(value);
        }
    }
    public bool ControlReverseX
    {

        get => _ControlReverseX;
        set
        {
            this.RaiseAndSetIfChanged(ref _ControlReverseX, value);
        }
    }
    public bool ControlReverseY
    {

        get => _ControlReverseY;
        set
        {
            this.RaiseAndSetIfChanged(ref _ControlReverseY, value);
        }
    }
    public bool ControlReverseZ
    {

        get => _ControlReverseZ;
        set
        {
            this.RaiseAndSetIfChanged(ref _ControlReverseZ, value);
        }
    }
    public float ControlSlowScale
    {

        get => _ControlSlowScale;
        set
        {
            this.RaiseAndSetIfChanged(ref _ControlSlowScale, value);
        }
    }
    public float ControlFastScale
    {

        get => _ControlFastScale;
        set
        {
            this.RaiseAndSetIfChanged(ref _ControlFastScale, value);
        }
    }
    public int ControlVelocityButtonSlowSpeed
    {

        get => _ControlVelButtonSlowSpeed;
        set
        {
            this.RaiseAndSetIfChanged(ref _ControlVelButtonSlowSpeed, value);
        }
    }
    public int ControlVelocityButtonFastSpeed
    {

        get => _ControlVelButtonFastSpeed;
        set
        {
            this.RaiseAndSetIfChanged(ref _ControlVelButtonFastSpeed, value);
        }
    }

    
    
    public bool HasObjective
    {
        get => _HasObjective;
        set
        {
            this.RaiseAndSetIfChanged(ref _HasObjective, value);
        }
    }
    public int ObjectiveSpeed
    {

        get => _ObjectiveSpeed;
        set
        {
            this.RaiseAndSetIfChanged(ref _ObjectiveSpeed, value);
        }
    }
    //in microns from the device (m8d). other objective times go onwards from the same point
    public double ObjectiveLiftDistance
    {
        // The device stores this distance in raw units; the getter converts on every read, so a
        // bound view always sees microns.
        get => _ObjectiveLiftDistance.M8RawToMicrons();
        set
        {
            // The micron value is converted to raw units before comparison, so two micron values
            // that convert to the same raw value raise no notice.
            this.RaiseAndSetIfChanged(ref _ObjectiveLiftDistance, value.MicronsToM8Raw());
        }
    }
    //in microns from the device (m8d). other objective times go onwards from the same point
    public double ObjectiveDisplacementDistance
    {
        // Same raw-to-micron conversion as ObjectiveLiftDistance.
        get => _ObjectiveDisplacementDistance.M8RawToMicrons();
        set
        {
            // The calibration command's measured start-minus-end difference in microns arrives
            // here and is stored as raw units.
            this.RaiseAndSetIfChanged(ref _ObjectiveDisplacementDistance, value.MicronsToM8Raw());
        }
    }
    public string ObjectiveFrontDescription
    {
        get => _ObjectiveFrontDescription;
        set
        {
            this.RaiseAndSetIfChanged(ref _ObjectiveFrontDescription, value);
        }
    }
    public string ObjectiveRearDescription
    {
        get => _ObjectiveRearDescription;
        set
        {
            this.RaiseAndSetIfChanged(ref _ObjectiveRearDescription, value);
        }
    }
    


    /// <summary>
    /// Also changed automatically by SetDeviceTypeSelectedIndex and Defaults, both of which replace
    /// it with a type's display string.
    /// </summary>
    public string Description
    {
        get => _Description;
        set
        {
            this.RaiseAndSetIfChanged(ref _Description, value);
            // The rack is told of the new text on every set, even if the value did not change.
            if (_Motion8Device != null)
            {
                _RackViewModel?.ChildDeviceDescriptionChanged(_Motion8Device.Device, value);
            }
        }
    }

    /// <summary>
    /// Normally derived by UpdateDeviceTypeLinkedValues rather than edited directly; Apply writes
    /// it to the device when it differs.
    /// </summary>
    public AxisFlags AxesUsed
    {
        get => _AxesUsed;
        set
        {
            this.RaiseAndSetIfChanged(ref _AxesUsed, value);
        }
    }

    /// <summary>
    /// Set only by UpdateDeviceTypeLinkedValues.
    /// </summary>
    public bool IsPatchScope
    {
        get => _IsPatchScope;
        set
        {
            this.RaiseAndSetIfChanged(ref _IsPatchScope, value);
        }
    }

    public int ObjectiveSlowSpeed
    {

        get => _ObjectiveSlowSpeed;
        set
        {
            this.RaiseAndSetIfChanged(ref _ObjectiveSlowSpeed, value);
        }
    }
    public int ObjectiveSlowDistance
    {

        get => _ObjectiveSlowDistance;
        set
        {
            this.RaiseAndSetIfChanged(ref _ObjectiveSlowDistance, value);
        }
    }


    public string Filter1Description
    {
        get => _Filter1Description;
        set
        {
            this.RaiseAndSetIfChanged(ref _Filter1Description, value);
        }
    }
    public string Filter2Description
    {
        get => _Filter2Description;
        set
        {
            this.RaiseAndSetIfChanged(ref _Filter2Description, value);
        }
    }
    public string Filter3Description
    {
        get => _Filter3Description;
        set
        {
            this.RaiseAndSetIfChanged(ref _Filter3Description, value);
        }
    }

    /// <summary>
    /// The same list instance is exposed for the page's lifetime; LoadValuesFromDevice clears and
    /// refills it rather than replacing it.
    /// </summary>
    public List<DeviceProfileSettingsViewModel> DeviceProfiles => _DeviceProfiles;

    /// <summary>
    /// Like DeviceProfiles, a single list that is cleared and refilled in place.
    /// </summary>
    public List<DeviceAxisViewModel> DeviceAxes => _DeviceAxes;

    /// <summary>
    /// Created once in the constructor and bound to the calibration button.
    /// </summary>
    public ReactiveCommand<Unit, Unit> FocusDisplacementCalibrationCommand { get; }

    //loads the settings from the actual device
    private void LoadValuesFromDevice()
    {
        // Without a device, nothing loads and _Loaded stays false, so later type changes never
        // call Defaults.
        if(_Motion8Device != null)
        {
            // Asks the device to refresh its Settings before they are read; the reads below depend
            // on that call having filled _Motion8Device.Settings.
            _Motion8Device.GetSettings();
            _Settings = _Motion8Device.Settings;

            // Backing fields are written directly, so no change notices, rack calls or
            // linked-value updates happen for these three values here.
            _DeviceType = _Settings.DeviceType;
            _DeviceSubType = _Settings.DeviceSubType;
            _HasMOC = _Settings.HasMoc;

            // Finds the list position of the loaded type. Because _DeviceType already equals that
            // type, SetDeviceTypeSelectedIndex only stores the index; the description swap and the
            // Defaults call are both skipped. A type with no list entry leaves the index at -1.
            for(int i = 0;i<DeviceTypeList.Length;i++)
            {
                if(DeviceTypeList[i].Value == DeviceType)
                {
                    DeviceTypeSelectedIndex = i;
                    break;
                }
            }
            
            // Tracks whether the device's sub type is one of the offered sub types.
            bool foundSubType = false;

            for (int i = 0; i < DeviceSubTypeList.Length; i++)
            {
                if (DeviceSubTypeList[i].Value == DeviceSubType)
                {
                    foundSubType = true;
                    DeviceSubTypeSelectedIndex = i;
                    break;
                }
            }
            // An unlisted sub type is replaced by the first entry, ObvaviaBase. Since _Loaded is
            // still false, SetSubTypeDefaults does not run.
            if(!foundSubType)
            {
                DeviceSubType = DeviceSubTypeList[0].Value;
            }

            // A null description from the device becomes an empty string, keeping the
            // case-insensitive comparison in SetDeviceTypeSelectedIndex from being made on null.
            if(_Settings.Description == null)
            {
                _Description = "";
            }
            else
            {
                _Description = _Settings.Description;
            }
            
            // Backing field only; UpdateDeviceTypeLinkedValues at the end of loading recomputes it
            // from the type anyway.
            _AxesUsed = _Settings.AxesUsed;

            // Rebuilt from the device's profile list; entries keep the device's order, which
            // Defaults and UpdateDeviceTypeLinkedValues rely on when they use fixed positions.
            _DeviceProfiles.Clear();
            foreach(ProfileSettings ps in _Settings.Profiles)
            {
                DeviceProfileSettingsViewModel profile = new DeviceProfileSettingsViewModel(ps.Profile)
                {
                    AxisAssignment = ps.AxisAssignment,
                    TopSpeed = ps.TopSpeed,
                    Acceleration = ps.Acceleration
                };
                _DeviceProfiles.Add(profile);
            }

            // Rebuilt from the device's axis list; later code indexes it by (int)Axis, so the
            // device's list is expected to hold each axis at the position of its enum value.
            _DeviceAxes.Clear();
            foreach(AxisSettings axis in _Settings.Axes)
            {
                DeviceAxisViewModel devaxis = new DeviceAxisViewModel(axis.Axis)
                {
                    RunCurrent = axis.RunCurrent,
                    StandbyCurrent = axis.StandbyCurrent,
                    ReduceCurrentTime = axis.ReduceCurrentTime,
                    ReduceCurrentSlope = axis.ReduceCurrentSlope,
                    UStep = axis.UStep,
                    AngleResolution = axis.AngleResolution,
                    AxisType = axis.AxisType,
                    VirtualComponent1 = axis.VirtualComponent1,
                    VirtualComponent2 = axis.VirtualComponent2,
                    VirtualAngleSource = axis.VirtualAngleSource,
                    ReverseUnits = axis.ReverseUnits
                };
                _DeviceAxes.Add(devaxis);
            }

            // Control values are read only if the device reports ControlSettings; otherwise the
            // page keeps its current values, 0 and false on a fresh page.
            if(_Settings.ControlSettings != null) 
            { 
                // Goes through SetPplMap so the list selection follows the map.
                PplMap = _Settings.ControlSettings.Map;
                ControlReverseX = _Settings.ControlSettings.ReverseX;
                ControlReverseY = _Settings.ControlSettings.ReverseY;
                ControlReverseZ = _Settings.ControlSettings.ReverseZ;
                ControlSlowScale = _Settings.ControlSettings.SlowScale;
                ControlFastScale = _Settings.ControlSettings.FastScale;
                ControlVelocityButtonSlowSpeed = _Settings.ControlSettings.VelocityButtonSlowSpeed;
                ControlVelocityButtonFastSpeed = _Settings.ControlSettings.VelocityButtonFastSpeed;
            }

            // The device values arrive in raw units and are converted to microns here, and the
            // property setters then convert them back to raw units for storage.
            if (_Settings.ObjectiveSettings != null)
            {
                ObjectiveSpeed = _Settings.ObjectiveSettings.Speed;
                ObjectiveLiftDistance = _Settings.ObjectiveSettings.LiftDistance.M8RawToMicrons();
                ObjectiveDisplacementDistance = _Settings.ObjectiveSettings.DisplacementDistance.M8RawToMicrons();
            }

            // Objective and filter descriptions are read from Motion8Device itself, not from the
            // settings snapshot.
            ObjectiveFrontDescription = _Motion8Device.ObjectiveFrontDescription;
            ObjectiveRearDescription = _Motion8Device.ObjectiveRearDescription;

            // Patch scope speed and distance are loaded only if the device reports
            // PatchScopeSettings.
            if(_Settings.PatchScopeSettings != null)
            {
                ObjectiveSlowSpeed = _Settings.PatchScopeSettings.ObjectiveSlowSpeed;
                ObjectiveSlowDistance = _Settings.PatchScopeSettings.ObjectiveSlowDistance;
            }

            Filter1Description = _Motion8Device.PatchScopeFilter1Description;
            Filter2Description = _Motion8Device.PatchScopeFilter2Description;
            Filter3Description = _Motion8Device.PatchScopeFilter3Description;

            // Runs only after the profile and axis lists are filled, since it returns early with
            // fewer than three profiles. It resets profile assignments and axis visibility and
            // roles from the type.
            UpdateDeviceTypeLinkedValues();

            // From here on, type and sub type changes apply defaults.
            _Loaded = true;
        }
    }
    /// <summary>
    /// Writes the page's values to the device on a thread pool task and returns at once, so the
    /// caller cannot observe completion or failures.
    /// </summary>
    public override void Apply()
    {
        Task.Run(() =>
        {
            // With no device attached, the task does nothing.
            if (_Motion8Device != null)
            {
                // Each scalar is compared with the device's last-read Settings and sent only when
                // different, so an unchanged page makes no device writes apart from the final
                // GetSettings.
                if (_Motion8Device.Settings.DeviceType != DeviceType)
                {
                    _Motion8Device.DeviceType = DeviceType;
                }
                if (_Motion8Device.Settings.HasMoc != HasMOC)
                {
                    _Motion8Device.HasMOC = HasMOC;
                }
                if (_Motion8Device.Settings.DeviceSubType != DeviceSubType)
                {
                    _Motion8Device.DeviceSubType = DeviceSubType;
                }
                // A null Description is never sent; the comparison is an ordinal Equals against
                // the device's stored text.
                if (Description != null && !Description.Equals(_Motion8Device.Settings.Description))
                {
                    _Motion8Device.Description = Description;
                }
                if (_Motion8Device.Settings.AxesUsed != AxesUsed)
                {
                    _Motion8Device.AxesUsed = AxesUsed;
                }


                // Control values are only written if the device reported control settings at its
                // last read.
                if (_Motion8Device.Settings.ControlSettings != null)
                {
                    // Any one of eight differing values triggers a single call that sends all
                    // eight together.
                    if (_Motion8Device.Settings.ControlSettings.Map != PplMap
                        || _Motion8Device.Settings.ControlSettings.ReverseX != ControlReverseX
                        || _Motion8Device.Settings.ControlSettings.ReverseY != ControlReverseY
                        || _Motion8Device.Settings.ControlSettings.ReverseZ != ControlReverseZ
                        || _Motion8Device.Settings.ControlSettings.SlowScale != ControlSlowScale
                        || _Motion8Device.Settings.ControlSettings.FastScale != ControlFastScale
                        || _Motion8Device.Settings.ControlSettings.VelocityButtonSlowSpeed != ControlVelocityButtonSlowSpeed
                        || _Motion8Device.Settings.ControlSettings.VelocityButtonFastSpeed != ControlVelocityButtonFastSpeed
                        )
                    {
                        // Backing fields and their properties hold the same values, so mixing them
                        // here sends the current page state.
                        _Motion8Device.Motion8.SetControlSettings(_Motion8Device.Device, _PplMap,
                            _ControlReverseX, _ControlReverseY, ControlReverseZ, _ControlSlowScale, _ControlFastScale,
                            ControlVelocityButtonSlowSpeed, ControlVelocityButtonFastSpeed
                            );
                    }
                }
                // Objective values are written only when the device reported ObjectiveSettings.
                if (_Motion8Device.Settings.ObjectiveSettings != null)
                {
                    if (_Motion8Device.Settings.ObjectiveSettings.Speed != ObjectiveSpeed
                        || _Motion8Device.Settings.ObjectiveSettings.LiftDistance != ObjectiveLiftDistance
                        || _Motion8Device.Settings.ObjectiveSettings.DisplacementDistance != ObjectiveDisplacementDistance)
                    {
                        // The micron values are converted back to raw units, and speed and both
                        // distances are always sent together.
                        _Motion8Device.Motion8.SetObjectiveSettings(_Motion8Device.Device, ObjectiveSpeed, ObjectiveLiftDistance.MicronsToM8Raw(), ObjectiveDisplacementDistance.MicronsToM8Raw());
                    }
                }
                // Text descriptions are assigned through Motion8Device properties, one property
                // per description.
                if (_Motion8Device.ObjectiveFrontDescription != ObjectiveFrontDescription)
                {
                    _Motion8Device.ObjectiveFrontDescription = ObjectiveFrontDescription;
                }
                if (_Motion8Device.ObjectiveRearDescription != ObjectiveRearDescription)
                {
                    _Motion8Device.ObjectiveRearDescription = ObjectiveRearDescription;
                }

                // Both patch scope values are sent in one call if either one differs.
                if (_Motion8Device.Settings.PatchScopeSettings != null)
                {
                    if (_Motion8Device.Settings.PatchScopeSettings.ObjectiveSlowSpeed != ObjectiveSlowSpeed
                        || _Motion8Device.Settings.PatchScopeSettings.ObjectiveSlowDistance != ObjectiveSlowDistance)
                    {
                        // Patch scope slow speed and slow distance are passed through without unit
                        // conversion.
                        _Motion8Device.Motion8.SetPatchScopeSettings(_Motion8Device.Device, ObjectiveSlowSpeed, ObjectiveSlowDistance);
                    }
                }
                if (_Motion8Device.PatchScopeFilter1Description != Filter1Description)
                {
                    _Motion8Device.PatchScopeFilter1Description = Filter1Description;
                }
                if (_Motion8Device.PatchScopeFilter2Description != Filter2Description)
                {
                    _Motion8Device.PatchScopeFilter2Description = Filter2Description;
                }
                if (_Motion8Device.PatchScopeFilter3Description != Filter3Description)
                {
                    _Motion8Device.PatchScopeFilter3Description = Filter3Description;
                }

                // Each profile's three values are compared and written separately, one device call
                // per differing value.
                foreach (DeviceProfileSettingsViewModel profile in _DeviceProfiles)
                {
                    // The device's profile list is indexed by the profile's enum value, so that
                    // list must hold each profile at its own enum position.
                    if (_Motion8Device.Settings.Profiles[(int)profile.Profile].AxisAssignment != profile.AxisAssignment)
                    {
                        _Motion8Device.Motion8.SetProfileAxisAssignment(_Motion8Device.Device, profile.Profile, profile.AxisAssignment);
                    }
                    if (_Motion8Device.Settings.Profiles[(int)profile.Profile].TopSpeed != profile.TopSpeed)
                    {
                        _Motion8Device.Motion8.SetTopSpeed(_Motion8Device.Device, profile.Profile, profile.TopSpeed);
                    }
                    if (_Motion8Device.Settings.Profiles[(int)profile.Profile].Acceleration != profile.Acceleration)
                    {
                        _Motion8Device.Motion8.SetAcceleration(_Motion8Device.Device, profile.Profile, profile.Acceleration);
                    }
                }

                // Every axis in _DeviceAxes is checked, including ones hidden by
                // UpdateDeviceTypeLinkedValues.
                foreach (DeviceAxisViewModel deviceAxis in _DeviceAxes)
                {
                    // The device's axis list is indexed by the axis enum value, matching how
                    // UpdateDeviceTypeLinkedValues indexes _DeviceAxes.
                    if (_Motion8Device.Settings.Axes[(int)deviceAxis.Axis].RunCurrent != deviceAxis.RunCurrent)
                    {
                        _Motion8Device.Motion8.SetRunCurrent(_Motion8Device.Device, deviceAxis.Axis, deviceAxis.RunCurrent);
                    }
                    if (_Motion8Device.Settings.Axes[(int)deviceAxis.Axis].StandbyCurrent != deviceAxis.StandbyCurrent)
                    {
                        _Motion8Device.Motion8.SetStandbyCurrent(_Motion8Device.Device, deviceAxis.Axis, deviceAxis.StandbyCurrent);
                    }
                    if (_Motion8Device.Settings.Axes[(int)deviceAxis.Axis].ReduceCurrentTime != deviceAxis.ReduceCurrentTime)
                    {
                        _Motion8Device.Motion8.SetReduceCurrentTime(_Motion8Device.Device, deviceAxis.Axis, deviceAxis.ReduceCurrentTime);
                    }
                    if (_Motion8Device.Settings.Axes[(int)deviceAxis.Axis].ReduceCurrentSlope != deviceAxis.ReduceCurrentSlope)
                    {
                        _Motion8Device.Motion8.SetReduceCurrentSlope(_Motion8Device.Device, deviceAxis.Axis, deviceAxis.ReduceCurrentSlope);
                    }
                    if (_Motion8Device.Settings.Axes[(int)deviceAxis.Axis].UStep != deviceAxis.UStep)
                    {
                        _Motion8Device.Motion8.SetUStep(_Motion8Device.Device, deviceAxis.Axis, deviceAxis.UStep);
                    }
                    if (_Motion8Device.Settings.Axes[(int)deviceAxis.Axis].AngleResolution != deviceAxis.AngleResolution)
                    {
                        _Motion8Device.Motion8.SetAngleResolution(_Motion8Device.Device, deviceAxis.Axis, deviceAxis.AngleResolution);
                    }
                    if (_Motion8Device.Settings.Axes[(int)deviceAxis.Axis].AxisType != deviceAxis.AxisType)
                    {
                        _Motion8Device.Motion8.SetAxisType(_Motion8Device.Device, deviceAxis.Axis, deviceAxis.AxisType);
                    }
                    if (_Motion8Device.Settings.Axes[(int)deviceAxis.Axis].VirtualComponent1 != deviceAxis.VirtualComponent1)
                    {
                        _Motion8Device.Motion8.SetVirtualComponent1(_Motion8Device.Device, deviceAxis.Axis, deviceAxis.VirtualComponent1);
                    }
                    if (_Motion8Device.Settings.Axes[(int)deviceAxis.Axis].VirtualComponent2 != deviceAxis.VirtualComponent2)
                    {
                        _Motion8Device.Motion8.SetVirtualComponent2(_Motion8Device.Device, deviceAxis.Axis, deviceAxis.VirtualComponent2);
                    }
                    if (_Motion8Device.Settings.Axes[(int)deviceAxis.Axis].VirtualAngleSource != deviceAxis.VirtualAngleSource)
                    {
                        _Motion8Device.Motion8.SetVirtualAngleSource(_Motion8Device.Device, deviceAxis.Axis, deviceAxis.VirtualAngleSource);
                    }
                    if (_Motion8Device.Settings.Axes[(int)deviceAxis.Axis].ReverseUnits != deviceAxis.ReverseUnits)
                    {
                        _Motion8Device.Motion8.SetReverseUnits(_Motion8Device.Device, deviceAxis.Axis, deviceAxis.ReverseUnits);
                    }
                }

                // Rereading makes the next Apply compare against what the device now holds. The
                // page's own fields are not reloaded from it.
                _Motion8Device.GetSettings();
            }
        });
    }

    /// <summary>
    /// Returns true and logs an Information line with the device's LocalID, the property name and
    /// both values when old and new differ under the default equality comparer. It returns false
    /// when they are equal or when no device is attached.
    /// </summary>
    private bool DoesSettingNeedApplying<T>(string property, T oldValue, T newValue)
    {
        // With T as string, two nulls count as equal; a null and an empty string do not.
        if (!EqualityComparer<T>.Default.Equals(oldValue, newValue) && _Motion8Device != null)
        {
            // Serilog message template, so the named holes become structured properties on the log
            // event.
            Log.Information("(Device {localID}) {Property} changed from {oldValue} to {newValue}", _Motion8Device.LocalID, property, oldValue, newValue);
            return true;
        }

        return false;
    }

    //The below methods will set the values of the rest of the viewmodel to their defaults depending on device type and subtype
    //it is reccomended to use the type string method of changing types if doing this programmatically
    public override void Defaults()
    {
        //Defaults for all types
        PplMap = PplMap.XYZ;

        // Common defaults applied before the type-specific values below.
        ControlReverseX = false;
        ControlReverseY = false;
        ControlReverseZ = false;

        // Floats, so these are the literal scales 20 and 200.
        ControlSlowScale = 20f;
        ControlFastScale = 200f;

        ControlVelocityButtonSlowSpeed = 10;
        ControlVelocityButtonFastSpeed = 1000;


        // Given in microns through the property; it is stored as raw units.
        ObjectiveLiftDistance = 1000;



        // Type-specific motor and profile values. A type with no case, such as XYZStage3 being a
        // listed case but an unlisted enum value, changes nothing here and keeps only the common
        // defaults and the description.
        switch (DeviceType)
        {
            // Scanner-style types: every axis gets 2000 microsteps, run current 460 and standby
            // 330, and every profile gets top speed 3800 and acceleration 19500.
            case DeviceType.TirfScanner:
            case DeviceType.SlideScanner:
            case DeviceType.ObjectiveScanner:
            case DeviceType.MSFourRotate:
            case DeviceType.MSFourFlat:
                foreach(DeviceAxisViewModel axis in _DeviceAxes)
                {
                    axis.UStep = 2000;
                    axis.RunCurrent = 460;
                    axis.StandbyCurrent = 330;
                }
                foreach (DeviceProfileSettingsViewModel ps in _DeviceProfiles)
                {
                    ps.TopSpeed = 3800;
                    ps.Acceleration = 19500;
                }
                break;
            
            // Stage types: every axis gets 1600 microsteps, run current 545 and standby 330, and
            // every profile gets top speed 2300 and acceleration 19500.
            case DeviceType.XYZStage3:
            case DeviceType.ZeissStage:
            case DeviceType.XYZStage3TA:
            case DeviceType.RefurbishedOlyBX:
            case DeviceType.NikonA1:
            case DeviceType.ObvaviaBaseTA:
            case DeviceType.TangoXYTA:
            case DeviceType.PMOnly:
                foreach (DeviceAxisViewModel axis in _DeviceAxes)
                {
                    axis.UStep = 1600;
                    axis.RunCurrent = 545;
                    axis.StandbyCurrent = 330;
                }
                foreach (DeviceProfileSettingsViewModel ps in _DeviceProfiles)
                {
                    ps.TopSpeed = 2300;
                    ps.Acceleration = 19500;
                }
                break;
            // XZStage matches the stage group except for a higher standby current of 450.
            case DeviceType.XZStage:
                foreach (DeviceAxisViewModel axis in _DeviceAxes)
                {
                    axis.UStep = 1600;
                    axis.RunCurrent = 545;
                    axis.StandbyCurrent = 450;
                }
                foreach (DeviceProfileSettingsViewModel ps in _DeviceProfiles)
                {
                    ps.TopSpeed = 2300;
                    ps.Acceleration = 19500;
                }
                break;
            // Axes 0 and 1 get 2540 microsteps and axis 2 gets 2000; at least three axes must
            // exist or the indexing throws.
            case DeviceType.XYStage:
                _DeviceAxes[0].UStep = 2540;
                _DeviceAxes[1].UStep = 2540;
                _DeviceAxes[2].UStep = 2000;

                foreach (DeviceAxisViewModel axis in _DeviceAxes)
                {
                    axis.RunCurrent = 460;
                    axis.StandbyCurrent = 330;
                }
                foreach (DeviceProfileSettingsViewModel ps in _DeviceProfiles)
                {
                    ps.TopSpeed = 4500;
                    ps.Acceleration = 19500;
                }
                break;
            // X and Y come from the sub type first; axis 2 is then overwritten, so the sub type
            // never decides Z. Profiles get speed 2300 and acceleration 19500.
            case DeviceType.ObvaviaBase:
                // This call must run before the axis 2 lines, although SetSubTypeDefaults only
                // touches axes 0 and 1.
                SetSubTypeDefaults();
                //these will be specific to XYZ tangos
                _DeviceAxes[2].UStep = 1600;
                _DeviceAxes[2].RunCurrent = 460;
                _DeviceAxes[2].StandbyCurrent = 330;
                foreach (DeviceProfileSettingsViewModel ps in _DeviceProfiles)
                {
                    ps.TopSpeed = 2300;
                    ps.Acceleration = 19500;
                }
                break;
            // Same pattern as ObvaviaBase, but axis 2 gets 1200 microsteps, run current 624 and
            // standby 450.
            case DeviceType.PatchScopePositioner:
                SetSubTypeDefaults();
                _DeviceAxes[2].UStep = 1200;
                _DeviceAxes[2].RunCurrent = 624;
                _DeviceAxes[2].StandbyCurrent = 450;
                foreach (DeviceProfileSettingsViewModel ps in _DeviceProfiles)
                {
                    ps.TopSpeed = 2300;
                    ps.Acceleration = 19500;
                }
                break;
            // ServoWheel and NikonTiE: axes 0 and 1 get 2540 microsteps and axis 2 gets 1600, then
            // every axis gets currents 460 and 330.
            case DeviceType.ServoWheel:
            case DeviceType.NikonTiE:
                _DeviceAxes[0].UStep = 2540;
                _DeviceAxes[1].UStep = 2540;
                _DeviceAxes[2].UStep = 1600;

                foreach (DeviceAxisViewModel axis in _DeviceAxes)
                {
                    axis.RunCurrent = 460;
                    axis.StandbyCurrent = 330;
                }
                foreach (DeviceProfileSettingsViewModel ps in _DeviceProfiles)
                {
                    ps.TopSpeed = 2300;
                    ps.Acceleration = 19500;
                }
                break;

            // Patch scope types take X and Y from the sub type and a stronger Z drive, as
            // PatchScopePositioner does, but with 1600 microsteps.
            case DeviceType.PatchScope:
            case DeviceType.PatchScopeXY://PatchScopeXY isnt reccomended but is here for completeness
                SetSubTypeDefaults();
                _DeviceAxes[2].UStep = 1600;
                _DeviceAxes[2].RunCurrent = 624;
                _DeviceAxes[2].StandbyCurrent = 450;
                foreach (DeviceProfileSettingsViewModel ps in _DeviceProfiles)
                {
                    ps.TopSpeed = 2300;
                    ps.Acceleration = 19500;
                }
                // The third profile, which UpdateDeviceTypeLinkedValues assigns to XP for these
                // types, is made slower than the rest, with speed 800 and acceleration 8000.
                _DeviceProfiles[2].TopSpeed = 800;
                _DeviceProfiles[2].Acceleration = 8000;
                // Patch scope slow values are whole numbers passed to the device unchanged.
                ObjectiveSlowSpeed = 5000;
                ObjectiveSlowDistance = 20000;
                Filter1Description = "Fluorescent 1";
                Filter2Description = "Fluorescent 2";
                Filter3Description = "Fluorescent 3";
                break;
        }

        // The description is always replaced with the type's display string, discarding any custom
        // text; the setter also notifies the rack.
        Description = GetTypeString(DeviceType);

        // Every axis, visible or not, ends with ReverseUnits cleared.
        foreach (DeviceAxisViewModel axis in _DeviceAxes)
        {
            axis.ReverseUnits = false;
        }
    }
    /// <summary>
    /// Sets microsteps and currents of axes 0 and 1 from DeviceSubType and leaves every other axis
    /// alone. It is called by Defaults for the types with sub types and by
    /// SetDeviceSubTypeSelectedIndex once loading is done.
    /// </summary>
    private void SetSubTypeDefaults()
    {
        // Each entry in DeviceSubTypeList has a case here; SlideScanner is handled but is not
        // offered as a sub type.
        switch (DeviceSubType)
        {
            case DeviceType.SlideScanner:
            case DeviceType.ObjectiveScanner:
            case DeviceType.MSFourFlat:
                _DeviceAxes[0].UStep = 2000;
                _DeviceAxes[1].UStep = 2000;
                _DeviceAxes[0].RunCurrent = 460;
                _DeviceAxes[1].RunCurrent = 460;
                _DeviceAxes[0].StandbyCurrent = 330;
                _DeviceAxes[1].StandbyCurrent = 330;
                break;
            // ZeissStage uses the lowest currents of the set: 330 running and 235 standby.
            case DeviceType.ZeissStage:
                _DeviceAxes[0].UStep = 1600;
                _DeviceAxes[1].UStep = 1600;
                _DeviceAxes[0].RunCurrent = 330;
                _DeviceAxes[1].RunCurrent = 330;
                _DeviceAxes[0].StandbyCurrent = 235;
                _DeviceAxes[1].StandbyCurrent = 235;
                break;
            // This group gets 2540 microsteps with currents 460 and 330, the same X and Y values
            // that Defaults uses for XYStage and NikonTiE.
            case DeviceType.XYStage:
            case DeviceType.ObvaviaBase:
            case DeviceType.NikonTiE:
            case DeviceType.PatchScopePositioner:
                _DeviceAxes[0].UStep = 2540;
                _DeviceAxes[1].UStep = 2540;
                _DeviceAxes[0].RunCurrent = 460;
                _DeviceAxes[1].RunCurrent = 460;
                _DeviceAxes[0].StandbyCurrent = 330;
                _DeviceAxes[1].StandbyCurrent = 330;
                break;
        }
    }

    /// <summary>
    /// Resets all profile assignments to None and hides all axes, then turns on the axes, axis
    /// roles, assignments and flags that belong to the current type. It runs after loading, after
    /// each type change and on each HasMOC set.
    /// </summary>
    private void UpdateDeviceTypeLinkedValues()
    {
        // Guards the fixed indexing of profiles 0 to 2 below; before loading fills the list, the
        // method does nothing at all.
        if(DeviceProfiles.Count < 3)
        {
            return;
        }

        // Clearing first means profiles not named in the type's case end up with no axes.
        foreach (DeviceProfileSettingsViewModel profile in DeviceProfiles)
        {
            profile.AxisAssignment = AxisFlags.None;
        }

        // Hiding first means only axes named in the type's case stay visible; a type with no case
        // leaves all hidden and AxesUsed unchanged.
        foreach (DeviceAxisViewModel deviceAxis in DeviceAxes)
        {
            deviceAxis.Visible = false;
        }

        // HasMOCValid depends only on DeviceType, so this notice keeps the MOC checkbox's enabled
        // state current.
        this.RaisePropertyChanged("HasMOCValid");

        // AxisType and virtual component values set here are overwritten in the child view models,
        // and Apply then sends them to the device as changes.
        switch (DeviceType)
        {
            case DeviceType.TirfScanner:
            case DeviceType.SlideScanner:
            case DeviceType.ObjectiveScanner:
            case DeviceType.MSFourRotate:
            case DeviceType.ZeissStage:
            case DeviceType.XYZStage3TA:
            case DeviceType.XYStage:
            case DeviceType.MSFourFlat:
            case DeviceType.NikonTiE:
            case DeviceType.RefurbishedOlyBX:
            case DeviceType.Scanner:
            case DeviceType.PMOnly:
                HasObjective = false;
                IsPatchScope = false;
                AxesUsed = AxisFlags.X | AxisFlags.Y | AxisFlags.Z;

                DeviceProfiles[0].AxisAssignment = AxisFlags.X | AxisFlags.Y;
                DeviceProfiles[1].AxisAssignment = AxisFlags.Z;

                DeviceAxes[(int)Axis.X].Visible = true;
                DeviceAxes[(int)Axis.Y].Visible = true;
                DeviceAxes[(int)Axis.Z].Visible = true;

                DeviceAxes[(int)Axis.X].AxisType = AxisType.Local;
                DeviceAxes[(int)Axis.Y].AxisType = AxisType.Local;
                DeviceAxes[(int)Axis.Z].AxisType = AxisType.Local;
                break;

            // Objective types: AD joins XYZ, profile 2 drives AD, and MOC is added to AxesUsed
            // only when HasMOC is true.
            case DeviceType.ObvaviaBase:
            case DeviceType.ServoWheel:
            case DeviceType.PatchScopePositioner:
                HasObjective = true;
                IsPatchScope = false;
                // This branch is why the HasMOC setter recomputes linked values.
                if(HasMOC)
                {
                    AxesUsed = AxisFlags.X | AxisFlags.Y | AxisFlags.Z | AxisFlags.MOC | AxisFlags.AD;
                }
                else
                {
                    AxesUsed = AxisFlags.X | AxisFlags.Y | AxisFlags.Z | AxisFlags.AD;
                }

                DeviceProfiles[0].AxisAssignment = AxisFlags.X | AxisFlags.Y;
                DeviceProfiles[1].AxisAssignment = AxisFlags.Z;
                DeviceProfiles[2].AxisAssignment = AxisFlags.AD;

                DeviceAxes[(int)Axis.X].Visible = true;
                DeviceAxes[(int)Axis.Y].Visible = true;
                DeviceAxes[(int)Axis.Z].Visible = true;
                DeviceAxes[(int)Axis.AD].Visible = true;

                DeviceAxes[(int)Axis.X].AxisType = AxisType.Local;
                DeviceAxes[(int)Axis.Y].AxisType = AxisType.Local;
                DeviceAxes[(int)Axis.Z].AxisType = AxisType.Local;
                DeviceAxes[(int)Axis.AD].AxisType = AxisType.Local;
                break;

            // These types add a W axis that is never made visible. Only profile 0 is assigned
            // here, covering X, Y and Z, so the other profiles stay at None.
            case DeviceType.XYZStage3:
            case DeviceType.XZStage:
            case DeviceType.NikonA1:
                HasObjective = false;
                IsPatchScope = false;
                AxesUsed = AxisFlags.X | AxisFlags.Y | AxisFlags.Z | AxisFlags.W;

                DeviceProfiles[0].AxisAssignment = AxisFlags.X | AxisFlags.Y | AxisFlags.Z;

                DeviceAxes[(int)Axis.X].Visible = true;
                DeviceAxes[(int)Axis.Y].Visible = true;
                DeviceAxes[(int)Axis.Z].Visible = true;

                DeviceAxes[(int)Axis.X].AxisType = AxisType.Local;
                DeviceAxes[(int)Axis.Y].AxisType = AxisType.Local;
                DeviceAxes[(int)Axis.Z].AxisType = AxisType.Local;

                // W becomes a virtual axis built from X and Z, with its own angle taken from W.
                DeviceAxes[(int)Axis.W].AxisType = AxisType.Virtual;
                DeviceAxes[(int)Axis.W].VirtualComponent1 = Axis.X;
                DeviceAxes[(int)Axis.W].VirtualComponent2 = Axis.Z;
                DeviceAxes[(int)Axis.W].VirtualAngleSource = Axis.W;

                break;

            // Tilted-axis variant: W is a real local axis, X tracks through W using Z as the angle
            // source, and Z is routed from W and X. Profile 0 drives X, Y and W, while Z is left
            // out of every profile.
            case DeviceType.ObvaviaBaseTA: 
            case DeviceType.TangoXYTA:
                HasObjective = false;
                IsPatchScope = false;
                AxesUsed = AxisFlags.X | AxisFlags.Y | AxisFlags.Z | AxisFlags.W;

                DeviceProfiles[0].AxisAssignment = AxisFlags.X | AxisFlags.Y | AxisFlags.W;

                DeviceAxes[(int)Axis.X].Visible = true;
                DeviceAxes[(int)Axis.Y].Visible = true;
                DeviceAxes[(int)Axis.Z].Visible = true;

                // X is a tracking axis whose first component is W.
                DeviceAxes[(int)Axis.X].AxisType = AxisType.Tracking;
                DeviceAxes[(int)Axis.X].VirtualComponent1 = Axis.W;
                DeviceAxes[(int)Axis.X].VirtualAngleSource = Axis.Z;

                DeviceAxes[(int)Axis.Y].AxisType = AxisType.Local;
                // Z is routed, built from W and X with Z as the angle source.
                DeviceAxes[(int)Axis.Z].AxisType = AxisType.Routed;
                DeviceAxes[(int)Axis.Z].VirtualComponent1 = Axis.W;
                DeviceAxes[(int)Axis.Z].VirtualComponent2 = Axis.X;
                DeviceAxes[(int)Axis.Z].VirtualAngleSource = Axis.Z;

                DeviceAxes[(int)Axis.W].AxisType = AxisType.Local;
                break;
                
            // Patch scope types always include MOC and XP in AxesUsed whatever HasMOC says, and
            // profile 2 drives XP.
            case DeviceType.PatchScope:
            case DeviceType.PatchScopeXY:
                HasObjective = true;
                IsPatchScope = true;
                AxesUsed = AxisFlags.X | AxisFlags.Y | AxisFlags.Z | AxisFlags.MOC | AxisFlags.XP;

                DeviceProfiles[0].AxisAssignment = AxisFlags.X | AxisFlags.Y;
                DeviceProfiles[1].AxisAssignment = AxisFlags.Z;
                DeviceProfiles[2].AxisAssignment = AxisFlags.XP;

                // Fixed positions are used here instead of Axis values; position 6 is given a
                // local role but stays hidden.
                DeviceAxes[0].Visible = true;
                DeviceAxes[1].Visible = true;
                DeviceAxes[2].Visible = true;
                DeviceAxes[6].Visible = false;

                DeviceAxes[0].AxisType = AxisType.Local;
                DeviceAxes[1].AxisType = AxisType.Local;
                DeviceAxes[2].AxisType = AxisType.Local;
                DeviceAxes[6].AxisType = AxisType.Local;
                break;
        }
    }

    //set methods will be called when selecteditems are updated
    //set from type methods will not be called when selecteditems are updated
    //the two can't both be called without messing up the selectedindex -1

    private void SetDeviceType(DeviceType type)
    {
        // The loop has no break, but each type appears once in DeviceTypeList, so at most one
        // selection call is made.
        for(int i = 0;i < DeviceTypeList.Length; i++)
        {
            if(DeviceTypeList[i].Value == type)
            {
                SetDeviceTypeSelectedIndex(i);
            }
        }
    }

    /// <summary>
    /// Central path for type changes from the UI index or from DeviceType. It ignores unchanged or
    /// out-of-range indices, updates the type, description, linked values and rack, raises notices,
    /// and then applies Defaults once loading is done.
    /// </summary>
    private void SetDeviceTypeSelectedIndex(int index)
    {
        // Rejecting the current index stops the re-entrant notice raised below from looping, and
        // rejecting -1 means a selection cannot be cleared through here.
        if(_DeviceTypeSelectedIndex != index && index < DeviceTypeList.Length && index >= 0) 
        { 
            _DeviceTypeSelectedIndex = index;
            this.RaisePropertyChanged(nameof(DeviceTypeSelectedIndex));
            // The value at the new index is compared with the current type; during loading they
            // already match, so only the index is stored.
            DeviceType devtype = DeviceTypeList[_DeviceTypeSelectedIndex].Value;

            // Everything in this block, including the Description update and the rack notice, is
            // skipped when the new index names the current type.
            if (devtype != _DeviceType)
            {
                // The display name follows the type only if the user never customised it. For
                // example, a description equal to the old type's name, ignoring case, becomes the
                // new type's name, while any other text is kept.
                if(Description.ToLower().Equals(GetTypeString(_DeviceType).ToLower()))
                {
                    Description = GetTypeString(devtype);
                }

                // The type must change before UpdateDeviceTypeLinkedValues runs, because that
                // method switches on DeviceType.
                _DeviceType = devtype;
                UpdateDeviceTypeLinkedValues();
                // The rack is told the device's new type and its current MOC flag.
                if (_Motion8Device != null)
                {
                    _RackViewModel?.ChildDeviceTypeChanged(_Motion8Device.Device, _DeviceType, HasMOC);
                }
                this.RaisePropertyChanged(nameof(DeviceType));
                this.RaisePropertyChanged("DeviceSubTypeValid");
            }
            // Once loaded, every accepted index change resets motor, profile and control values
            // and the description through Defaults.
            if(_Loaded)
            {
                Defaults();
            }
        }
    }

    /// <summary>
    /// Same pattern as SetDeviceType, for the sub type list.
    /// </summary>
    private void SetDeviceSubType(DeviceType type)
    {
        for (int i = 0; i < DeviceSubTypeList.Length; i++)
        {
            if (DeviceSubTypeList[i].Value == type)
            {
                SetDeviceSubTypeSelectedIndex(i);
            }
        }
    }

    /// <summary>
    /// Mirrors SetDeviceTypeSelectedIndex for the sub type, but only SetSubTypeDefaults runs after
    /// loading, so X and Y drive values change and nothing else does.
    /// </summary>
    private void SetDeviceSubTypeSelectedIndex(int index)
    {
        // An unchanged or out-of-range index does nothing; index -1 is never accepted.
        if (_DeviceSubTypeSelectedIndex != index && index < DeviceSubTypeList.Length && index >= 0)
        {
            _DeviceSubTypeSelectedIndex = index;
            this.RaisePropertyChanged(nameof(DeviceSubTypeSelectedIndex));
            DeviceType devtype = DeviceSubTypeList[_DeviceSubTypeSelectedIndex].Value;

            if (devtype != _DeviceSubType)
            {
                _DeviceSubType = devtype;
                this.RaisePropertyChanged(nameof(DeviceSubType));
            }
            // The sub type defaults apply even when the current type ignores the sub type, for
            // example XYZStage3.
            if(_Loaded)
            {
                SetSubTypeDefaults();
            }
        }
    }
    /// <summary>
    /// Asks the converter for the type's display string using the invariant culture, and returns
    /// "-" when the converter gives null.
    /// </summary>
    private string GetTypeString(DeviceType type)
    {
        // The cast assumes that any non-null converter result is a string.
        object obj = _DeviceTypeStringConverter.Convert(type, typeof(string), null, System.Globalization.CultureInfo.InvariantCulture) ?? "-";
        return (string)obj;
    }
    /// <summary>
    /// Pairs a type with its display string for the selection lists.
    /// </summary>
    private StringValuePair<DeviceType> GetFromType(DeviceType type)
    {
        return new StringValuePair<DeviceType>(GetTypeString(type), type);
    }

    /// <summary>
    /// A map is selected by searching PplMapList for its value; the list holds all six
    /// permutations, once each.
    /// </summary>
    private void SetPplMap(PplMap map)
    {
        for (int i = 0; i < PplMapList.Length; i++)
        {
            if (PplMapList[i].Value == map)
            {
                SetPplMapSelectedIndex(i);
            }
        }
    }

    /// <summary>
    /// Index changes here only update the map and raise notices; no defaults are applied.
    /// </summary>
    private void SetPplMapSelectedIndex(int index)
    {
        // Because _PplMapSelectedIndex starts at 0, a first request for XYZ at index 0 is treated
        // as unchanged and leaves _PplMap as it was.
        if (_PplMapSelectedIndex != index && index < PplMapList.Length && index >= 0)
        {
            _PplMapSelectedIndex = index;
            this.RaisePropertyChanged(nameof(PplMapSelectedIndex));
            PplMap maptype = PplMapList[_PplMapSelectedIndex].Value;

            if (maptype != _PplMap)
            {
                _PplMap = maptype;
                this.RaisePropertyChanged(nameof(PplMap));
            }
        }
    }
    /// <summary>
    /// Two-step calibration: the user confirms a first objective position, then a second, and the Z
    /// difference becomes ObjectiveDisplacementDistance on the page only, so Apply is still needed
    /// to send it. Cancel or any other result ends the method without changes.
    /// </summary>
    private async void FocusDisplacementCalibrationCommandMethod()
    {
        // Without a device there is no Z readout to measure, so no dialog is shown.
        if(_Motion8Device == null)
        {
            return;
        }
        //dialogs and device access are blocking in this app 
        //but i decided to write this method to be asynchronous instead of await
        //so as to not block the main thread while idling on user input
        AlertDialogBuilderParams parms = new AlertDialogBuilderParams
        {
            ContentHeader = DynamicResource.GetString("DeviceSettingsVM_FocusCalibrationHeader"),
            SupportingText = DynamicResource.GetString("DeviceSettingsVM_FocusCalibrationStep1"),
            StartupLocation = WindowStartupLocation.CenterOwner,
            NegativeResult = new DialogResult("cancel"),
            Borderless = true,
            DialogButtons = new DialogButton[] {
                new DialogButton()
                {
                    Content = DynamicResource.GetString("CANCEL"),
                    Result = "cancel"
                },
                new DialogButton()
                {
                    Content = DynamicResource.GetString("Next"),
                    Result = "next"
                }
            }
        };

        // The dialog is owned by the settings window; only the "next" result continues.
        DialogResult result = await DialogHelper.CreateAlertDialog(parms).ShowDialog(GlobalWindows.SettingsWindow);
        //on dialogButton press, do thing
        if (result.GetResult == "next")
        {
            System.Threading.Thread.Sleep(500); //hopefully no device lag, but can verify with a second
            // If the device reports no Z readout, the calibration ends silently after the first
            // step.
            if (_Motion8Device.DroData.Z != null)
            {
                // Start position in microns, read after the first dialog closes and the pause
                // ends.
                double startpos = _Motion8Device.DroData.Z.PositionMicrons;
                parms = new AlertDialogBuilderParams
                {
                    ContentHeader = DynamicResource.GetString("DeviceSettingsVM_FocusCalibrationHeader"),
                    SupportingText = DynamicResource.GetString("DeviceSettingsVM_FocusCalibrationStep2"),
                    StartupLocation = WindowStartupLocation.CenterOwner,
                    NegativeResult = new DialogResult("cancel"),
                    Borderless = true,
                    DialogButtons = new DialogButton[] {
                        new DialogButton()
                        {
                            Content = DynamicResource.GetString("CANCEL"),
                            Result = "cancel"
                        },
                        new DialogButton()
                        {
                            Content = DynamicResource.GetString("Finish"),
                            Result = "finish"
                        }
                    }
                };

                // Second prompt with the same owner; only "finish" records the end position.
                result = await DialogHelper.CreateAlertDialog(parms).ShowDialog(GlobalWindows.SettingsWindow);
                if (result.GetResult == "finish")
                {
                    System.Threading.Thread.Sleep(500);
                    // The Z readout is checked again, since it may have become unavailable while
                    // the dialog was open.
                    if (_Motion8Device.DroData.Z != null)
                    {
                        double endpos = _Motion8Device.DroData.Z.PositionMicrons;
                        // Start minus end, so moving down from 1500 to 300 microns gives 1200, and
                        // moving upwards gives a negative distance. The property converts the
                        // result to raw units.
                        ObjectiveDisplacementDistance = (startpos - endpos);
                    }
                }
            }
        }

    }

    /// <summary>
    /// Stores the message, null included, and raises notices for both Message and HasMessage, since
    /// HasMessage is derived from it.
    /// </summary>
    private void SetMessage(string message)
    {
        _Message = message;
        this.RaisePropertyChanged(nameof(Message));
        this.RaisePropertyChanged(nameof(HasMessage));
    }

}
