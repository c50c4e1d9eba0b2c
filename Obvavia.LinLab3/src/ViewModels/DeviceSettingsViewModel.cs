/*
 * Edits the stored settings of one Motion8 device: it reads the device's settings into bindable
 * properties, lets the user change them, and writes back only the values that differ.
 * LoadValuesFromDevice fills the type, description, control, objective, profile and axis values,
 * then calls UpdateDeviceTypeLinkedValues to derive axis visibility, axis types, profile axis
 * assignments and AxesUsed from the device type. After loading, changing the device type runs
 * Defaults and changing the sub type runs SetSubTypeDefaults, and type, MOC and description
 * changes are passed to the rack view model. Apply runs on a background task, compares each value
 * with the device's current Settings, sends the changed ones and then refreshes that snapshot. Two
 * dialog-driven commands calibrate the angle axis and measure the objective displacement.
 */
using Avalonia.Controls.Shapes;
using Material.Dialog;
using Material.Dialog.Icons;
using Microsoft.Win32;
using ReactiveUI;
using Obvavia.LinLab3.Converters;
using Obvavia.LinLab3.Util;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace Obvavia.LinLab3.ViewModels
{
    /// <summary>
    /// Holds one device's editable settings; edits stay in this view model until Apply sends them,
    /// and the base class's Apply and Defaults are overridden here with device-specific behaviour.
    /// </summary>
    public class DeviceSettingsViewModel : SettingsViewModelBase
    {
        /// <summary>
        /// Device being edited; null when built with the parameterless constructor, in which case
        /// loading, the writes in Apply, rack notifications and both calibration commands all do
        /// nothing.
        /// </summary>
        private Motion8Device _Motion8Device;
        /// <summary>
        /// Warning text for the page; null means no message, which HasMessage reports as false.
        /// </summary>
        private string _Message;
        private bool _AllAxesConfigured;
        private DeviceType _DeviceType;
        /// <summary>
        /// Starts at -1 in the constructor so the first real selection, even index 0, counts as a
        /// change in SetDeviceTypeSelectedIndex.
        /// </summary>
        private int _DeviceTypeSelectedIndex;
        private StringValuePair<DeviceType>[] _DeviceTypeList;
        private bool _HasMOC;
        private DeviceType _DeviceSubType;
        /// <summary>
        /// Also starts at -1, so LoadValuesFromDevice can select sub type index 0 and have it
        /// accepted as a change.
        /// </summary>
        private int _DeviceSubTypeSelectedIndex;
        private StringValuePair<DeviceType>[] _DeviceSubTypeList;
        /// <summary>
        /// Both maps use the PplMap enum; each has its own list and selected index, and the two
        /// lists offer the same six choices.
        /// </summary>
        private PplMap _PplMap;
        private PplMap _PpeMap;
        /// <summary>
        /// Left at 0 by the constructor, so when index 0 is the first one chosen
        /// SetPplMapSelectedIndex sees no change and the map field keeps its earlier value.
        /// </summary>
        private int _PplMapSelectedIndex;
        private int _PpeMapSelectedIndex;
        private StringValuePair<PplMap>[] _PplMapList;
        private StringValuePair<PplMap>[] _PpeMapList;
        private bool _ControlReverseX;
        private bool _ControlReverseY;
        private bool _ControlReverseZ;
        private float _ControlSlowScale;
        private float _ControlFastScale;
        private int _ControlVelButtonSlowSpeed;
        private int _ControlVelButtonFastSpeed;
        private string _Description;
        /// <summary>
        /// Bit flags of the axes the device uses; UpdateDeviceTypeLinkedValues rewrites them for
        /// each device type, overriding the loaded value.
        /// </summary>
        private AxisFlags _AxesUsed;
        private bool _HasObjective;
        private int _ObjectiveSpeed;
        /// <summary>
        /// Held in raw device units; the ObjectiveLiftDistance and ObjectiveDisplacementDistance
        /// properties convert to and from microns on every get and set.
        /// </summary>
        private int _ObjectiveLiftDistance;
        private int _ObjectiveDisplacementDistance;
        private string _ObjectiveFrontDescription;
        private string _ObjectiveRearDescription;
        private bool _IsPatchScope;
        private int _ObjectiveSlowSpeed;
        private int _ObjectiveSlowDistance;
        private string _Filter1Description;
        private string _Filter2Description;
        private string _Filter3Description;
        private bool _HasAngle;
        /// <summary>
        /// Snapshot read during loading; Apply compares against the device's live Settings instead
        /// of this field.
        /// </summary>
        private Motion8DeviceSettings _Settings;
        /// <summary>
        /// Turns a DeviceType into its display string for the type lists and for default
        /// descriptions.
        /// </summary>
        private TypeDynamicResourceStringConverter _DeviceTypeStringConverter;
        /// <summary>
        /// Filled by LoadValuesFromDevice with one entry per profile and axis from the device
        /// settings; Defaults and UpdateDeviceTypeLinkedValues index both lists by position, so
        /// their order matters.
        /// </summary>
        private List<DeviceProfileSettingsViewModel> _DeviceProfiles;
        private List<DeviceAxisViewModel> _DeviceAxes;
        /// <summary>
        /// Optional parent; when set, it is told about type, MOC and description changes of this
        /// device.
        /// </summary>
        private RackSettingsViewModel _RackViewModel;
        /// <summary>
        /// False until LoadValuesFromDevice finishes, so selections made while loading do not
        /// trigger Defaults or SetSubTypeDefaults and overwrite the values just read.
        /// </summary>
        private bool _Loaded;

        /// <summary>
        /// Builds the fixed choice lists and empty collections; without a device the view model
        /// keeps these starting values, with MOC as type and empty descriptions.
        /// </summary>
        public DeviceSettingsViewModel()
        {
            _Loaded = false;
            _DeviceTypeSelectedIndex = -1;
            _DeviceSubTypeSelectedIndex = -1;

            // Created before the type lists below, because GetFromType calls the converter for
            // every entry.
            _DeviceTypeStringConverter = new TypeDynamicResourceStringConverter();

            // The order of this list defines DeviceTypeSelectedIndex; LoadValuesFromDevice and
            // SetDeviceType find a type's position by linear search, and types not listed here
            // cannot be selected through the properties.
            _DeviceTypeList = new StringValuePair<DeviceType>[]
            {
                GetFromType(DeviceType.Device_None),
                GetFromType(DeviceType.Micromanipulator),
                GetFromType(DeviceType.MicromanipulatorWith4AxisControl),
                GetFromType(DeviceType.MOC),
                GetFromType(DeviceType.UMX),
                GetFromType(DeviceType.Stage),
                GetFromType(DeviceType.StageWithMOC),
                GetFromType(DeviceType.UMIStep),
                GetFromType(DeviceType.UMIStepWithMOC),
                GetFromType(DeviceType.MSS),
                GetFromType(DeviceType.HiPrecisionStage),
                GetFromType(DeviceType.HiPrecisionStageWithOptics),
                GetFromType(DeviceType.FineZ),
                GetFromType(DeviceType.BridgeCore1),
                GetFromType(DeviceType.BridgeCore2),
                GetFromType(DeviceType.BridgeCore3),
                GetFromType(DeviceType.Octopus),
                GetFromType(DeviceType.SliceScope)
            };

            // Only these types can be chosen as sub type; entry 0 is the fallback
            // LoadValuesFromDevice picks when the stored sub type is not in the list.
            _DeviceSubTypeList = new StringValuePair<DeviceType>[]
            {
                GetFromType(DeviceType.MSS),
                GetFromType(DeviceType.MicromanipulatorWith4AxisControl),
                GetFromType(DeviceType.UMX),
                GetFromType(DeviceType.UMIStep),
                GetFromType(DeviceType.UMIStepWithMOC),
                GetFromType(DeviceType.HiPrecisionStage)
            };

            // Each entry pairs an axis-order label with its PplMap value; SetPplMap searches this
            // list to turn a value into a selected index.
            _PplMapList = new StringValuePair<PplMap>[]
            {
                new StringValuePair<PplMap>("XYZ", PplMap.XYZ),
                new StringValuePair<PplMap>("XZY", PplMap.XZY),
                new StringValuePair<PplMap>("YXZ", PplMap.YXZ),
                new StringValuePair<PplMap>("ZXY", PplMap.ZXY),
                new StringValuePair<PplMap>("YZX", PplMap.YZX),
                new StringValuePair<PplMap>("ZYX", PplMap.ZYX),
            };
            // Separate array with the same entries, searched by SetPpeMap and indexed by
            // PpeMapSelectedIndex.
            _PpeMapList = new StringValuePair<PplMap>[]
            {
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

            // Set on the field, bypassing SetDeviceType, so no linked values, defaults, rack
            // notification or property change happen here.
            _DeviceType = DeviceType.MOC;

            _Description = "";
            _ObjectiveFrontDescription = "";
            _ObjectiveRearDescription = "";

            _Filter1Description = "";
            _Filter2Description = "";
            _Filter3Description = "";

            // Both commands wrap async void methods, so a command's execution ends when its method
            // reaches its first awaited dialog, not when the dialog chain is finished.
            FocusDisplacementCalibrationCommand = ReactiveCommand.Create(FocusDisplacementCalibrationCommandMethod);
            AngleCalibrationCommand = ReactiveCommand.Create(AngleCalibrationCommandMethod);
        }

        /// <summary>
        /// Stores the device before loading, because LoadValuesFromDevice does nothing while the
        /// device field is null.
        /// </summary>
        public DeviceSettingsViewModel(Motion8Device motion) : this()
        {
            _Motion8Device = motion;
            LoadValuesFromDevice();
        }

        /// <summary>
        /// Computed from the message field, so it has no notification of its own; SetMessage raises
        /// it alongside Message.
        /// </summary>
        public bool HasMessage
        {
            get { return _Message != null; }
        }

        public string Message
        {
            get { return _Message; }
        }

        /// <summary>
        /// Setting true clears the message and false shows a localized not-all-configured warning,
        /// both through SetMessage so Message and HasMessage update together.
        /// </summary>
        public bool AllAxesConfigured
        {
            get { return _AllAxesConfigured; }
            set
            {
                _AllAxesConfigured = value;
                if (_AllAxesConfigured)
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
        /// Plain property; assigning it does not notify the rack of the current values, only later
        /// changes are reported.
        /// </summary>
        public RackSettingsViewModel RackViewModel
        {
            get { return _RackViewModel; }
            set { _RackViewModel = value; }
        }

        #region DeviceType

        public StringValuePair<DeviceType>[] DeviceTypeList
        {
            get { return _DeviceTypeList; }
        }

        public int DeviceTypeSelectedIndex
        {
            get { return _DeviceTypeSelectedIndex; }
            // Goes through SetDeviceTypeSelectedIndex, which ignores the current index and
            // anything outside the list's range.
            set { SetDeviceTypeSelectedIndex(value); }
        }

        public DeviceType DeviceType
        {
            get { return _DeviceType; }
            // Maps the value to its list index; a type absent from DeviceTypeList, such as
            // PatchStar, leaves the selection unchanged.
            set { SetDeviceType(value); }
        }

        /// <summary>
        /// True for MSS, BridgeCore2 and SliceScope, each of which calls SetSubTypeDefaults in
        /// Defaults; its change is raised when the device type changes.
        /// </summary>
        public bool DeviceSubTypeValid
        {
            get { return this.DeviceType == DeviceType.MSS || this.DeviceType == DeviceType.BridgeCore2 || this.DeviceType == DeviceType.SliceScope; }
        }

        /// <summary>
        /// True only for MSS and BridgeCore2; UpdateDeviceTypeLinkedValues raises its change every
        /// time it runs.
        /// </summary>
        public bool HasMOCValid
        {
            get { return this.DeviceType == DeviceType.MSS || this.DeviceType == DeviceType.BridgeCore2; }
        }

        public bool HasMOC
        {
            get => _HasMOC;
            // Recomputes linked values even when the value did not change; that resets profile
            // assignments and axis visibility, and for MSS, UMIIMM and BridgeCore2 the O flag in
            // AxesUsed depends on this value. The rack is then given the current type and MOC
            // state.
            set
            {
                this.RaiseAndSetIfChanged(ref _HasMOC, value);
                UpdateDeviceTypeLinkedValues();

                if (_Motion8Device != null)
                {
                    _RackViewModel?.ChildDeviceTypeChanged(_Motion8Device.Device, _DeviceType, _HasMOC);
                }
            }
        }

        public StringValuePair<DeviceType>[] DeviceSubTypeList
        {
            get { return _DeviceSubTypeList; }
        }

        public int DeviceSubTypeSelectedIndex
        {
            get { return _DeviceSubTypeSelectedIndex; }
            // Goes through SetDeviceSubTypeSelectedIndex with the same range and same-index checks
            // as the type selector.
            set { SetDeviceSubTypeSelectedIndex(value); }
        }

        public DeviceType DeviceSubType
        {
            get { return _DeviceSubType; }
            // A type absent from DeviceSubTypeList is ignored by SetDeviceSubType, so the sub type
            // can only be one of the six listed values once set through this property.
            set { SetDeviceSubType(value); }
        }


        #endregion

        #region Patch/Pipette settings

        /// <summary>
        /// Fixed lists built in the constructor; views bind to them together with the selected
        /// indices.
        /// </summary>
        public StringValuePair<PplMap>[] PplMapList => _PplMapList;
        public StringValuePair<PplMap>[] PpeMapList => _PpeMapList;

        public int PplMapSelectedIndex
        {
            get { return _PplMapSelectedIndex; }
            set { SetPplMapSelectedIndex(value); }
        }

        public int PpeMapSelectedIndex
        {
            get { return _PpeMapSelectedIndex; }
            set { SetPpeMapSelectedIndex(value); }
        }

        /// <summary>
        /// Setting a map goes through the list index, so PplMap and PplMapSelectedIndex stay in
        /// step; a value missing from the list is ignored.
        /// </summary>
        public PplMap PplMap
        {
            get { return _PplMap; }
            set { SetPplMap(value); }
        }

        /// <summary>
        /// Same index-driven handling as PplMap, using PpeMapList and its own selected index.
        /// </summary>
        public PplMap PpeMap
        {
            get { return _PpeMap; }
            set { SetPpeMap(value); }
        }

        /// <summary>
        /// The reverse flags only notify here; Apply sends them to the device together with the
        /// maps and scales in one SetControlSettings call.
        /// </summary>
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

        /// <summary>
        /// Scales and button speeds are compared with the device values in Apply; a difference in
        /// any one of them resends the whole control group.
        /// </summary>
        public float ControlSlowScale
        {
            get => _ControlSlowScale;
            set { this.RaiseAndSetIfChanged(ref _ControlSlowScale, value); }
        }
        public float ControlFastScale
        {
            get => _ControlFastScale;
            set { this.RaiseAndSetIfChanged(ref _ControlFastScale, value); }
        }

        public int ControlVelocityButtonSlowSpeed
        {
            get => _ControlVelButtonSlowSpeed;
            set { this.RaiseAndSetIfChanged(ref _ControlVelButtonSlowSpeed, value); }
        }
        public int ControlVelocityButtonFastSpeed
        {
            get => _ControlVelButtonFastSpeed;
            set { this.RaiseAndSetIfChanged(ref _ControlVelButtonFastSpeed, value); }
        }
        #endregion

        #region DeviceInformation

        /// <summary>
        /// Set by UpdateDeviceTypeLinkedValues: true for MSS, UMIIMM, BridgeCore2, SliceScope and
        /// SliceScopePPM, false for the other handled types.
        /// </summary>
        public bool HasObjective
        {
            get => _HasObjective;
            set { this.RaiseAndSetIfChanged(ref _HasObjective, value); }
        }
        public int ObjectiveSpeed
        {
            get => _ObjectiveSpeed;
            set { this.RaiseAndSetIfChanged(ref _ObjectiveSpeed, value); }
        }
        /// <summary>
        /// Exposed in microns while the field stores raw device units: the getter converts with
        /// M8RawToMicrons and the setter with MicronsToM8Raw, so the change check compares raw
        /// values after conversion.
        /// </summary>
        public double ObjectiveLiftDistance
        {
            get => _ObjectiveLiftDistance.M8RawToMicrons();
            set { this.RaiseAndSetIfChanged(ref _ObjectiveLiftDistance, value.MicronsToM8Raw()); }
        }
        /// <summary>
        /// Same micron and raw handling as the lift distance; the focus displacement calibration
        /// writes its measured result here.
        /// </summary>
        public double ObjectiveDisplacementDistance
        {
            get => _ObjectiveDisplacementDistance.M8RawToMicrons();
            set { this.RaiseAndSetIfChanged(ref _ObjectiveDisplacementDistance, value.MicronsToM8Raw()); }
        }

        public string ObjectiveFrontDescription
        {
            get => _ObjectiveFrontDescription;
            set { this.RaiseAndSetIfChanged(ref _ObjectiveFrontDescription, value); }
        }
        public string ObjectiveRearDescription
        {
            get => _ObjectiveRearDescription;
            set { this.RaiseAndSetIfChanged(ref _ObjectiveRearDescription, value); }
        }

        /// <summary>
        /// Besides notifying, forwards each set value to the rack view model whenever a device is
        /// present, whether or not it changed.
        /// </summary>
        public string Description
        {
            get => _Description;
            set {
                this.RaiseAndSetIfChanged(ref _Description, value);

                if (_Motion8Device != null)
                {
                    _RackViewModel?.ChildDeviceDescriptionChanged(_Motion8Device.Device, value);
                }
            }
        }

        /// <summary>
        /// Recomputed by UpdateDeviceTypeLinkedValues; Apply writes it to the device when it
        /// differs from Settings.AxesUsed.
        /// </summary>
        public AxisFlags AxesUsed
        {
            get => _AxesUsed;
            set { this.RaiseAndSetIfChanged(ref _AxesUsed, value); }
        }

        /// <summary>
        /// True only for SliceScope and SliceScopePPM, set in UpdateDeviceTypeLinkedValues.
        /// </summary>
        public bool IsPatchScope
        {
            get => _IsPatchScope;
            set { this.RaiseAndSetIfChanged(ref _IsPatchScope, value); }
        }

        /// <summary>
        /// Patch-scope objective values, sent together by Apply through SetPatchScopeSettings;
        /// Defaults sets them only for the SliceScope types.
        /// </summary>
        public int ObjectiveSlowSpeed
        {
            get => _ObjectiveSlowSpeed;
            set { this.RaiseAndSetIfChanged(ref _ObjectiveSlowSpeed, value); }
        }
        public int ObjectiveSlowDistance
        {
            get => _ObjectiveSlowDistance;
            set { this.RaiseAndSetIfChanged(ref _ObjectiveSlowDistance, value); }
        }

        /// <summary>
        /// Filter descriptions are properties of the device object rather than Motion8 calls; Apply
        /// assigns each only when it differs from the device's value.
        /// </summary>
        public string Filter1Description
        {
            get => _Filter1Description;
            set { this.RaiseAndSetIfChanged(ref _Filter1Description, value); }
        }
        public string Filter2Description
        {
            get => _Filter2Description;
            set { this.RaiseAndSetIfChanged(ref _Filter2Description, value); }
        }
        public string Filter3Description
        {
            get => _Filter3Description;
            set { this.RaiseAndSetIfChanged(ref _Filter3Description, value); }
        }
        /// <summary>
        /// True for MOC, StageWithMOC, FineZ, BridgeCore1, BridgeCore3 and the SliceScope types, as
        /// set in UpdateDeviceTypeLinkedValues.
        /// </summary>
        public bool HasAngle
        {
            get { return _HasAngle; }
            set { this.RaiseAndSetIfChanged(ref _HasAngle, value); }
        }


        /// <summary>
        /// Return the live lists; the list objects never change, only their contents are rebuilt on
        /// each load.
        /// </summary>
        public List<DeviceProfileSettingsViewModel> DeviceProfiles
        {
            get { return _DeviceProfiles; }
        }
        public List<DeviceAxisViewModel> DeviceAxes
        {
            get { return _DeviceAxes; }
        }
        #endregion

        #region Calibration Commands
        /// <summary>
        /// Created once in the parameterless constructor, which the device constructor also runs,
        /// and never replaced.
        /// </summary>
        public ReactiveCommand<Unit, Unit> FocusDisplacementCalibrationCommand { get; }
        public ReactiveCommand<Unit, Unit> AngleCalibrationCommand { get; }
        #endregion

        /// <summary>
        /// Refreshes the device's Settings and copies them in. Type, sub type and MOC go to fields
        /// first, so the index setters below see no type change and skip description rewriting,
        /// linked values and rack notification, and _Loaded is still false so no defaults run.
        /// Linked values are derived once at the end, after profiles and axes exist.
        /// </summary>
        private void LoadValuesFromDevice()
        {
            if (_Motion8Device != null)
            {
                // Refresh before reading Settings, so the copied values match what the device
                // currently stores.
                _Motion8Device.GetSettings();

                _Settings = _Motion8Device.Settings;

                _DeviceType = _Settings.DeviceType;
                _DeviceSubType = _Settings.DeviceSubType;
                _HasMOC = _Settings.HasMoc;

                // Example: stored type Stage sits at index 5, so DeviceTypeSelectedIndex moves
                // from -1 to 5 and, since the value already equals the field, only the index is
                // raised; a stored type missing from the list leaves the index at -1.
                for (int i = 0; i < DeviceTypeList.Length; i++)
                {
                    if (DeviceTypeList[i].Value == this.DeviceType)
                    {
                        this.DeviceTypeSelectedIndex = i;
                        break;
                    }
                }

                // When the stored sub type is not one of the six listed, MSS at index 0 is chosen
                // through the property, which sets index and value; Apply will then write MSS
                // since it differs from the stored sub type.
                bool found = false;
                for (int i = 0; i < DeviceSubTypeList.Length; i++)
                {
                    if (DeviceSubTypeList[i].Value == this.DeviceSubType)
                    {
                        found = true;
                        this.DeviceSubTypeSelectedIndex = i;
                        break;
                    }
                }

                if (!found)
                {
                    this.DeviceSubType = DeviceSubTypeList[0].Value;
                }

                // A null description becomes empty, because SetDeviceTypeSelectedIndex later calls
                // ToLower on it.
                if (_Settings.Description == null)
                {
                    _Description = "";
                }
                else
                {
                    _Description = _Settings.Description;
                }

                _AxesUsed = _Settings.AxesUsed;

                // Cleared before refilling so a reload never duplicates entries; entries follow
                // the order of Settings.Profiles, which Defaults and UpdateDeviceTypeLinkedValues
                // index by position.
                _DeviceProfiles.Clear();
                foreach (ProfileSettings s in _Settings.Profiles)
                {
                    DeviceProfileSettingsViewModel deviceProfile = new DeviceProfileSettingsViewModel(s.Profile)
                    {
                        AxisAssignment = s.AxisAssignment,
                        TopSpeed = s.TopSpeed,
                        Acceleration = s.Acceleration
                    };

                    _DeviceProfiles.Add(deviceProfile);
                }

                // Axes are rebuilt the same way, copying every per-axis value that Apply later
                // compares field by field.
                _DeviceAxes.Clear();
                foreach (AxisSettings s in _Settings.Axes)
                {
                    DeviceAxisViewModel deviceAxis = new DeviceAxisViewModel(s.Axis)
                    {
                        RunCurrent = s.RunCurrent,
                        StandbyCurrent = s.StandbyCurrent,
                        ReduceCurrentTime = s.ReduceCurrentTime,
                        ReduceCurrentSlope = s.ReduceCurrentSlope,
                        UStep = s.UStep,
                        AngleResolution = s.AngleResolution,
                        AxisType = s.AxisType,
                        VirtualComponent1 = s.VirtualComponent1,
                        VirtualComponent2 = s.VirtualComponent2,
                        VirtualAngleSource = s.VirtualAngleSource,
                        ReverseUnits = s.ReverseUnits
                    };

                    _DeviceAxes.Add(deviceAxis);
                }

                // Without a control block the control values keep whatever they held before.
                if(_Settings.ControlSettings != null)
                {
                    // Assigned through the properties so the map selection indices follow the
                    // loaded maps.
                    PplMap = _Settings.ControlSettings.Map;
                    PpeMap = _Settings.ControlSettings.PpeMap;
                    ControlReverseX = _Settings.ControlSettings.ReverseX;
                    ControlReverseY = _Settings.ControlSettings.ReverseY;
                    ControlReverseZ = _Settings.ControlSettings.ReverseZ;
                    ControlSlowScale = _Settings.ControlSettings.SlowScale;
                    ControlFastScale = _Settings.ControlSettings.FastScale;
                    ControlVelocityButtonSlowSpeed = _Settings.ControlSettings.VelocityButtonSlowSpeed;
                    ControlVelocityButtonFastSpeed = _Settings.ControlSettings.VelocityButtonFastSpeed;
                }
            

                // Raw distances are converted to microns here and back to raw by the setters, so
                // the fields hold the values after that round trip.
                if(_Settings.ObjectiveSettings != null)
                {
                    this.ObjectiveSpeed = _Settings.ObjectiveSettings.Speed;
                    this.ObjectiveLiftDistance = _Settings.ObjectiveSettings.LiftDistance.M8RawToMicrons();
                    this.ObjectiveDisplacementDistance = _Settings.ObjectiveSettings.DisplacementDistance.M8RawToMicrons();
                }

                // Objective and filter descriptions come from device properties, not from
                // Settings, and are read even when the related settings blocks are null.
                ObjectiveFrontDescription = _Motion8Device.ObjectiveFrontDescription;
                ObjectiveRearDescription = _Motion8Device.ObjectiveRearDescription;

                if(_Settings.PatchScopeSettings != null)
                {
                    this.ObjectiveSlowSpeed = _Settings.PatchScopeSettings.ObjectiveSlowSpeed;
                    this.ObjectiveSlowDistance = _Settings.PatchScopeSettings.ObjectiveSlowDistance;
                }

                Filter1Description = _Motion8Device.PatchScopeFilter1Description;
                Filter2Description = _Motion8Device.PatchScopeFilter2Description;
                Filter3Description = _Motion8Device.PatchScopeFilter3Description;

                // Must run after profiles and axes are built, since it needs at least three
                // profiles and indexes axes by position; it overwrites the loaded AxesUsed, every
                // profile's axis assignment, axis visibility and the axis types named for the
                // type.
                UpdateDeviceTypeLinkedValues();

                // Set last so that later type and sub type selections run their defaults.
                _Loaded = true;
            }
        }

        /// <summary>
        /// Returns immediately; the work runs on a thread-pool task whose returned task is
        /// discarded, so Apply does not wait for the writes. Each value is compared with the
        /// device's current Settings and only differing ones are sent, one device call per field or
        /// group.
        /// </summary>
        public override void Apply()
        {
            _ = Task.Run(() =>
            {
                if(_Motion8Device != null)
                {

                    // Type, MOC, sub type, description and axes used are written before the early
                    // return below, so they are recorded even for a device set to none.
                    if (_Motion8Device.Settings.DeviceType != this.DeviceType)
                    {
                        _Motion8Device.DeviceType = this.DeviceType;
                    }

                    if (_Motion8Device.Settings.HasMoc != this.HasMOC)
                    {
                        _Motion8Device.HasMOC = this.HasMOC;
                    }

                    if (_Motion8Device.Settings.DeviceSubType != this.DeviceSubType)
                    {
                        _Motion8Device.DeviceSubType = this.DeviceSubType;
                    }
                    // A null description is never written; when the stored description is null,
                    // any non-null one counts as a change.
                    if (this.Description != null && !this.Description.Equals(_Motion8Device.Settings.Description))
                    {
                        _Motion8Device.Description = this.Description;
                    }

                    if (_Motion8Device.Settings.AxesUsed != this.AxesUsed)
                    {
                        _Motion8Device.AxesUsed = this.AxesUsed;
                    }

                    //If the new type doesn't have these following settings don't check/apply them
                    if (this.DeviceType == DeviceType.Device_None)
                    {
                        // This return also skips the GetSettings refresh at the end, so Settings
                        // is not reloaded after switching a device to none.
                        return;
                    }

                    // Control values are compared only when the device reported a control block; a
                    // difference in any of the nine values resends all of them in one call.
                    if(_Motion8Device.Settings.ControlSettings != null)
                    {
                        if(_Motion8Device.Settings.ControlSettings.Map != PplMap ||
                           _Motion8Device.Settings.ControlSettings.PpeMap != PpeMap ||
                           _Motion8Device.Settings.ControlSettings.ReverseX != ControlReverseX ||
                           _Motion8Device.Settings.ControlSettings.ReverseY != ControlReverseY ||
                           _Motion8Device.Settings.ControlSettings.ReverseZ != ControlReverseZ ||
                           _Motion8Device.Settings.ControlSettings.SlowScale != ControlSlowScale ||
                           _Motion8Device.Settings.ControlSettings.FastScale != ControlFastScale ||
                           _Motion8Device.Settings.ControlSettings.VelocityButtonSlowSpeed != ControlVelocityButtonSlowSpeed ||
                           _Motion8Device.Settings.ControlSettings.VelocityButtonFastSpeed != ControlVelocityButtonFastSpeed)
                        {
                            // Fields and properties are mixed as arguments; each of these
                            // properties returns its field unchanged, so the values sent match
                            // those compared above.
                            _Motion8Device.Motion8.SetControlSettings(
                                _Motion8Device.Device,
                                _PplMap,
                                _PpeMap,
                                _ControlReverseX,
                                _ControlReverseY,
                                ControlReverseZ,
                                _ControlSlowScale,
                                _ControlFastScale,
                                ControlVelocityButtonSlowSpeed,
                                ControlVelocityButtonFastSpeed);
                        }
                    }
                        

                    // Objective values are sent only for MSS, BridgeCore2 and SliceScope, checked
                    // against the device's own type, which the write above may have just changed.
                    if (_Motion8Device.Settings.ObjectiveSettings != null)
                    {
                        if (_Motion8Device.DeviceType == DeviceType.MSS || _Motion8Device.DeviceType == DeviceType.BridgeCore2 || _Motion8Device.DeviceType == DeviceType.SliceScope)
                        {
                            if (_Motion8Device.Settings.ObjectiveSettings.Speed != this.ObjectiveSpeed ||
                                _Motion8Device.Settings.ObjectiveSettings.LiftDistance != this.ObjectiveLiftDistance ||
                                _Motion8Device.Settings.ObjectiveSettings.DisplacementDistance != this.ObjectiveDisplacementDistance)
                            {
                                // Distances go back to raw device units before being sent.
                                _Motion8Device.Motion8.SetObjectiveSettings(
                                    _Motion8Device.Device,
                                    this.ObjectiveSpeed,
                                    this.ObjectiveLiftDistance.MicronsToM8Raw(),
                                    this.ObjectiveDisplacementDistance.MicronsToM8Raw());
                            }
                        }
                    }

                    if (_Motion8Device.ObjectiveFrontDescription != ObjectiveFrontDescription) _Motion8Device.ObjectiveFrontDescription = ObjectiveFrontDescription;
                    if (_Motion8Device.ObjectiveRearDescription != ObjectiveRearDescription) _Motion8Device.ObjectiveRearDescription = ObjectiveRearDescription;

                    // Speed and distance go out together in one call when either differs.
                    if (_Motion8Device.Settings.PatchScopeSettings != null)
                    {
                        if (_Motion8Device.Settings.PatchScopeSettings.ObjectiveSlowSpeed != this.ObjectiveSlowSpeed ||
                            _Motion8Device.Settings.PatchScopeSettings.ObjectiveSlowDistance != this.ObjectiveSlowDistance)
                        {
                            _Motion8Device.Motion8.SetPatchScopeSettings(
                                _Motion8Device.Device,
                                this.ObjectiveSlowSpeed,
                                this.ObjectiveSlowDistance);
                        }
                    }

                    if (_Motion8Device.PatchScopeFilter1Description != Filter1Description) _Motion8Device.PatchScopeFilter1Description = Filter1Description;
                    if (_Motion8Device.PatchScopeFilter2Description != Filter2Description) _Motion8Device.PatchScopeFilter2Description = Filter2Description;
                    if (_Motion8Device.PatchScopeFilter3Description != Filter3Description) _Motion8Device.PatchScopeFilter3Description = Filter3Description;


                    // Each profile view model is matched to its stored entry by casting its
                    // Profile to an index into Settings.Profiles, so that list must cover every
                    // profile index; the three values are checked and written separately.
                    foreach(DeviceProfileSettingsViewModel vm in _DeviceProfiles)
                    {
                        if(_Motion8Device.Settings.Profiles[(int)vm.Profile].AxisAssignment != vm.AxisAssignment)
                        {
                            _Motion8Device.Motion8.SetProfileAxisAssignment(_Motion8Device.Device, vm.Profile, vm.AxisAssignment);
                        }
                        if(_Motion8Device.Settings.Profiles[(int)vm.Profile].TopSpeed != vm.TopSpeed)
                        {
                            _Motion8Device.Motion8.SetTopSpeed(_Motion8Device.Device, vm.Profile, vm.TopSpeed);
                        }
                        if( _Motion8Device.Settings.Profiles[(int)vm.Profile].Acceleration != vm.Acceleration)
                        {
                            _Motion8Device.Motion8.SetAcceleration(_Motion8Device.Device, vm.Profile, vm.Acceleration);
                        }
                    }

                    // Axes likewise index Settings.Axes by their Axis value and each of the eleven
                    // fields is written with its own Motion8 call only when it differs; Visible is
                    // never written.
                    foreach (DeviceAxisViewModel vm in _DeviceAxes)
                    {
                        if(_Motion8Device.Settings.Axes[(int)vm.Axis].RunCurrent != vm.RunCurrent)
                        {
                            _Motion8Device.Motion8.SetRunCurrent(_Motion8Device.Device, vm.Axis, vm.RunCurrent);
                        }
                        if( _Motion8Device.Settings.Axes[(int)vm.Axis].StandbyCurrent != vm.StandbyCurrent)
                        {
                            _Motion8Device.Motion8.SetStandbyCurrent(_Motion8Device.Device, vm.Axis, vm.StandbyCurrent);
                        }
                        if( _Motion8Device.Settings.Axes[(int)vm.Axis].ReduceCurrentTime != vm.ReduceCurrentTime)
                        {
                            _Motion8Device.Motion8.SetReduceCurrentTime(_Motion8Device.Device, vm.Axis, vm.ReduceCurrentTime);
                        }
                        if( _Motion8Device.Settings.Axes[(int)vm.Axis].ReduceCurrentSlope != vm.ReduceCurrentSlope)
                        {
                            _Motion8Device.Motion8.SetReduceCurrentSlope(_Motion8Device.Device, vm.Axis, vm.ReduceCurrentSlope);
                        }
                        if( _Motion8Device.Settings.Axes[(int)vm.Axis].UStep != vm.UStep)
                        {
                            _Motion8Device.Motion8.SetUStep(_Motion8Device.Device, vm.Axis, vm.UStep);
                        }
                        if( _Motion8Device.Settings.Axes[(int)vm.Axis].AngleResolution != vm.AngleResolution)
                        {
                            _Motion8Device.Motion8.SetAngleResolution(_Motion8Device.Device, vm.Axis, vm.AngleResolution);
                        }
                        if( _Motion8Device.Settings.Axes[(int)vm.Axis].AxisType != vm.AxisType)
                        {
                            _Motion8Device.Motion8.SetAxisType(_Motion8Device.Device, vm.Axis, vm.AxisType);
                        }
                        if( _Motion8Device.Settings.Axes[(int)vm.Axis].VirtualComponent1 != vm.VirtualComponent1)
                        {
                            _Motion8Device.Motion8.SetVirtualComponent1(_Motion8Device.Device, vm.Axis, vm.VirtualComponent1);
                        }
                        if( _Motion8Device.Settings.Axes[(int)vm.Axis].VirtualComponent2 != vm.VirtualComponent2)
                        {
                            _Motion8Device.Motion8.SetVirtualComponent2(_Motion8Device.Device, vm.Axis, vm.VirtualComponent2);
                        }
                        if( _Motion8Device.Settings.Axes[(int)vm.Axis].VirtualAngleSource != vm.VirtualAngleSource)
                        {
                            _Motion8Device.Motion8.SetVirtualAngleSource(_Motion8Device.Device, vm.Axis, vm.VirtualAngleSource);
                        }
                        if( _Motion8Device.Settings.Axes[(int)vm.Axis].ReverseUnits != vm.ReverseUnits)
                        {
                            _Motion8Device.Motion8.SetReverseUnits(_Motion8Device.Device, vm.Axis, vm.ReverseUnits);
                        }
                    }

                    // Refreshes Settings so the next Apply compares against what was just written.
                    _Motion8Device.GetSettings();
                }
            });
        }

        /// <summary>
        /// Compares with the type's default equality comparer and logs the property name with old
        /// and new values as structured fields when they differ. Returns false whenever there is no
        /// device. Example: property TopSpeed with 2300 and 3800 logs a line and returns true.
        /// </summary>
        private bool DoesSettingNeedApplying<T>(string property, T oldValue, T newValue)
        {
            if (!EqualityComparer<T>.Default.Equals(oldValue, newValue) && _Motion8Device != null)
            {
                Log.Information("(Device {localID}) {Property} changed from {oldValue} to {newValue}", 
                    _Motion8Device.LocalID, property, oldValue, newValue);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resets control values, the lift distance, per-type axis and profile values, the
        /// description and every axis's ReverseUnits. After loading it runs on each type index
        /// change, after the new type's linked values are derived. Changes stay in the view model
        /// until Apply; the indexed branches need enough entries, up to axis 6 and profile 2 for
        /// SliceScope.
        /// </summary>
        public override void Defaults()
        {
            this.PplMap = PplMap.XYZ;
            this.PpeMap = PplMap.XZY;
            this.ControlReverseX = false;
            this.ControlReverseY = false;
            this.ControlReverseZ = false;
            this.ControlSlowScale = 80;
            this.ControlFastScale = 800;
            this.ControlVelocityButtonSlowSpeed = 80;
            this.ControlVelocityButtonFastSpeed = 2000;
            // Given in microns; the setter stores the raw equivalent.
            this.ObjectiveLiftDistance = 1000;


            // Types without a case here, such as Device_None, keep their axis and profile values
            // and only get the shared values above and the description below.
            switch (this.DeviceType)
            {
                // Types in one group share the same numbers for every axis and profile.
                case DeviceType.PatchStar:
                case DeviceType.Micromanipulator:
                case DeviceType.MicromanipulatorWith4AxisControl:
                case DeviceType.MOCFourAxis:
                case DeviceType.UMIStepWithMOC:
                    foreach (DeviceAxisViewModel vm in _DeviceAxes)
                    {
                        vm.UStep = 2000;
                        vm.RunCurrent = 460;
                        vm.StandbyCurrent = 330;
                    }

                    foreach (DeviceProfileSettingsViewModel vm in _DeviceProfiles)
                    {
                        vm.TopSpeed = 3800;
                        vm.Acceleration = 19500;
                    }
                    break;
                case DeviceType.MOC:
                case DeviceType.UMX:
                case DeviceType.Stage:
                case DeviceType.HiPrecisionStageWithOptics:
                case DeviceType.FineZ:
                case DeviceType.BridgeCore1:
                case DeviceType.BridgeCore3:
                case DeviceType.Octopus:
                    foreach (DeviceAxisViewModel vm in _DeviceAxes)
                    {
                        vm.UStep = 1600;
                        vm.RunCurrent = 545;
                        vm.StandbyCurrent = 330;
                    }

                    foreach (DeviceProfileSettingsViewModel vm in _DeviceProfiles)
                    {
                        vm.TopSpeed = 2300;
                        vm.Acceleration = 19500;
                    }
                    break;
                // Differs from the MOC group only in the standby current of 450.
                case DeviceType.StageWithMOC:
                    foreach (DeviceAxisViewModel vm in _DeviceAxes)
                    {
                        vm.UStep = 1600;
                        vm.RunCurrent = 545;
                        vm.StandbyCurrent = 450;
                    }

                    foreach (DeviceProfileSettingsViewModel vm in _DeviceProfiles)
                    {
                        vm.TopSpeed = 2300;
                        vm.Acceleration = 19500;
                    }
                    break;
                // Axes 0 and 1 get a different UStep from axis 2, and axes beyond 2 keep their
                // UStep while still getting the shared currents below.
                case DeviceType.UMIStep:
                    _DeviceAxes[0].UStep = 2540;
                    _DeviceAxes[1].UStep = 2540;
                    _DeviceAxes[2].UStep = 2000;

                    foreach (DeviceAxisViewModel vm in _DeviceAxes)
                    {
                        vm.RunCurrent = 460;
                        vm.StandbyCurrent = 330;
                    }

                    foreach (DeviceProfileSettingsViewModel vm in _DeviceProfiles)
                    {
                        vm.TopSpeed = 4500;
                        vm.Acceleration = 19500;
                    }
                    break;
                // Sub type sets axes 0 and 1, then axis 2 is set here. Example with sub type UMX:
                // axes 0 and 1 get UStep 1600, run 330, standby 235; axis 2 gets 1600, 460, 330;
                // every profile gets 2300 and 19500. Axes above 2 are untouched.
                case DeviceType.MSS:
                    this.SetSubTypeDefaults();

                    _DeviceAxes[2].UStep = 1600;
                    _DeviceAxes[2].RunCurrent = 460;
                    _DeviceAxes[2].StandbyCurrent = 330;

                    foreach (DeviceProfileSettingsViewModel vm in _DeviceProfiles)
                    {
                        vm.TopSpeed = 2300;
                        vm.Acceleration = 19500;
                    }

                    break;
                // Same pattern as MSS, with different values for axis 2.
                case DeviceType.BridgeCore2:
                    this.SetSubTypeDefaults();

                    _DeviceAxes[2].UStep = 1200;
                    _DeviceAxes[2].RunCurrent = 624;
                    _DeviceAxes[2].StandbyCurrent = 450;

                    foreach (DeviceProfileSettingsViewModel vm in _DeviceProfiles)
                    {
                        vm.TopSpeed = 2300;
                        vm.Acceleration = 19500;
                    }


                    break;
                case DeviceType.UMIIMM:
                case DeviceType.HiPrecisionStage:
                    _DeviceAxes[0].UStep = 2540;
                    _DeviceAxes[1].UStep = 2540;
                    _DeviceAxes[2].UStep = 1600;

                    foreach (DeviceAxisViewModel vm in _DeviceAxes)
                    {
                        vm.RunCurrent = 460;
                        vm.StandbyCurrent = 330;
                    }

                    foreach (DeviceProfileSettingsViewModel vm in _DeviceProfiles)
                    {
                        vm.TopSpeed = 2300;
                        vm.Acceleration = 19500;
                    }
                    break;
                // Sets axes 2, 5 and 6, so this branch needs at least seven axis entries; profile
                // 2 is overridden after the loop with its own speed and acceleration.
                case DeviceType.SliceScope:
                case DeviceType.SliceScopePPM:
                    this.SetSubTypeDefaults();

                    _DeviceAxes[2].UStep = 1600;
                    _DeviceAxes[2].RunCurrent = 624;
                    _DeviceAxes[2].StandbyCurrent = 450;

                    _DeviceAxes[5].RunCurrent = 624;
                    _DeviceAxes[5].StandbyCurrent = 450;

                    _DeviceAxes[6].RunCurrent = 624;
                    _DeviceAxes[6].StandbyCurrent = 450;



                    foreach (DeviceProfileSettingsViewModel vm in _DeviceProfiles)
                    {
                        vm.TopSpeed = 2300;
                        vm.Acceleration = 19500;
                    }
                    _DeviceProfiles[2].TopSpeed = 800;
                    _DeviceProfiles[2].Acceleration = 8000;

                    this.ObjectiveSlowSpeed = 5000;
                    this.ObjectiveSlowDistance = 20000;

                    // Fixed English labels, set only for the SliceScope types.
                    Filter1Description = "Fluorescent 1";
                    Filter2Description = "Fluorescent 2";
                    Filter3Description = "Fluorescent 3";
                    break;
            }

            // Replaces any custom description with the type's display string, so a type change
            // after loading always ends with the default description.
            this.Description = GetTypeString(this.DeviceType);

            // Runs for every type, including those with no case above.
            foreach (DeviceAxisViewModel vm in _DeviceAxes)
            {
                vm.ReverseUnits = false;
            }
        }

        /// <summary>
        /// Sets only axes 0 and 1 from the sub type, so it needs at least two axis entries. Runs
        /// from Defaults for MSS, BridgeCore2 and the SliceScope types, and after loading on every
        /// accepted sub type index change, whatever the main type is.
        /// </summary>
        private void SetSubTypeDefaults()
        {
            switch (this.DeviceSubType)
            {
                case DeviceType.UMX:
                    _DeviceAxes[0].UStep = 1600;
                    _DeviceAxes[1].UStep = 1600;

                    _DeviceAxes[0].RunCurrent = 330;
                    _DeviceAxes[1].RunCurrent = 330;

                    _DeviceAxes[0].StandbyCurrent = 235;
                    _DeviceAxes[1].StandbyCurrent = 235;
                    break;
                case DeviceType.UMIStep:
                case DeviceType.MSS:
                case DeviceType.HiPrecisionStage:
                case DeviceType.BridgeCore2:
                    _DeviceAxes[0].UStep = 2540;
                    _DeviceAxes[1].UStep = 2540;

                    _DeviceAxes[0].RunCurrent = 460;
                    _DeviceAxes[1].RunCurrent = 460;

                    _DeviceAxes[0].StandbyCurrent = 330;
                    _DeviceAxes[1].StandbyCurrent = 330;
                    break;
                case DeviceType.Micromanipulator:
                case DeviceType.MicromanipulatorWith4AxisControl:
                case DeviceType.UMIStepWithMOC:
                    _DeviceAxes[0].UStep = 2000;
                    _DeviceAxes[1].UStep = 2000;

                    _DeviceAxes[0].RunCurrent = 460;
                    _DeviceAxes[1].RunCurrent = 460;

                    _DeviceAxes[0].StandbyCurrent = 330;
                    _DeviceAxes[1].StandbyCurrent = 330;
                    break;
            }
        }

        /// <summary>
        /// Derives feature flags, AxesUsed, profile axis assignments, axis visibility and axis
        /// types from DeviceType, and for MSS, UMIIMM and BridgeCore2 also from HasMOC. Every
        /// profile is unassigned and every axis hidden first, so only entries named in the matching
        /// case end up assigned or visible; axis types and virtual settings not named keep their
        /// previous values.
        /// </summary>
        private void UpdateDeviceTypeLinkedValues()
        {
            // Skips everything while fewer than three profiles exist, as before loading or without
            // a device, because the cases index profiles 0 to 2.
            if (_DeviceProfiles.Count < 3)
            {
                return;
            }

            foreach (DeviceProfileSettingsViewModel vm in this.DeviceProfiles)
            {
                vm.AxisAssignment = AxisFlags.None;
            }
            foreach (DeviceAxisViewModel vm in this.DeviceAxes)
            {
                vm.Visible = false;
            }
            this.RaisePropertyChanged("HasMOCValid");

            //Select the right pre-defined configuration number based on current type selected
            switch (this.DeviceType)
            {
                // Leaves all axes hidden and all profiles unassigned.
                case DeviceType.Device_None:
                    this.HasObjective = false;
                    this.IsPatchScope = false;
                    this.HasAngle = false;
                    this.AxesUsed = AxisFlags.None;
                    break;

                case DeviceType.PatchStar:
                case DeviceType.Micromanipulator:
                case DeviceType.MicromanipulatorWith4AxisControl:
                case DeviceType.MOCFourAxis:
                case DeviceType.UMX:
                case DeviceType.Stage:
                case DeviceType.UMIStep:
                case DeviceType.UMIStepWithMOC:
                case DeviceType.HiPrecisionStage:
                case DeviceType.HiPrecisionStageWithOptics:
                case DeviceType.SliceScopeWithMOC:
                case DeviceType.Octopus:
                    this.HasObjective = false;
                    this.IsPatchScope = false;
                    this.HasAngle = false;
                    this.AxesUsed = AxisFlags.X | AxisFlags.Y | AxisFlags.Z;

                    DeviceProfiles[0].AxisAssignment = AxisFlags.X | AxisFlags.Y;
                    DeviceProfiles[1].AxisAssignment = AxisFlags.Z;

                    DeviceAxes[0].Visible = true;
                    DeviceAxes[1].Visible = true;
                    DeviceAxes[2].Visible = true;
                    DeviceAxes[0].AxisType = AxisType.Normal;
                    DeviceAxes[1].AxisType = AxisType.Normal;
                    DeviceAxes[2].AxisType = AxisType.Normal;
                    break;
                case DeviceType.MSS:
                case DeviceType.UMIIMM:
                case DeviceType.BridgeCore2:
                    this.HasObjective = true;
                    this.IsPatchScope = false;
                    this.HasAngle = false;

                    // Example: MSS with HasMOC true gives X, Y, Z, C and O; with false, X, Y, Z
                    // and C. Axes 0, 1, 2 and 4 are shown and axis 3 stays hidden.
                    if (this.HasMOC)
                    {
                        this.AxesUsed = AxisFlags.X | AxisFlags.Y | AxisFlags.Z | AxisFlags.C | AxisFlags.O;
                    }
                    else
                    {
                        this.AxesUsed = AxisFlags.X | AxisFlags.Y | AxisFlags.Z | AxisFlags.C;
                    }

                    DeviceProfiles[0].AxisAssignment = AxisFlags.X | AxisFlags.Y;
                    DeviceProfiles[1].AxisAssignment = AxisFlags.Z;
                    DeviceProfiles[2].AxisAssignment = AxisFlags.C;

                    DeviceAxes[0].Visible = true;
                    DeviceAxes[1].Visible = true;
                    DeviceAxes[2].Visible = true;
                    DeviceAxes[4].Visible = true;

                    DeviceAxes[0].AxisType = AxisType.Normal;
                    DeviceAxes[1].AxisType = AxisType.Normal;
                    DeviceAxes[2].AxisType = AxisType.Normal;
                    DeviceAxes[4].AxisType = AxisType.Normal;
                    break;

                // Axis 3 becomes a virtual axis from X and Z with A as its angle source but stays
                // hidden; one profile drives X, Y and Z.
                case DeviceType.MOC:
                case DeviceType.StageWithMOC:
                case DeviceType.FineZ:
                    this.HasObjective = false;
                    this.IsPatchScope = false;
                    this.HasAngle = true;
                    this.AxesUsed = AxisFlags.X | AxisFlags.Y | AxisFlags.Z | AxisFlags.A;

                    DeviceProfiles[0].AxisAssignment = AxisFlags.X | AxisFlags.Y | AxisFlags.Z;

                    DeviceAxes[0].Visible = true;
                    DeviceAxes[1].Visible = true;
                    DeviceAxes[2].Visible = true;
                    DeviceAxes[0].AxisType = AxisType.Normal;
                    DeviceAxes[1].AxisType = AxisType.Normal;
                    DeviceAxes[2].AxisType = AxisType.Normal;
                    DeviceAxes[3].AxisType = AxisType.Virtual;

                    DeviceAxes[3].VirtualComponent1 = Axis.X;
                    DeviceAxes[3].VirtualComponent2 = Axis.Z;
                    DeviceAxes[3].VirtualAngleSource = Axis.A;
                    break;
                // Axis 0 becomes a VirtualCos axis and axis 2 a PartialSin axis, both with Z as
                // angle source; axis 3 is reset to Normal but stays hidden.
                case DeviceType.BridgeCore1:
                case DeviceType.BridgeCore3:
                    this.HasObjective = false;
                    this.IsPatchScope = false;
                    this.HasAngle = true;
                    this.AxesUsed = AxisFlags.X | AxisFlags.Y | AxisFlags.Z | AxisFlags.A;
                    DeviceProfiles[0].AxisAssignment = AxisFlags.X | AxisFlags.Y | AxisFlags.A;

                    DeviceAxes[0].Visible = true;
                    DeviceAxes[1].Visible = true;
                    DeviceAxes[2].Visible = true;

                    DeviceAxes[0].AxisType = AxisType.VirtualCos;
                    DeviceAxes[0].VirtualComponent1 = Axis.A;
                    DeviceAxes[0].VirtualAngleSource = Axis.Z;

                    DeviceAxes[1].AxisType = AxisType.Normal;

                    DeviceAxes[2].AxisType = AxisType.PartialSin;
                    DeviceAxes[2].VirtualComponent1 = Axis.A;
                    DeviceAxes[2].VirtualComponent2 = Axis.X;
                    DeviceAxes[2].VirtualAngleSource = Axis.Z;

                    DeviceAxes[3].AxisType = AxisType.Normal;
                    break;
                // Axes 5 and 6 are shown, but only axis 6 has its type forced to Normal, so axis 5
                // keeps its loaded type.
                case DeviceType.SliceScope:
                case DeviceType.SliceScopePPM:
                    this.HasObjective = true;
                    this.IsPatchScope = true;
                    this.HasAngle = true;

                    this.AxesUsed = AxisFlags.X | AxisFlags.Y | AxisFlags.Z | AxisFlags.O | AxisFlags.F;

                    DeviceProfiles[0].AxisAssignment = AxisFlags.X | AxisFlags.Y;
                    DeviceProfiles[1].AxisAssignment = AxisFlags.Z;
                    DeviceProfiles[2].AxisAssignment = AxisFlags.F;

                    DeviceAxes[0].Visible = true;
                    DeviceAxes[1].Visible = true;
                    DeviceAxes[2].Visible = true;
                    DeviceAxes[6].Visible = true;
                    DeviceAxes[5].Visible = true;

                    DeviceAxes[0].AxisType = AxisType.Normal;
                    DeviceAxes[1].AxisType = AxisType.Normal;
                    DeviceAxes[2].AxisType = AxisType.Normal;
                    DeviceAxes[6].AxisType = AxisType.Normal;

                    break;
            }
        }

        /// <summary>
        /// The search has no break, but each type appears once in the list, so at most one index is
        /// selected.
        /// </summary>
        private void SetDeviceType(DeviceType type)
        {
            for (int i = 0; i < DeviceTypeList.Length; i++)
            {
                if (DeviceTypeList[i].Value == type)
                {
                    SetDeviceTypeSelectedIndex(i);
                }
            }
        }

        /// <summary>
        /// Ignores the current index and anything outside 0 to length minus 1. On a real change it
        /// rewrites a default description, stores the type, derives linked values, notifies the
        /// rack and raises DeviceType and DeviceSubTypeValid; after loading, Defaults then runs on
        /// every index change.
        /// </summary>
        private void SetDeviceTypeSelectedIndex(int index)
        {
            if (_DeviceTypeSelectedIndex != index && index < DeviceTypeList.Length && index >= 0)
            {
                _DeviceTypeSelectedIndex = index;
                this.RaisePropertyChanged("DeviceTypeSelectedIndex");

                DeviceType value = _DeviceTypeList[_DeviceTypeSelectedIndex].Value;
                if (value != _DeviceType)
                {
                    // Example: type MOC with a description equal to MOC's display string in any
                    // case; switching to Stage replaces it with Stage's string, while a
                    // user-written description is kept until Defaults below runs after loading.
                    if (this.Description.ToLower().Equals(this.GetTypeString(_DeviceType).ToLower()))
                    {
                        this.Description = GetTypeString(value);
                    }

                    // Stored before the linked values are derived, because
                    // UpdateDeviceTypeLinkedValues reads DeviceType.
                    _DeviceType = value;

                    UpdateDeviceTypeLinkedValues();

                    if (_Motion8Device != null)
                    {
                        _RackViewModel?.ChildDeviceTypeChanged(_Motion8Device.Device, _DeviceType, _HasMOC);
                    }

                    this.RaisePropertyChanged("DeviceType");
                    this.RaisePropertyChanged("DeviceSubTypeValid");
                }

                // Loading sets the index while _Loaded is false, so the values read from the
                // device are not replaced by defaults.
                if (_Loaded)
                {
                    Defaults();
                }
            }
        }

        /// <summary>
        /// A type missing from the sub type list leaves the selection unchanged.
        /// </summary>
        private void SetDeviceSubType(DeviceType type)
        {
            for (int i = 0; i < DeviceSubTypeList.Length; i++)
            {
                if (DeviceSubTypeList[i].Value == type)
                {
                    this.SetDeviceSubTypeSelectedIndex(i);
                }
            }
        }

        /// <summary>
        /// Same range and same-index checks as the type selector; after loading every accepted
        /// change resets axes 0 and 1 through SetSubTypeDefaults. The sub type does not touch
        /// linked values or the rack.
        /// </summary>
        private void SetDeviceSubTypeSelectedIndex(int index)
        {
            if (_DeviceSubTypeSelectedIndex != index && index < DeviceSubTypeList.Length && index >= 0)
            {
                _DeviceSubTypeSelectedIndex = index;
                this.RaisePropertyChanged("DeviceSubTypeSelectedIndex");

                DeviceType value = _DeviceSubTypeList[_DeviceSubTypeSelectedIndex].Value;
                if (value != _DeviceSubType)
                {
                    _DeviceSubType = value;
                    this.RaisePropertyChanged("DeviceSubType");
                }

                if (_Loaded)
                {
                    this.SetSubTypeDefaults();
                }
            }
        }

        /// <summary>
        /// Converts with the invariant culture and falls back to a dash when the converter returns
        /// null, so callers get a non-null string.
        /// </summary>
        private string GetTypeString(DeviceType type)
        {
            return (string)_DeviceTypeStringConverter.Convert(type, typeof(string), null, System.Globalization.CultureInfo.InvariantCulture) ?? "-";
        }

        /// <summary>
        /// Builds a display pair for the type lists from the converter's string and the enum value.
        /// </summary>
        private StringValuePair<DeviceType> GetFromType(DeviceType type)
        {
            return new StringValuePair<DeviceType>(this.GetTypeString(type), type);
        }

        /// <summary>
        /// Selects the list entry holding the map; a map missing from PplMapList leaves both map
        /// and index unchanged.
        /// </summary>
        private void SetPplMap(PplMap map)
        {
            for (int i = 0; i < this.PplMapList.Length; i++)
            {
                if (PplMapList[i].Value == map)
                {
                    this.SetPplMapSelectedIndex(i);
                }
            }
        }

        /// <summary>
        /// Same search as SetPplMap, over PpeMapList.
        /// </summary>
        private void SetPpeMap(PplMap map)
        {
            for (int i = 0; i < this.PpeMapList.Length; i++)
            {
                if (PpeMapList[i].Value == map)
                {
                    this.SetPpeMapSelectedIndex(i);
                }
            }
        }

        /// <summary>
        /// The index is stored and raised first; PplMap is changed and raised only when the
        /// selected entry's value differs.
        /// </summary>
        private void SetPplMapSelectedIndex(int index)
        {
            if (_PplMapSelectedIndex != index && index < this.PplMapList.Length && index >= 0)
            {
                _PplMapSelectedIndex = index;
                this.RaisePropertyChanged("PplMapSelectedIndex");

                PplMap value = _PplMapList[_PplMapSelectedIndex].Value;
                if (value != _PplMap)
                {
                    _PplMap = value;
                    this.RaisePropertyChanged("PplMap");
                }
            }
        }

        /// <summary>
        /// Same index-first update as SetPplMapSelectedIndex, for the Ppe map.
        /// </summary>
        private void SetPpeMapSelectedIndex(int index)
        {
            if (_PpeMapSelectedIndex != index && index < this.PpeMapList.Length && index >= 0)
            {
                _PpeMapSelectedIndex = index;
                this.RaisePropertyChanged("PpeMapSelectedIndex");

                PplMap value = _PpeMapList[_PpeMapSelectedIndex].Value;
                if (value != _PpeMap)
                {
                    _PpeMap = value;
                    this.RaisePropertyChanged("PpeMap");
                }
            }
        }

        /// <summary>
        /// Leads the user through modal dialogs over the settings window: after confirmation, and
        /// for StageWithMOC one extra step, it records the zero angle with CalibrateAngle(), then
        /// +90 and -90 degrees. Any answer other than the expected button, including the negative
        /// result from closing a dialog, stops the chain; calibration calls already made stay in
        /// effect.
        /// </summary>
        private async void AngleCalibrationCommandMethod()
        {
            if (_Motion8Device == null)
                return;

            // One value serves both the positive and negative calibration points and is formatted
            // into their prompts.
            int angleDeg = 90;

            var parameters = new AlertDialogBuilderParams
            {
                ContentHeader = DynamicResource.GetString("DeviceSettingsVM_AngleCalibrationHeader"),
                SupportingText = DynamicResource.GetString("DeviceSettingsVM_AngleCalibrationAreYouSure"),
                StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                NegativeResult = new DialogResult("no"),
                Borderless = true,
                Width = 500,
                DialogButtons = new DialogButton[]
                    {
                        new DialogButton {Content = DynamicResource.GetString("Yes"),  Result = "yes"},
                        new DialogButton {Content = DynamicResource.GetString("No"),  Result = "no"}
                    }
            };

            var result = await DialogHelper.CreateAlertDialog(parameters).ShowDialog(GlobalWindows.SettingsWindow);
            if (result.GetResult == "yes")
            {
                // Only StageWithMOC gets this extra prompt; cancelling it ends the procedure
                // before any device call.
                if(this.DeviceType == DeviceType.StageWithMOC)
                {
                    parameters = new AlertDialogBuilderParams
                    {
                        ContentHeader = DynamicResource.GetString("DeviceSettingsVM_AngleCalibrationHeader"),
                        SupportingText = DynamicResource.GetString("DeviceSettingsVM_FocusCalibrationBracket"),
                        StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                        NegativeResult = new DialogResult("cancel"),
                        Borderless = true,
                        Width = 500,
                        DialogButtons = new DialogButton[]
                            {
                                new DialogButton {Content = DynamicResource.GetString("CANCEL"),  Result = "cancel"},
                                new DialogButton {Content = DynamicResource.GetString("Next"),  Result = "next"}
                            }
                    };

                    result = await DialogHelper.CreateAlertDialog(parameters).ShowDialog(GlobalWindows.SettingsWindow);
                    if (result.GetResult != "next")
                    {
                        return;
                    }
                }

                parameters = new AlertDialogBuilderParams
                {
                    ContentHeader = DynamicResource.GetString("DeviceSettingsVM_AngleCalibrationHeader"),
                    SupportingText = DynamicResource.GetString("DeviceSettingsVM_AngleCalibrationRotateZero"),
                    StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                    NegativeResult = new DialogResult("cancel"),
                    Borderless = true,
                    Width = 500,
                    DialogButtons = new DialogButton[]
                        {
                            new DialogButton {Content = DynamicResource.GetString("CANCEL"),  Result = "cancel"},
                            new DialogButton {Content = DynamicResource.GetString("Next"),  Result = "next"}
                        }
                };

                result = await DialogHelper.CreateAlertDialog(parameters).ShowDialog(GlobalWindows.SettingsWindow);
                if (result.GetResult == "next")
                {
                    // Called without an angle once the user confirms the zero position; the next
                    // steps pass +90 and then -90.
                    _Motion8Device.CalibrateAngle();

                    parameters = new AlertDialogBuilderParams
                    {
                        ContentHeader = DynamicResource.GetString("DeviceSettingsVM_AngleCalibrationHeader"),
                        SupportingText = string.Format(DynamicResource.GetString("DeviceSettingsVM_AngleCalibrationRotateTo"), angleDeg),
                        StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                        NegativeResult = new DialogResult("cancel"),
                        Borderless = true,
                        Width = 500,
                        DialogButtons = new DialogButton[]
                            {
                                new DialogButton {Content = DynamicResource.GetString("CANCEL"),  Result = "cancel"},
                                new DialogButton {Content = DynamicResource.GetString("Next"),  Result = "next"}
                            }
                    };

                    result = await DialogHelper.CreateAlertDialog(parameters).ShowDialog(GlobalWindows.SettingsWindow);
                    if (result.GetResult == "next")
                    {
                        _Motion8Device.CalibrateAngle(angleDeg);

                        parameters = new AlertDialogBuilderParams
                        {
                            ContentHeader = DynamicResource.GetString("DeviceSettingsVM_AngleCalibrationHeader"),
                            SupportingText = string.Format(DynamicResource.GetString("DeviceSettingsVM_AngleCalibrationRotateTo"), -angleDeg),
                            StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                            NegativeResult = new DialogResult("cancel"),
                            Borderless = true,
                            Width = 500,
                            DialogButtons = new DialogButton[]
                                {
                                new DialogButton {Content = DynamicResource.GetString("CANCEL"),  Result = "cancel"},
                                new DialogButton {Content = DynamicResource.GetString("Next"),  Result = "next"}
                                }
                        };

                        result = await DialogHelper.CreateAlertDialog(parameters).ShowDialog(GlobalWindows.SettingsWindow);
                        if (result.GetResult == "next")
                        {
                            _Motion8Device.CalibrateAngle(-angleDeg);

                            parameters = new AlertDialogBuilderParams
                            {
                                ContentHeader = DynamicResource.GetString("DeviceSettingsVM_AngleCalibrationHeader"),
                                SupportingText = DynamicResource.GetString("DeviceSettingsVM_AngleCalibrationSuccessful"),
                                StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                                NegativeResult = new DialogResult("cancel"),
                                Borderless = true,
                                Width = 500,
                                DialogButtons = new DialogButton[]
                                    {
                                        new DialogButton {Content = DynamicResource.GetString("CANCEL"),  Result = "cancel"},
                                        new DialogButton {Content = DynamicResource.GetString("OK"),  Result = "ok"}
                                    }
                            };

                            // The result of this last dialog is not checked; either button just
                            // closes it.
                            await DialogHelper.CreateAlertDialog(parameters).ShowDialog(GlobalWindows.SettingsWindow);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Measures objective displacement as the difference of two Z readings. After each
        /// confirmation it waits half a second, then reads the Z position in microns. The result
        /// goes only into ObjectiveDisplacementDistance, so Apply must run to write it to the
        /// device.
        /// </summary>
        private async void FocusDisplacementCalibrationCommandMethod()
        {
            if (_Motion8Device == null)
                return;

            var parameters = new AlertDialogBuilderParams
            {
                ContentHeader = DynamicResource.GetString("DeviceSettingsVM_FocusCalibrationHeader"),
                SupportingText = DynamicResource.GetString("DeviceSettingsVM_FocusCalibrationStep1"),
                StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                NegativeResult = new DialogResult("cancel"),
                Borderless = true,
                DialogButtons = new DialogButton[]
                    {
                    new DialogButton {Content = DynamicResource.GetString("CANCEL"),  Result = "cancel"},
                    new DialogButton {Content = DynamicResource.GetString("Next"),  Result = "next"}
                    }
            };

            var result = await DialogHelper.CreateAlertDialog(parameters).ShowDialog(GlobalWindows.SettingsWindow);
            if (result.GetResult == "next")
            {
                // Blocks the current thread for 500 ms before reading Z; a null Z reading ends the
                // procedure without any message.
                System.Threading.Thread.Sleep(500);

                if (_Motion8Device.DroData.Z != null)
                {
                    double rearRef = _Motion8Device.DroData.Z.PositionMicrons;

                    parameters = new AlertDialogBuilderParams
                    {
                        ContentHeader = DynamicResource.GetString("DeviceSettingsVM_FocusCalibrationHeader"),
                        SupportingText = DynamicResource.GetString("DeviceSettingsVM_FocusCalibrationStep2"),
                        StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                        NegativeResult = new DialogResult("cancel"),
                        Borderless = true,
                        DialogButtons = new DialogButton[]
                            {
                            new DialogButton {Content = DynamicResource.GetString("CANCEL"),  Result = "cancel"},
                            new DialogButton {Content = DynamicResource.GetString("Finish"),  Result = "finish"}
                            }
                    };

                    result = await DialogHelper.CreateAlertDialog(parameters).ShowDialog(GlobalWindows.SettingsWindow);
                    if (result.GetResult == "finish")
                    {
                        System.Threading.Thread.Sleep(500);

                        if (_Motion8Device.DroData.Z != null)
                        {
                            double frontRef = _Motion8Device.DroData.Z.PositionMicrons;
                            // Example: rear reading 1500 and front reading 400 microns give 1100
                            // microns, stored in raw units by the setter; a front reading above
                            // the rear one gives a negative value.
                            this.ObjectiveDisplacementDistance = rearRef - frontRef;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raises both Message and HasMessage, because HasMessage is computed from the field and
        /// has no notification of its own.
        /// </summary>
        private void SetMessage(string message)
        {
            _Message = message;

            this.RaisePropertyChanged("Message");
            this.RaisePropertyChanged("HasMessage");
        }
    }
}
