/*
 * Backs a settings page for a Motion2 device. The device constructor reads one settings snapshot
 * into bindable properties, the user edits them, and Apply sends back mostly what differs from
 * that snapshot, on a background task. Most setters raise change notifications through ReactiveUI.
 * The type, sub-type and axis-map selectors keep an index into a fixed display list in step with
 * the enum value it stands for. Choosing a device type updates the linked capability flags and,
 * once loading has set _Loaded, resets many values through Defaults; choosing a sub-type resets
 * the X and Y values through SetSubTypeDefaults. Four calibration commands lead the user through
 * Material dialogs and call the device's calibration methods step by step, most of them stopping
 * when a step is cancelled.
 */
using Avalonia;
using ReactiveUI;
using Obvavia.LinLab3.Converters;
using Obvavia.LinLab3.Util;
using Obvavia.Motion2;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;
using System;
using System.ComponentModel;
using Avalonia.Controls;
using System.Globalization;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Material.Dialog;
using Material.Dialog.Icons;
using Material.Icons;
using Serilog;

namespace Obvavia.LinLab3.ViewModels
{
    /// <summary>
    /// Settings page for a Motion2 device. Values are loaded once, edited here and written back by
    /// Apply.
    /// </summary>
    public class M2SettingsViewModel : SettingsViewModelBase
    {
        /// <summary>
        /// Null when the page is built with the parameterless constructor. Every method that talks
        /// to the device checks it first and then returns or does nothing, so the page can be shown
        /// without a device.
        /// </summary>
        private Motion2Device _Device;
        /// <summary>
        /// Snapshot from GetSettings, assigned only in LoadValuesFromDevice. ApplyInternal compares
        /// each property against it, so every Apply measures change from the values read at load,
        /// not from what an earlier Apply sent.
        /// </summary>
        private M2DeviceSettings _Settings;

        /// <summary>
        /// Edited name of the device. The type selector may replace it when it still equals the old
        /// type's display name.
        /// </summary>
        private string _Description;
        private DeviceType _DeviceType;
        /// <summary>
        /// Position in _DeviceTypeList, kept in step with _DeviceType by
        /// SetDeviceTypeSelectedIndex. It is -1 until a type in the list is chosen.
        /// </summary>
        private int _DeviceTypeSelectedIndex;
        /// <summary>
        /// Display-name and type pairs, built once in the constructor with names from
        /// GetTypeString. Its 17 entries hold distinct types, so at most one index matches a given
        /// type.
        /// </summary>
        private StringValuePair<DeviceType>[] _DeviceTypeList;
        
        /// <summary>
        /// Selected sub-type. SetSubTypeDefaults reads it to choose the X and Y step sizes and
        /// currents.
        /// </summary>
        private DeviceType _DeviceSubType;
        private int _DeviceSubTypeSelectedIndex;
        /// <summary>
        /// Six sub-types, each of which has a matching case in SetSubTypeDefaults.
        /// </summary>
        private StringValuePair<DeviceType>[] _DeviceSubTypeList;

        /// <summary>
        /// Motion limits for the X/Y and Z axes. ApplyInternal sends TopSpeed, Acceleration and
        /// TopSpeedZ to both the motion setter and the joystick setter, and sends AccelerationZ to
        /// the motion setter only.
        /// </summary>
        private double _TopSpeed;
        private double _Acceleration;
        private double _TopSpeedZ;
        private double _AccelerationZ;
        
        /// <summary>
        /// Set only at the end of ApplyInternal, from the task that Apply starts. It reports
        /// whether the type change involved a type for which PPLResetTypes is true.
        /// </summary>
        private bool _ResetPPL;

        /// <summary>
        /// Selected axis mapping. It changes only through SetPplMapSelectedIndex, together with
        /// _PplMapSelectedIndex.
        /// </summary>
        private PplMap _PplMap;
        /// <summary>
        /// Starts at 0 rather than -1, so the first list entry counts as already selected.
        /// </summary>
        private int _PplMapSelectedIndex;
        private StringValuePair<PplMap>[] _PplMapList;
        /// <summary>
        /// ApplyInternal reads this through the field, not the property. Loading also writes the
        /// field directly, while Defaults goes through the property.
        /// </summary>
        private bool _ReverseMultiUseWheel;
        private bool _ControlReverseX;
        private bool _ControlReverseY;
        private bool _ControlReverseZ;
        /// <summary>
        /// Joystick speed factors. The slow one is sent with SetJSSpeed and the fast one with
        /// SetJSpeed. Defaults gives the fast one 80 for every type and sets the slow one to 0.5 or
        /// 0.1 for each listed type.
        /// </summary>
        private double _ControlSlowScale;
        private double _ControlFastScale;
        /// <summary>
        /// Deadzone and the two joystick scales. The two scales travel together as one
        /// M2JoystickScales value.
        /// </summary>
        private double _JoystickDeadzone;
        private double _JoystickNormalScale;
        private double _JoystickPressedScale;
        /// <summary>
        /// Filled from the device at load, and only when the snapshot has ControlSettings.
        /// ApplyInternal sends nothing for it.
        /// </summary>
        private bool _PplIsJoystick;

        /// <summary>
        /// Capability flags derived from DeviceType by UpdateDeviceTypeLinkedValues. They are not
        /// sent to the device.
        /// </summary>
        private bool _HasApproach;
        private bool _CanHaveZFocus;
        private bool _HasObjective;
        /// <summary>
        /// Objective change settings. The speed is kept as given. The two distances are ints in raw
        /// device units behind micron properties, and ApplyInternal sends those raw ints.
        /// </summary>
        private double _ObjectiveSpeed;
        private int _ObjectiveLiftDistance;
        private int _ObjectiveDisplacementDistance;
        /// <summary>
        /// Objective names. The rear one pairs with Description1 and SetObjective1Description, and
        /// the front one with Description2 and SetObjective2Description.
        /// </summary>
        private string _ObjectiveFrontDescription;
        private string _ObjectiveRearDescription;
        /// <summary>
        /// Per-axis direction flags, sent with SetRDX to SetRDA. They are separate from the
        /// ControlReverse flags, which are sent with SetRX to SetRZ.
        /// </summary>
        private bool _ReverseX;
        private bool _ReverseY;
        private bool _ReverseZ;
        private bool _ReverseA;

        /// <summary>
        /// Run and standby currents per axis. ApplyInternal sends each axis as one M2Currents pair
        /// whenever either value of the pair differs from the snapshot.
        /// </summary>
        private ushort _XRun;
        private ushort _XStandby;
        private ushort _YRun;
        private ushort _YStandby;
        private ushort _ZRun;
        private ushort _ZStandby;
        private ushort _ARun;
        private ushort _AStandby;

        /// <summary>
        /// Per-axis step sizes. Defaults writes them as the whole-number results of factors such as
        /// 1.6 * 1000 = 1600 or 2.54 * 1000 = 2540.
        /// </summary>
        private ushort _XUStep;
        private ushort _YUStep;
        private ushort _ZUStep;
        private ushort _AUStep;

        /// <summary>
        /// Per-axis scales. They are only read at load and written back; neither Defaults nor
        /// SetSubTypeDefaults assigns them.
        /// </summary>
        private ushort _XScale;
        private ushort _YScale;
        private ushort _ZScale;
        private ushort _AScale;

        /// <summary>
        /// Turns a DeviceType into its display string. The string is used for the lists, for the
        /// Description that Defaults writes and for the rename check on a type change.
        /// </summary>
        private TypeDynamicResourceStringConverter _DeviceTypeStringConverter;

        /// <summary>
        /// Separates loading from editing. While it is false, type and sub-type changes only update
        /// the selection, the linked flags and possibly Description. Once it is true, they also
        /// rewrite values through Defaults or SetSubTypeDefaults.
        /// </summary>
        private bool _Loaded;
        
        /// <summary>
        /// Builds the selection lists and commands without touching any device.
        /// </summary>
        public M2SettingsViewModel() : base ()
        {
            // Stays false for a page built without a device, because only LoadValuesFromDevice
            // sets it to true.
            _Loaded = false;
            // Starting at -1 lets the first assignment, including index 0, count as a change.
            _DeviceTypeSelectedIndex = -1;
            _DeviceSubTypeSelectedIndex = -1;

            // Kept non-null so the ToLower comparison in SetDeviceTypeSelectedIndex can always
            // run.
            _Description = "";

            // Replaced at load only when the snapshot has ObjectiveSettings. Otherwise they stay
            // empty until Defaults runs.
            _ObjectiveRearDescription = "";
            _ObjectiveFrontDescription = "";

            // Must be created before the lists below. GetFromType calls GetTypeString, which uses
            // this converter, so building the lists first would dereference a null field.
            _DeviceTypeStringConverter = new TypeDynamicResourceStringConverter();

            // DeviceTypeSelectedIndex is a position in this array, not an enum value, so
            // reordering it changes which index maps to which type.
            _DeviceTypeList = new []
            {
                GetFromType(DeviceType.Micro),
                GetFromType(DeviceType.Mini),
                GetFromType(DeviceType.Midi),
                GetFromType(DeviceType.MicroStar),
                GetFromType(DeviceType.SemiMicro),
                GetFromType(DeviceType.MethodPro),
                GetFromType(DeviceType.MethodPro2),
                GetFromType(DeviceType.MethodPro5),
                GetFromType(DeviceType.MethodPro7),
                GetFromType(DeviceType.METHOD),
                GetFromType(DeviceType.MetaMethod20),
                GetFromType(DeviceType.METAMETHOD2),
                GetFromType(DeviceType.PROScan),
                GetFromType(DeviceType.MethodLive),
                GetFromType(DeviceType.SETScan),
                GetFromType(DeviceType.TrueMobile),
                GetFromType(DeviceType.MethodLZ)
            };
            // Micro and SETScan have cases in SetSubTypeDefaults but are not offered here. They
            // can still arrive by assigning DeviceSubType, and the selection index then stays
            // where it was.
            _DeviceSubTypeList = new []
            {
                GetFromType(DeviceType.MethodPro7),
                GetFromType(DeviceType.Mini),
                GetFromType(DeviceType.MicroStar),
                GetFromType(DeviceType.MethodPro2),
                GetFromType(DeviceType.MethodPro5),
                GetFromType(DeviceType.MetaMethod20),
            };

            // Only the order here decides the index. The device receives the enum value.
            _PplMapList = new[]
            {
                new StringValuePair<PplMap>("XYZ", PplMap.XYZ),
                new StringValuePair<PplMap>("XZY", PplMap.XZY),
                new StringValuePair<PplMap>("YXZ", PplMap.YXZ),
                new StringValuePair<PplMap>("ZXY", PplMap.ZXY),
                new StringValuePair<PplMap>("YZX", PplMap.YZX),
                new StringValuePair<PplMap>("ZYX", PplMap.ZYX),
            };

            // ReactiveCommand.Create takes these async void methods as plain actions, so each
            // command finishes at the method's first await while its dialogs are still open.
            FocusDisplacementCalibrationCommand = ReactiveCommand.Create(FocusDisplacementCalibrationCommandMethod);
            JoystickCalibrationCommand = ReactiveCommand.Create(JoystickCalibrationCommandMethod);
            AngleSensorCalibrationCommand = ReactiveCommand.Create(AngleSensorCalibrationCommandMethod);
            ZFocusCalibrationCommand = ReactiveCommand.Create(ZFocusCalibrationCommandMethod);
        }

        /// <summary>
        /// Loads from the device straight away, so _Loaded is true once construction finishes.
        /// </summary>
        public M2SettingsViewModel(Motion2Device motion) : this()
        {
            // The device is stored first because LoadValuesFromDevice does nothing while _Device
            // is null.
            _Device = motion;
            LoadValuesFromDevice();
        }
        
        /// <summary>
        /// A plain notifying setter. SetDeviceTypeSelectedIndex and Defaults also assign through
        /// it, so their changes reach bindings.
        /// </summary>
        public string Description { get => _Description; set => this.RaiseAndSetIfChanged(ref _Description, value); }
        public StringValuePair<DeviceType>[] DeviceTypeList => _DeviceTypeList;
        /// <summary>
        /// A selection made in the view runs the whole type change: the linked flags, a possible
        /// rename and, after load, Defaults.
        /// </summary>
        public int DeviceTypeSelectedIndex { get => _DeviceTypeSelectedIndex; set => SetDeviceTypeSelectedIndex(value); }
        /// <summary>
        /// Setting the enum looks up its list index first, so setting a listed type has the same
        /// effect as setting its index.
        /// </summary>
        public DeviceType DeviceType { get => _DeviceType; set => SetDeviceType(value); }

        /// <summary>
        /// Raised by SetDeviceTypeSelectedIndex whenever DeviceType changes.
        /// </summary>
        public bool DeviceSubTypeValid => DeviceType == DeviceType.MethodPro7 || DeviceType == DeviceType.SETScan || DeviceType == DeviceType.MOPA;
        public StringValuePair<DeviceType>[] DeviceSubTypeList => _DeviceSubTypeList;
        /// <summary>
        /// Changing the sub-type index after load rewrites the X and Y step sizes and currents, so
        /// picking a sub-type can overwrite X and Y edits made earlier.
        /// </summary>
        public int DeviceSubTypeSelectedIndex { get => _DeviceSubTypeSelectedIndex; set => SetDeviceSubTypeSelectedIndex(value); }
        public DeviceType DeviceSubType { get => _DeviceSubType; set => SetDeviceSubType(value); }

        /// <summary>
        /// Written at the end of every ApplyInternal run, true or false, so it reflects only the
        /// latest Apply.
        /// </summary>
        public bool ResetPPL { get => _ResetPPL; set => this.RaiseAndSetIfChanged(ref _ResetPPL, value); }
        public StringValuePair<PplMap>[] PplMapList => _PplMapList;
        /// <summary>
        /// Routed through SetPplMapSelectedIndex, which updates PplMap from the list entry at that
        /// index.
        /// </summary>
        public int PplMapSelectedIndex { get => _PplMapSelectedIndex; set => SetPplMapSelectedIndex(value); }
        /// <summary>
        /// Unlike DeviceType, this setter never writes the field itself. _PplMap changes only when
        /// the index changes.
        /// </summary>
        public PplMap PplMap { get => _PplMap; set => SetPplMap(value); }
        /// <summary>
        /// Control direction flags, sent with SetRX, SetRY and SetRZ. Defaults sets all three to
        /// true.
        /// </summary>
        public bool ControlReverseX { get => _ControlReverseX; set => this.RaiseAndSetIfChanged(ref _ControlReverseX, value); }
        public bool ControlReverseY { get => _ControlReverseY; set => this.RaiseAndSetIfChanged(ref _ControlReverseY, value); }
        public bool ControlReverseZ { get => _ControlReverseZ; set => this.RaiseAndSetIfChanged(ref _ControlReverseZ, value); }
        public double ControlSlowScale { get => _ControlSlowScale; set => this.RaiseAndSetIfChanged(ref _ControlSlowScale, value); }
        public double ControlFastScale { get => _ControlFastScale; set => this.RaiseAndSetIfChanged(ref _ControlFastScale, value); }
        public bool PplIsJoystick { get => _PplIsJoystick; set => this.RaiseAndSetIfChanged(ref _PplIsJoystick, value); }
        public double JoystickDeadzone { get => _JoystickDeadzone; set => this.RaiseAndSetIfChanged(ref _JoystickDeadzone, value); }
        public double JoystickNormalScale { get => _JoystickNormalScale; set => this.RaiseAndSetIfChanged(ref _JoystickNormalScale, value); }
        public double JoystickPressedScale { get => _JoystickPressedScale; set => this.RaiseAndSetIfChanged(ref _JoystickPressedScale, value); }
        public bool ReverseMultiUseWheel { get => _ReverseMultiUseWheel; set => this.RaiseAndSetIfChanged(ref _ReverseMultiUseWheel, value); }

        /// <summary>
        /// The setter is public, but UpdateDeviceTypeLinkedValues overwrites this flag on each
        /// change to a type it lists.
        /// </summary>
        public bool CanHaveZFocus { get => _CanHaveZFocus; set => this.RaiseAndSetIfChanged(ref _CanHaveZFocus, value); }

        public bool HasApproach { get => _HasApproach; set => this.RaiseAndSetIfChanged(ref _HasApproach, value); }
        public bool HasObjective { get => _HasObjective; set => this.RaiseAndSetIfChanged(ref _HasObjective, value); }
        /// <summary>
        /// Defaults sets the speed to 300. At load, a missing speed becomes 0.
        /// </summary>
        public double ObjectiveSpeed { get => _ObjectiveSpeed; set => this.RaiseAndSetIfChanged(ref _ObjectiveSpeed, value); }
        /// <summary>
        /// Held in raw device units and exposed in microns. The setter truncates the converted
        /// value toward zero.
        /// </summary>
        public double ObjectiveLiftDistance
        {
            // Converts the raw int on every read, so what is read back is the micron value of the
            // stored, truncated raw int.
            get => _ObjectiveLiftDistance.M8RawToMicrons();
            set => this.RaiseAndSetIfChanged(ref _ObjectiveLiftDistance, (int)value.MicronsToM8Raw());
        }
        /// <summary>
        /// Uses the same raw storage and truncation as ObjectiveLiftDistance. Focus calibration
        /// writes rear minus front here, which can be negative.
        /// </summary>
        public double ObjectiveDisplacementDistance
        { 
            get => _ObjectiveDisplacementDistance.M8RawToMicrons();
            set => this.RaiseAndSetIfChanged(ref _ObjectiveDisplacementDistance, (int)value.MicronsToM8Raw());
        }

        /// <summary>
        /// Defaults and a missing snapshot name both give "Front". The rear property pairs with
        /// "Rear" in the same way.
        /// </summary>
        public string ObjectiveFrontDescription
        {
            get => _ObjectiveFrontDescription;
            set => this.RaiseAndSetIfChanged(ref _ObjectiveFrontDescription, value);
        }

        public string ObjectiveRearDescription
        {
            get => _ObjectiveRearDescription;
            set => this.RaiseAndSetIfChanged(ref _ObjectiveRearDescription, value);
        }

        /// <summary>
        /// Created once in the constructor and run through the async void methods below. Each
        /// method returns at once when no device is attached.
        /// </summary>
        public ReactiveCommand<Unit, Unit> FocusDisplacementCalibrationCommand { get; }
        public ReactiveCommand<Unit, Unit> JoystickCalibrationCommand { get; }
        public ReactiveCommand<Unit, Unit> AngleSensorCalibrationCommand { get; }
        public ReactiveCommand<Unit, Unit> ZFocusCalibrationCommand { get; }
        
        /// <summary>
        /// Defaults writes TopSpeed for each listed type (3800, 2300 or 4500) and sets Acceleration
        /// and AccelerationZ to 19500. TopSpeedZ is never set there.
        /// </summary>
        public double TopSpeed { get => _TopSpeed; set => this.RaiseAndSetIfChanged(ref _TopSpeed, value); }
        public double Acceleration { get => _Acceleration; set => this.RaiseAndSetIfChanged(ref _Acceleration, value); }
        public double TopSpeedZ { get => _TopSpeedZ; set => this.RaiseAndSetIfChanged(ref _TopSpeedZ, value); }
        public double AccelerationZ { get => _AccelerationZ; set => this.RaiseAndSetIfChanged(ref _AccelerationZ, value); }

        /// <summary>
        /// Defaults fills these from moveDefault and standbyDefault, except X and Y for the types
        /// whose X and Y values come from SetSubTypeDefaults.
        /// </summary>
        public ushort XRun { get => _XRun; set => this.RaiseAndSetIfChanged(ref _XRun, value); }
        public ushort XStandby { get => _XStandby; set => this.RaiseAndSetIfChanged(ref _XStandby, value); }
        public ushort YRun { get => _YRun; set => this.RaiseAndSetIfChanged(ref _YRun, value); }
        public ushort YStandby { get => _YStandby; set => this.RaiseAndSetIfChanged(ref _YStandby, value); }
        public ushort ZRun { get => _ZRun; set => this.RaiseAndSetIfChanged(ref _ZRun, value); }
        public ushort ZStandby { get => _ZStandby; set => this.RaiseAndSetIfChanged(ref _ZStandby, value); }
        public ushort ARun { get => _ARun; set => this.RaiseAndSetIfChanged(ref _ARun, value); }
        public ushort AStandby { get => _AStandby; set => this.RaiseAndSetIfChanged(ref _AStandby, value); }

        /// <summary>
        /// Defaults sets these by type. For MethodPro7, SETScan, MOPA and MOLZ, the X and Y values
        /// come from the sub-type instead.
        /// </summary>
        public ushort XUStep { get => _XUStep; set => this.RaiseAndSetIfChanged(ref _XUStep, value); }
        public ushort YUStep { get => _YUStep; set => this.RaiseAndSetIfChanged(ref _YUStep, value); }
        public ushort ZUStep { get => _ZUStep; set => this.RaiseAndSetIfChanged(ref _ZUStep, value); }
        public ushort AUStep { get => _AUStep; set => this.RaiseAndSetIfChanged(ref _AUStep, value); }

        public ushort XScale { get => _XScale; set => this.RaiseAndSetIfChanged(ref _XScale, value); }
        public ushort YScale { get => _YScale; set => this.RaiseAndSetIfChanged(ref _YScale, value); }
        public ushort ZScale { get => _ZScale; set => this.RaiseAndSetIfChanged(ref _ZScale, value); }
        public ushort AScale { get => _AScale; set => this.RaiseAndSetIfChanged(ref _AScale, value); }

        /// <summary>
        /// Defaults clears all four direction flags for every type.
        /// </summary>
        public bool ReverseX { get => _ReverseX; set => this.RaiseAndSetIfChanged(ref _ReverseX, value); }
        public bool ReverseY { get => _ReverseY; set => this.RaiseAndSetIfChanged(ref _ReverseY, value); }
        public bool ReverseZ { get => _ReverseZ; set => this.RaiseAndSetIfChanged(ref _ReverseZ, value); }
        public bool ReverseA { get => _ReverseA; set => this.RaiseAndSetIfChanged(ref _ReverseA, value); }

        /// <summary>
        /// Reads device settings into the properties. It does nothing when no device is attached.
        /// </summary>
        private void LoadValuesFromDevice()
        {
            // Without a device, every property keeps its constructor value and _Settings stays
            // null, so ApplyInternal later writes nothing.
            if (_Device != null)
            {
                // The snapshot kept here is what ApplyInternal compares against. Values absent
                // from it keep their current values, which are zero or empty straight after
                // construction.
                _Settings = _Device.GetSettings();

                // A null name keeps the empty string from the constructor.
                if (_Settings.Description != null)
                {
                    Description = _Settings.Description;
                }

                // Assigned while _Loaded is still false, which also selects the list index and
                // updates HasObjective, HasApproach and CanHaveZFocus.
                if (_Settings.DeviceType.HasValue)
                {
                    DeviceType = _Settings.DeviceType.Value;
                }

                if (_Settings.DeviceSubType.HasValue)
                {
                    // Assigned while _Loaded is false, so only the selection changes and
                    // SetSubTypeDefaults does not run.
                    DeviceSubType = _Settings.DeviceSubType.Value;
                }

                // Each nullable motion value is copied only when present. A missing one keeps 0,
                // and ApplyInternal then sees null against 0 as a change and writes it.
                if (_Settings.TopSpeed.HasValue)
                {
                    TopSpeed = _Settings.TopSpeed.Value;
                }

                if (_Settings.Acceleration.HasValue)
                {
                    Acceleration = _Settings.Acceleration.Value;
                }

                if (_Settings.TopSpeedZ.HasValue)
                {
                    TopSpeedZ = _Settings.TopSpeedZ.Value;
                }

                if (_Settings.AccelerationZ.HasValue)
                {
                    AccelerationZ = _Settings.AccelerationZ.Value;
                }

                // Without ControlSettings, every control value keeps its constructor value,
                // PplIsJoystick included, and ApplyInternal writes the whole control group.
                if (_Settings.ControlSettings != null)
                {
                    // Goes through SetPplMap, so the list index and the enum value move together.
                    PplMap = _Settings.ControlSettings.Map;
                    ControlReverseX = _Settings.ControlSettings.ReverseX;
                    ControlReverseY = _Settings.ControlSettings.ReverseY;
                    ControlReverseZ = _Settings.ControlSettings.ReverseZ;
                    // Assigned to the field directly, so no change notification is raised for
                    // ReverseMultiUseWheel at load.
                    _ReverseMultiUseWheel = _Settings.ControlSettings.ReverseMultiUseWheel;
                    // A missing scale keeps its earlier value, which is 0 at first. Because the
                    // snapshot value stays null, ApplyInternal counts it as changed and sends it.
                    if (_Settings.ControlSettings.SlowScale.HasValue)
                    {
                        ControlSlowScale = _Settings.ControlSettings.SlowScale.Value;
                    }
                    
                    if (_Settings.ControlSettings.FastScale.HasValue)
                    {
                        ControlFastScale = _Settings.ControlSettings.FastScale.Value;
                    }

                    // Read from the device itself rather than the snapshot, and only when
                    // ControlSettings is present.
                    PplIsJoystick = _Device.PPLIsJoystick;
                    // Follows the same pattern as the scales: a missing deadzone or joystick scale
                    // keeps 0 and is sent by ApplyInternal, since null differs from any number.
                    if (_Settings.ControlSettings.JoystickDeadzone.HasValue)
                    {
                        JoystickDeadzone = _Settings.ControlSettings.JoystickDeadzone.Value;
                    }

                    if (_Settings.ControlSettings.JoystickNormalScale.HasValue)
                    {
                        JoystickNormalScale = _Settings.ControlSettings.JoystickNormalScale.Value;
                    }

                    if (_Settings.ControlSettings.JoystickPressedScale.HasValue)
                    {
                        JoystickPressedScale = _Settings.ControlSettings.JoystickPressedScale.Value;
                    }
                }

                // Without ObjectiveSettings, the descriptions stay empty and the numbers stay 0,
                // and ApplyInternal writes the whole objective group.
                if (_Settings.ObjectiveSettings != null)
                {
                    // For example, a null Speed is loaded as 0; at Apply, null != 0 is true, so 0
                    // is sent.
                    ObjectiveSpeed = _Settings.ObjectiveSettings.Speed ?? 0;
                    // The snapshot value goes through the micron setter, so it is treated as
                    // microns and stored as raw units.
                    ObjectiveLiftDistance = _Settings.ObjectiveSettings.LiftDistance ?? 0;
                    ObjectiveDisplacementDistance = _Settings.ObjectiveSettings.DisplacementDistance ?? 0;
                    // Description1 is the rear objective and Description2 the front one. Missing
                    // names fall back to "Rear" and "Front".
                    ObjectiveRearDescription = _Settings.ObjectiveSettings.Description1 ?? "Rear";
                    ObjectiveFrontDescription = _Settings.ObjectiveSettings.Description2 ?? "Front";
                }

                // A missing current group leaves both of its values at 0 and makes ApplyInternal
                // send that axis.
                if (_Settings.XCurrents != null)
                {
                    XRun = _Settings.XCurrents.Run;
                    XStandby = _Settings.XCurrents.Standby;
                }
                
                if (_Settings.YCurrents != null)
                {
                    YRun = _Settings.YCurrents.Run;
                    YStandby = _Settings.YCurrents.Standby;
                }
                
                if (_Settings.ZCurrents != null)
                {
                    ZRun = _Settings.ZCurrents.Run;
                    ZStandby = _Settings.ZCurrents.Standby;
                }
                
                if (_Settings.ACurrents != null)
                {
                    ARun = _Settings.ACurrents.Run;
                    AStandby = _Settings.ACurrents.Standby;
                }

                // Step sizes, scales and direction flags are copied without a null check, unlike
                // the grouped values above.
                XUStep = _Settings.XUStep;
                YUStep = _Settings.YUStep;
                ZUStep = _Settings.ZUStep;
                AUStep = _Settings.AUStep;

                XScale = _Settings.XScale;
                YScale = _Settings.YScale;
                ZScale = _Settings.ZScale;
                AScale = _Settings.AScale;

                ReverseX = _Settings.ReverseX;
                ReverseY = _Settings.ReverseY;
                ReverseZ = _Settings.ReverseZ;
                ReverseA = _Settings.ReverseA;
                
                // Set last, so the DeviceType and DeviceSubType assignments above do not trigger
                // Defaults or SetSubTypeDefaults. With no device, this stays false and later type
                // changes never apply defaults.
                _Loaded = true;
            }
        }

        /// <summary>
        /// Returns at once. ResetPPL changes only when the background ApplyInternal reaches its
        /// last line.
        /// </summary>
        public override void Apply()
        {
            // Runs without awaiting, so Apply returns before any value has reached the device.
            // Exceptions stay inside the task.
            Task.Run(ApplyInternal);
        }

        /// <summary>
        /// Resets motion, control, objective and current values for the current DeviceType.
        /// TopSpeedZ, ObjectiveDisplacementDistance and the X/Y/Z/A scales are left as they are.
        /// </summary>
        public override void Defaults()
        {
            // These starting values are used only by a type that matches no case below. Such a
            // type also keeps its current step sizes, ControlSlowScale and TopSpeed.
            ushort moveDefault = 545;
            // Starting current pair. Each listed case sets its own pair before the Z and A
            // currents, and possibly the X and Y currents, are written below.
            ushort standbyDefault = 330;
            // Cleared for types whose X and Y values come from SetSubTypeDefaults.
            bool XYCurrents = true;

            // Control and joystick values shared by every type are set first, before the switch.
            PplMap = PplMap.XYZ;
            ControlReverseX = true;
            ControlReverseY = true;
            ControlReverseZ = true;
            ControlFastScale = 80;
            ReverseMultiUseWheel = false;
            JoystickDeadzone = 0.1;
            JoystickNormalScale = 0.2;
            JoystickPressedScale = 1;

            // Given in microns. The setter stores the raw value.
            ObjectiveLiftDistance = 10000;
            // Objective values are reset even for types whose HasObjective is false.
            ObjectiveSpeed = 300;
            ObjectiveRearDescription = "Rear";
            ObjectiveFrontDescription = "Front";
            
            ReverseX = false;
            ReverseY = false;
            ReverseZ = false;
            ReverseA = false;

            // Both accelerations become 19500 for every type, including types that match no case.
            Acceleration = 19500;
            AccelerationZ = 19500;
            
            // The cast truncates toward zero, but every product here lands on a whole number:
            // 1600, 2000, 2300, 2540 and 4500. TopSpeed receives the truncated value widened back
            // to double.
            switch (DeviceType)
            {
            // Example for Mini: slow scale 0.5, steps of 2000 on all four axes, TopSpeed 3800, and
            // run 460 with standby 330 on all four axes. MXYZ and MXY are handled here, although
            // DeviceTypeList does not offer them.
            case DeviceType.MXYZ:
            case DeviceType.Micro:
            case DeviceType.Mini:
            case DeviceType.MXY:
            case DeviceType.MethodPro5:
                ControlSlowScale = 0.5;

                moveDefault = 460;
                standbyDefault = 330;

                XUStep = 2000;
                YUStep = 2000;
                ZUStep = 2000;
                AUStep = 2000;
                TopSpeed = 3800;
                break;

            // Example for Midi: slow scale 0.1, steps of 1600, TopSpeed 2300, and run 545 with
            // standby 330 on all four axes.
            case DeviceType.Midi:
            case DeviceType.MicroStar:
            case DeviceType.SemiMicro:
            case DeviceType.METAMETHOD2:
            case DeviceType.PROScan:
            case DeviceType.MethodLive:
            case DeviceType.TrueMobile:
            case DeviceType.MethodLZ:
                ControlSlowScale = 0.1;

                moveDefault = 545;
                standbyDefault = 330;

                XUStep = (ushort)(1.6 * 1000);
                YUStep = (ushort)(1.6 * 1000);
                ZUStep = (ushort)(1.6 * 1000);
                AUStep = (ushort)(1.6 * 1000);
                TopSpeed = (ushort)(2.3 * 1000);

                break;

            // The same as the Midi group, except that every axis gets standby 450.
            case DeviceType.MethodPro:
                ControlSlowScale = 0.1;

                moveDefault = 545;
                standbyDefault = 450;

                XUStep = (ushort)(1.6 * 1000);
                YUStep = (ushort)(1.6 * 1000);
                ZUStep = (ushort)(1.6 * 1000);
                AUStep = (ushort)(1.6 * 1000);
                TopSpeed = (ushort)(2.3 * 1000);
                break;

            // The only case with TopSpeed 4500. The X and Y steps are 2540, while Z and A are
            // 2000.
            case DeviceType.MethodPro2:
                ControlSlowScale = 0.1;

                moveDefault = 460;
                standbyDefault = 330;

                XUStep = (ushort)(2.54 * 1000);
                YUStep = (ushort)(2.54 * 1000);
                ZUStep = (ushort)(2.0 * 1000);
                AUStep = (ushort)(2.0 * 1000);
                TopSpeed = (ushort)(4.5 * 1000);
                break;

            case DeviceType.MethodPro7:
                ControlSlowScale = 0.5;

                moveDefault = 460;
                standbyDefault = 330;

                ZUStep = (ushort)(2.0 * 1000);
                AUStep = (ushort)(2.0 * 1000);
                // Sets X and Y step sizes and currents from DeviceSubType. XYCurrents is cleared
                // below so the shared X/Y assignment after the switch leaves these values in
                // place.
                SetSubTypeDefaults();

                XYCurrents = false;
                TopSpeed = (ushort)(2.3 * 1000);
                break;

            // Here 624 and 450 reach only Z and A. Example with DeviceSubType MicroStar: X and Y
            // get steps of 1600 and currents 330/235, while Z and A get steps of 2000 and currents
            // 624/450.
            case DeviceType.SETScan:
                ControlSlowScale = 0.5;

                moveDefault = 624;
                standbyDefault = 450;

                ZUStep = (ushort)(2.0 * 1000);
                AUStep = (ushort)(2.0 * 1000);
                SetSubTypeDefaults();

                XYCurrents = false;
                TopSpeed = (ushort)(2.3 * 1000);
                break;

            // X and Y steps are 2540 and Z and A steps 1600, with all four axes on 460/330.
            case DeviceType.METHOD:
            case DeviceType.MetaMethod20:
                ControlSlowScale = 0.5;

                moveDefault = 460;
                standbyDefault = 330;

                XUStep = (ushort)(2.54 * 1000);
                YUStep = (ushort)(2.54 * 1000);
                ZUStep = (ushort)(1.6 * 1000);
                AUStep = (ushort)(1.6 * 1000);
                TopSpeed = (ushort)(2.3 * 1000);
                break;
            // Neither type is in DeviceTypeList, so they are reached only by assigning DeviceType,
            // not by picking an index. Z and A get steps of 1600 and currents 624/450.
            case DeviceType.MOPA:
            case DeviceType.MOLZ:
                ControlSlowScale = 0.5;

                moveDefault = 624;
                standbyDefault = 450;

                ZUStep = (ushort)(1.6 * 1000);
                AUStep = (ushort)(1.6 * 1000);
                SetSubTypeDefaults();

                XYCurrents = false;
                TopSpeed = (ushort)(2.3 * 1000);
                break;
            }
            
            // Always overwritten here, unlike a type change, which keeps a custom description.
            Description = GetTypeString(DeviceType);

            // Types that called SetSubTypeDefaults cleared XYCurrents, so the X and Y currents
            // chosen there are not overwritten by moveDefault and standbyDefault.
            if (XYCurrents)
            {
                XRun = moveDefault;
                XStandby = standbyDefault;
                YRun = moveDefault;
                YStandby = standbyDefault;
            }

            // Z and A always take the pair chosen above, including for types whose X and Y values
            // come from the sub-type.
            ZRun = moveDefault;
            ZStandby = standbyDefault;
            ARun = moveDefault;
            AStandby = standbyDefault;

            // Logged only when a device is attached, since the message names its connection.
            if (_Device != null)
            {
                Log.Information("M2 defaults set (Device {Device})", _Device.ConnectionName);
            }
        }

        /// <summary>
        /// Only X and Y step sizes and currents are touched. A DeviceSubType that matches no case
        /// changes nothing.
        /// </summary>
        private void SetSubTypeDefaults()
        {
            // Called from Defaults for MethodPro7, SETScan, MOPA and MOLZ, and from the sub-type
            // selector after load.
            switch (DeviceSubType)
            {
                // Sets X and Y steps to 2000 and currents to 460/330. Micro has no entry in
                // DeviceSubTypeList.
                case DeviceType.Micro:
                case DeviceType.Mini:
                case DeviceType.MethodPro5:
                    XUStep = (ushort)(2.0 * 1000);
                    YUStep = (ushort)(2.0 * 1000);
                    
                    XRun = 460;
                    YRun = 460;
                    XStandby = 330;
                    YStandby = 330;
                    break;

                // Sets steps to 2540 with the same 460/330 currents. SETScan is reached only by
                // assigning DeviceSubType.
                case DeviceType.MethodPro2:
                case DeviceType.MethodPro7:
                case DeviceType.MetaMethod20:
                case DeviceType.SETScan:
                    XUStep = (ushort)(2.54 * 1000);
                    YUStep = (ushort)(2.54 * 1000);
                    
                    XRun = 460;
                    YRun = 460;
                    XStandby = 330;
                    YStandby = 330;
                    break;

                // The only case with lower currents, 330 run and 235 standby, with steps of 1600.
                case DeviceType.MicroStar:
                    XUStep = (ushort)(1.6 * 1000);
                    YUStep = (ushort)(1.6 * 1000);
                    
                    XRun = 330;
                    YRun = 330;
                    XStandby = 235;
                    YStandby = 235;
                    break;
            }
        }
        
        /// <summary>
        /// A type that matches no case keeps the previous HasObjective, HasApproach and
        /// CanHaveZFocus.
        /// </summary>
        private void UpdateDeviceTypeLinkedValues()
        {
            // Only the three flags change, each assigned through its property, so bindings see the
            // update.
            switch (DeviceType)
            {
                // Types in this group can have Z focus but have neither an objective nor an
                // approach. LAMS appears only here, not in DeviceTypeList or Defaults.
                case DeviceType.MXYZ:
                case DeviceType.Micro:
                case DeviceType.Mini:
                case DeviceType.MXY:
                case DeviceType.MicroStar:
                case DeviceType.SemiMicro:
                case DeviceType.MethodPro2:
                case DeviceType.MethodPro5:
                case DeviceType.MetaMethod20:
                case DeviceType.METAMETHOD2:
                case DeviceType.LAMS:
                    HasObjective = false;
                    HasApproach = false;
                    CanHaveZFocus = true;
                    break;
                    
                // MOPA, MOLZ and, in its own case below, METHOD get all three flags set to false.
                case DeviceType.MOPA:
                case DeviceType.MOLZ:
                    HasObjective = false;
                    HasApproach = false;
                    CanHaveZFocus = false;
                    break;

                // Only these two types report an objective. They are the types that
                // DeviceSubTypeValid accepts, apart from MOPA.
                case DeviceType.MethodPro7:
                case DeviceType.SETScan:
                    HasObjective = true;
                    HasApproach = false;
                    CanHaveZFocus = false;
                    break;
                
                case DeviceType.METHOD:
                    HasObjective = false;
                    HasApproach = false;
                    CanHaveZFocus = false;
                    break;
                
                // These are approach types. MethodLZ below sets the same flags in its own case.
                case DeviceType.Midi:
                case DeviceType.MethodPro:
                case DeviceType.PROScan:
                case DeviceType.MethodLive:
                case DeviceType.TrueMobile:
                    HasObjective = false;
                    HasApproach = true;
                    CanHaveZFocus = false;
                    break;

                case DeviceType.MethodLZ:
                    HasObjective = false;
                    HasApproach = true;
                    CanHaveZFocus = false;
                    break;
            }
        }

        /// <summary>
        /// A type not present in DeviceTypeList leaves the selection unchanged; DeviceType still
        /// takes it, so Apply does not rewrite the device's type.
        /// </summary>
        private void SetDeviceType(DeviceType type)
        {
            // The loop does not stop at a match. Because the list's entries are distinct, at most
            // one index matches.
            for (int i = 0; i < DeviceTypeList.Length; i++)
            {
                if (DeviceTypeList[i].Value == type)
                {
                    SetDeviceTypeSelectedIndex(i);
                } 
            }
            // When the index changed, this assigns the value already set. For an unlisted type, it
            // is the only change: nothing is raised, and the linked flags and Defaults are left
            // untouched.
            _DeviceType = type;
        }

        /// <summary>
        /// Out-of-range indices, and the index already selected, are ignored. For a valid new
        /// index, the index change is raised first, then the type-dependent values are updated.
        /// </summary>
        private void SetDeviceTypeSelectedIndex(int index)
        {
            // Example: index 3 picks MicroStar. Choosing index 3 again does nothing, and 17 or -1
            // is out of range and ignored.
            if (_DeviceTypeSelectedIndex != index && index < DeviceTypeList.Length && index >= 0)
            {
                _DeviceTypeSelectedIndex = index;
                this.RaisePropertyChanged(nameof(DeviceTypeSelectedIndex));

                // The type comes from the list entry, so the index alone decides it.
                DeviceType newType = DeviceTypeList[_DeviceTypeSelectedIndex].Value;
                if (newType != _DeviceType)
                {
                    // The name is replaced only while it still matches the old type's name,
                    // ignoring case, so a user-written description survives a type change. This
                    // check must run before _DeviceType is updated, because it compares against
                    // the old type.
                    if (Description.ToLower().Equals(GetTypeString(_DeviceType).ToLower())) 
                        Description = GetTypeString(newType);

                    // UpdateDeviceTypeLinkedValues reads DeviceType, so the field must be set
                    // before it runs.
                    _DeviceType = newType;
                    UpdateDeviceTypeLinkedValues();
                    this.RaisePropertyChanged(nameof(DeviceType));
                    // DeviceSubTypeValid depends on DeviceType and has no setter of its own, so
                    // its change is raised here.
                    this.RaisePropertyChanged(nameof(DeviceSubTypeValid));
                }
                // Defaults run only after loading has finished. Otherwise, assigning DeviceType
                // during LoadValuesFromDevice would overwrite the values just read from the
                // device. After load, any type change resets every value Defaults assigns,
                // including user edits.
                if (_Loaded)
                    Defaults();
            }
        }

        /// <summary>
        /// A type not present in DeviceSubTypeList leaves the selection unchanged.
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
            _DeviceSubType = type;
        }

        /// <summary>
        /// Uses the same guard as the type selector: an unchanged or out-of-range index is ignored.
        /// </summary>
        private void SetDeviceSubTypeSelectedIndex(int index)
        {
            if (_DeviceSubTypeSelectedIndex != index && index < DeviceSubTypeList.Length && index >= 0)
            {
                _DeviceSubTypeSelectedIndex = index;
                this.RaisePropertyChanged(nameof(DeviceSubTypeSelectedIndex));

                DeviceType newType = DeviceSubTypeList[_DeviceSubTypeSelectedIndex].Value;
                if (newType != _DeviceSubType)
                {
                    // Set before raising, so handlers of the notification read the new value.
                    _DeviceSubType = newType;
                    this.RaisePropertyChanged(nameof(DeviceSubType));
                }

                // Sub-type defaults apply after load whatever DeviceType is selected.
                if (_Loaded)
                    SetSubTypeDefaults();
            }
        }

        /// <summary>
        /// Passes invariant culture and no parameter, so the converter alone decides how a type
        /// maps to text.
        /// </summary>
        private string GetTypeString(DeviceType type)
        {
            // Falls back to "-" when the converter returns null or a non-string.
            return _DeviceTypeStringConverter.Convert(type, typeof(string), null, CultureInfo.InvariantCulture) as string ?? "-";
        }

        /// <summary>
        /// Pairs the display string with the type for DeviceTypeList and DeviceSubTypeList.
        /// </summary>
        private StringValuePair<DeviceType> GetFromType(DeviceType type)
        {
            return new StringValuePair<DeviceType>(GetTypeString(type), type);
        }

        /// <summary>
        /// A map not present in PplMapList leaves the selection unchanged.
        /// </summary>
        private void SetPplMap(PplMap map)
        {
            // Unlike SetDeviceType, this never writes _PplMap itself, so only an index change can
            // change the value.
            for (int i = 0; i < PplMapList.Length; i++)
            {
                if (PplMapList[i].Value == map)
                {
                    SetPplMapSelectedIndex(i);
                } 
            }
        }

        /// <summary>
        /// Unlike the type selectors, this one starts at index 0. Assigning the first map while
        /// index 0 is already selected therefore raises nothing and leaves _PplMap as it was.
        /// </summary>
        private void SetPplMapSelectedIndex(int index)
        {
            // Example: index 2 sets PplMap to YXZ. Setting index 2 again, or 6 or -1, does
            // nothing.
            if (_PplMapSelectedIndex != index && index < PplMapList.Length && index >= 0)
            {
                _PplMapSelectedIndex = index;
                this.RaisePropertyChanged(nameof(PplMapSelectedIndex));

                PplMap newMap = PplMapList[_PplMapSelectedIndex].Value;
                if (newMap != _PplMap)
                {
                    _PplMap = newMap;
                    this.RaisePropertyChanged(nameof(PplMap));
                }
            }
        }
        
        /// <summary>
        /// Measures the Z position at the rear and front objectives and stores their difference as
        /// the displacement. Nothing runs without a device.
        /// </summary>
        private async void FocusDisplacementCalibrationCommandMethod()
        {
            if (_Device == null)
                return;
            
            // Closing this first dialog without a button yields "cancel", which, like the Cancel
            // button, ends the calibration.
            var stepOne = new AlertDialogBuilderParams()
            {
                ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_FocusCalibrationHeader"),
                SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_FocusCalibrationStep1"),
                StartupLocation = WindowStartupLocation.CenterOwner,
                NegativeResult = new DialogResult("cancel"),
                Borderless = true,
                DialogButtons = new []
                {
                    new DialogButton()
                    {
                        Content = DynamicResource.GetString("Cancel"),
                        Result = "cancel"
                    },
                    new DialogButton()
                    {
                        Content = DynamicResource.GetString("Next"),
                        Result = "next"
                    }
                }
            };

            // Both dialogs are shown over the settings window and are awaited before any reading
            // is taken.
            DialogResult stepOneResult = await DialogHelper.CreateAlertDialog(stepOne).ShowDialog(GlobalWindows.SettingsWindow);

            if (stepOneResult.GetResult == "next")
            {
                // Waits half a second before reading Z. Thread.Sleep blocks whichever thread runs
                // this continuation.
                Thread.Sleep(500);
                
                // If VolatileInfo is null at either reading, ObjectiveDisplacementDistance is left
                // unchanged.
                if (_Device.VolatileInfo != null)
                {
                    // Position after the user's first step, taken as the rear reading in microns.
                    double rear = _Device.VolatileInfo.Z.M8RawToMicrons();
                    
                    var stepTwo = new AlertDialogBuilderParams()
                    {
                        ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_FocusCalibrationHeader"),
                        SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_FocusCalibrationStep2"),
                        StartupLocation = WindowStartupLocation.CenterOwner,
                        NegativeResult = new DialogResult("cancel"),
                        Borderless = true,
                        DialogButtons = new []
                        {
                            new DialogButton()
                            {
                                Content = DynamicResource.GetString("Cancel"),
                                Result = "cancel"
                            },
                            new DialogButton()
                            {
                                Content = DynamicResource.GetString("Finish"),
                                Result = "finish"
                            }
                        }
                    };

                    DialogResult stepTwoResult = await DialogHelper.CreateAlertDialog(stepTwo).ShowDialog(GlobalWindows.SettingsWindow);

                    // Only "finish" takes the second reading. Cancelling here discards the rear
                    // value.
                    if (stepTwoResult.GetResult == "finish")
                    {
                        Thread.Sleep(500);
                        if (_Device.VolatileInfo != null)
                        {
                            double front = _Device.VolatileInfo.Z.M8RawToMicrons();
                            
                            // Positive when the rear reading is higher. For example, rear 1200 µm
                            // and front 200 µm give 1000 µm. If front reads higher, the stored
                            // value is negative.
                            ObjectiveDisplacementDistance = rear - front;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Centre calibration runs first, then range calibration framed by on and off calls.
        /// Cancelling the first dialog sends nothing.
        /// </summary>
        private async void JoystickCalibrationCommandMethod()
        {
            if (_Device == null)
                return;

            // Records whether range calibration was switched on, so the off call below is sent
            // only after an on call.
            bool range_calibration = false;
            
            var alertParams = new AlertDialogBuilderParams()
            {
                ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_JoystickCalibrateCenterHeader"),
                SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_JoystickCalibrateCenterStep"),
                StartupLocation = WindowStartupLocation.CenterOwner,
                NegativeResult = new DialogResult("cancel"),
                Borderless = true,
                DialogButtons = new []
                {
                    new DialogButton()
                    {
                        Content = DynamicResource.GetString("Cancel"),
                        Result = "cancel"
                    },
                    new DialogButton()
                    {
                        Content = DynamicResource.GetString("OK"),
                        Result = "ok"
                    }
                }
            };

            DialogResult alertResult = await DialogHelper.CreateAlertDialog(alertParams).ShowDialog(GlobalWindows.SettingsWindow);

            // Cancelling or closing the first dialog skips both calibration calls.
            if (alertResult.GetResult == "ok")
            {
                // Centre calibration is sent as soon as the user confirms, before range mode
                // starts.
                _Device.Interface.CalibrateJoystickCenter();
                // True starts range calibration. The matching false call comes after the dialogs.
                _Device.Interface.CalibrateJoystickRange(true);
                range_calibration = true;
                
                var rangeStep = new AlertDialogBuilderParams()
                {
                    ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_JoystickCalibrateRangeHeader"),
                    SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_JoystickCalibrateRangeStep"),
                    StartupLocation = WindowStartupLocation.CenterOwner,
                    NegativeResult = new DialogResult("cancel"),
                    Borderless = true,
                    DialogButtons = new []
                    {
                        new DialogButton()
                        {
                            Content = DynamicResource.GetString("Cancel"),
                            Result = "cancel"
                        },
                        new DialogButton()
                        {
                            Content = DynamicResource.GetString("OK"),
                            Result = "ok"
                        }
                    }
                };

                // Cancelling here skips the twist dialog but still reaches the off call below.
                DialogResult rangeResult = await DialogHelper.CreateAlertDialog(rangeStep).ShowDialog(GlobalWindows.SettingsWindow);

                if (rangeResult.GetResult == "ok")
                {
                    var twistStep = new AlertDialogBuilderParams()
                    {
                        ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_JoystickCalibrateTwistRangeHeader"),
                        SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_JoystickCalibrateTwistRangeStep"),
                        StartupLocation = WindowStartupLocation.CenterOwner,
                        NegativeResult = new DialogResult("cancel"),
                        Borderless = true,
                        DialogButtons = new []
                        {
                            new DialogButton()
                            {
                                Content = DynamicResource.GetString("Cancel"),
                                Result = "cancel"
                            },
                            new DialogButton()
                            {
                                Content = DynamicResource.GetString("OK"),
                                Result = "ok"
                            }
                        }
                    };

                    // The twist step's result is not checked. Either button ends the sequence.
                    await DialogHelper.CreateAlertDialog(twistStep).ShowDialog(GlobalWindows.SettingsWindow);
                }
            }

            // Range mode was switched on before the range and twist dialogs. It is switched off
            // here whether those dialogs were confirmed or cancelled.
            if (range_calibration)
            {
                _Device.Interface.CalibrateJoystickRange(false);
            }
        }

        /// <summary>
        /// Asks for confirmation, then calibrates at +angle, -angle and zero, in that order.
        /// </summary>
        private async void AngleSensorCalibrationCommandMethod()
        {
            if (_Device == null)
                return;
            
            // The same value sets the dialog text and the first two calibration calls, which gives
            // +90, then -90, then zero.
            int angle = 90;
            
            // Closing this dialog yields "no", the same as the NO button, and ends the command.
            var areYouSure = new AlertDialogBuilderParams()
            {
                ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationHeader"),
                SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationAreYouSure"),
                StartupLocation = WindowStartupLocation.CenterOwner,
                NegativeResult = new DialogResult("no"),
                Borderless = true,
                DialogButtons = new []
                {
                    new DialogButton()
                    {
                        Content = DynamicResource.GetString("NO"),
                        Result = "no"
                    },
                    new DialogButton()
                    {
                        Content = DynamicResource.GetString("YES"),
                        Result = "yes"
                    }
                }
            };

            DialogResult areYouSureResult = await DialogHelper.CreateAlertDialog(areYouSure).ShowDialog(GlobalWindows.SettingsWindow);
            
            if (areYouSureResult.GetResult == "yes")
            {
                // Only MethodPro gets this extra confirmation before the angle steps.
                if (DeviceType == DeviceType.MethodPro)
                {
                    var microStarWarning = new AlertDialogBuilderParams()
                    {
                        ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationMicroStarHeader"),
                        SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationMicroStarStep"),
                        StartupLocation = WindowStartupLocation.CenterOwner,
                        NegativeResult = new DialogResult("cancel"),
                        Borderless = true,
                        DialogButtons = new []
                        {
                            new DialogButton()
                            {
                                Content = DynamicResource.GetString("Cancel"),
                                Result = "cancel"
                            },
                            new DialogButton()
                            {
                                Content = DynamicResource.GetString("DONE"),
                                Result = "done"
                            }
                        }
                    };

                    DialogResult microStarWarningResult = await DialogHelper.CreateAlertDialog(microStarWarning).ShowDialog(GlobalWindows.SettingsWindow);

                    // Anything other than "done" aborts, including dismissing the dialog, which
                    // yields "cancel".
                    if (microStarWarningResult.GetResult != "done")
                        return;
                }
                
                // Each step's text is the same resource string, formatted with the angle to be
                // set: 90, then -90, then 0.
                var stepOne = new AlertDialogBuilderParams()
                {
                    ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationHeader"),
                    SupportingText = string.Format(DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationStep"), angle),
                    StartupLocation = WindowStartupLocation.CenterOwner,
                    NegativeResult = new DialogResult("cancel"),
                    Borderless = true,
                    DialogButtons = new []
                    {
                        new DialogButton()
                        {
                            Content = DynamicResource.GetString("Cancel"),
                            Result = "cancel"
                        },
                        new DialogButton()
                        {
                            Content = DynamicResource.GetString("Next"),
                            Result = "next"
                        }
                    }
                };

                DialogResult stepOneResult = await DialogHelper.CreateAlertDialog(stepOne).ShowDialog(GlobalWindows.SettingsWindow);

                if (stepOneResult.GetResult == "next")
                {
                    // Each angle is sent only after its step is confirmed. The order is +angle,
                    // then -angle, then zero, and cancelling stops the sequence at that point.
                    _Device.Interface.CalibrateAngle(angle);

                    var stepTwo = new AlertDialogBuilderParams()
                    {
                        ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationHeader"),
                        SupportingText = string.Format(DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationStep"), -angle),
                        StartupLocation = WindowStartupLocation.CenterOwner,
                        NegativeResult = new DialogResult("cancel"),
                        Borderless = true,
                        DialogButtons = new []
                        {
                            new DialogButton()
                            {
                                Content = DynamicResource.GetString("Cancel"),
                                Result = "cancel"
                            },
                            new DialogButton()
                            {
                                Content = DynamicResource.GetString("Next"),
                                Result = "next"
                            }
                        }
                    };

                    DialogResult stepTwoResult = await DialogHelper.CreateAlertDialog(stepTwo).ShowDialog(GlobalWindows.SettingsWindow);
                    if (stepTwoResult.GetResult == "next")
                    {
                        // Sent only after the -angle step is confirmed; the +angle call has
                        // already gone out by then.
                        _Device.Interface.CalibrateAngle(-angle);

                        var stepThree = new AlertDialogBuilderParams()
                        {
                            ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationHeader"),
                            SupportingText = string.Format(DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationStep"), 0),
                            StartupLocation = WindowStartupLocation.CenterOwner,
                            NegativeResult = new DialogResult("cancel"),
                            Borderless = true,
                            DialogButtons = new []
                            {
                                new DialogButton()
                                {
                                    Content = DynamicResource.GetString("Cancel"),
                                    Result = "cancel"
                                },
                                new DialogButton()
                                {
                                    Content = DynamicResource.GetString("Next"),
                                    Result = "next"
                                }
                            }
                        };
                        
                        DialogResult stepThreeResult = await DialogHelper.CreateAlertDialog(stepThree).ShowDialog(GlobalWindows.SettingsWindow);
                        
                        if (stepThreeResult.GetResult == "next")
                        {
                            // The zero call ends the sequence. Cancelling the last dialog leaves
                            // +angle and -angle sent without it.
                            _Device.Interface.CalibrateAngleZero();
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Asks for a distance, then calibrates against either the sample or the objective. Both
        /// paths send position 1 and then position 2 with that distance.
        /// </summary>
        private async void ZFocusCalibrationCommandMethod()
        {
            if (_Device == null)
                return;

            // The text field is checked by ValidateZCalibrateDistance and takes at most 24
            // characters.
            var distanceQuestion = new TextFieldDialogBuilderParams()
            {
                ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationHeader"),
                SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationDistance"),
                StartupLocation = WindowStartupLocation.CenterOwner,
                NegativeResult = new DialogResult("no"),
                Borderless = true,
                TextFields = new TextFieldBuilderParams[]
                {
                    new()
                    {
                        Classes = "outline",
                        Label = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationDistanceLabel"),
                        MaxCountChars = 24,
                        Validater = ValidateZCalibrateDistance
                    }
                },
                DialogButtons = new []
                {
                    new DialogButton()
                    {
                        Content = DynamicResource.GetString("Cancel"),
                        Result = "cancel",
                    },
                    new DialogButton()
                    {
                        Content = DynamicResource.GetString("Next"),
                        Result = "next"
                    }
                }
            };

            TextFieldDialogResult distanceResult = await DialogHelper.CreateTextFieldDialog(distanceQuestion).ShowDialog(GlobalWindows.SettingsWindow);
            if (distanceResult.GetResult == "next")
            {
                // The first and only field holds the distance text.
                string inputField = distanceResult.GetFieldsResult()[0].Text;
                
                // The dialog validator only accepts a non-negative integer, which is what this
                // conversion relies on.
                var distance = Convert.ToInt32(inputField);

                // A three-way choice. Closing it yields "cancel", which matches neither path, so
                // nothing is sent.
                var step = new AlertDialogBuilderParams()
                {
                    ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationHeader"),
                    SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationMotorQuestion"),
                    StartupLocation = WindowStartupLocation.CenterOwner,
                    NegativeResult = new DialogResult("cancel"),
                    Borderless = true,
                    DialogButtons = new []
                    {
                        new DialogButton()
                        {
                            Content = DynamicResource.GetString("Cancel"),
                            Result = "cancel"
                        },
                        new DialogButton()
                        {
                            Content = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationObjective"),
                            Result = "objective"
                        },
                        new DialogButton()
                        {
                            Content = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationSample"),
                            Result = "sample"
                        }
                    }
                };

                DialogResult stepResult = await DialogHelper.CreateAlertDialog(step).ShowDialog(GlobalWindows.SettingsWindow);
                
                if (stepResult.GetResult == "sample")
                {
                    // On the sample path, position 1 is taken as soon as "sample" is chosen,
                    // before the caliper dialog appears. Cancelling afterwards leaves position 2
                    // unsent.
                    _Device.Interface.ZCalibrationPosition1();
                    // The step variable is reused for each later dialog.
                    step = new AlertDialogBuilderParams()
                    {
                        ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationHeader"),
                        SupportingText = string.Format(DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationCaliper"), distance),
                        StartupLocation = WindowStartupLocation.CenterOwner,
                        NegativeResult = new DialogResult("no"),
                        Borderless = true,
                        DialogButtons = new []
                        {
                            new DialogButton()
                            {
                                Content = DynamicResource.GetString("Cancel"),
                                Result = "cancel"
                            },
                            new DialogButton()
                            {
                                Content = DynamicResource.GetString("OK"),
                                Result = "ok"
                            }
                        }
                    };

                    // Closing this dialog yields "no", which is not "ok", so position 2 stays
                    // unsent.
                    DialogResult forwardResult = await DialogHelper.CreateAlertDialog(step).ShowDialog(GlobalWindows.SettingsWindow);

                    if (forwardResult.GetResult == "ok")
                    {
                        _Device.Interface.ZCalibrationPosition2(distance);
                    }
                }
                else if (stepResult.GetResult == "objective")
                {
                    // The objective path shows a confirmation first and sends nothing until it is
                    // accepted.
                    step = new AlertDialogBuilderParams()
                    {
                        ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationHeader"),
                        SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationObjectiveStep1"),
                        StartupLocation = WindowStartupLocation.CenterOwner,
                        NegativeResult = new DialogResult("no"),
                        Borderless = true,
                        DialogButtons = new []
                        {
                            new DialogButton()
                            {
                                Content = DynamicResource.GetString("Cancel"),
                                Result = "cancel"
                            },
                            new DialogButton()
                            {
                                Content = DynamicResource.GetString("OK"),
                                Result = "ok"
                            }
                        }
                    };

                    DialogResult step1Result = await DialogHelper.CreateAlertDialog(step).ShowDialog(GlobalWindows.SettingsWindow);

                    if (step1Result.GetResult == "ok")
                    {
                        // On the objective path, position 1 is taken only after the first
                        // objective step is confirmed.
                        _Device.Interface.ZCalibrationPosition1();

                        step = new AlertDialogBuilderParams()
                        {
                            ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationHeader"),
                            SupportingText = string.Format(DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationObjectiveStep2"), distance),
                            StartupLocation = WindowStartupLocation.CenterOwner,
                            NegativeResult = new DialogResult("no"),
                            Borderless = true,
                            DialogButtons = new []
                            {
                                new DialogButton()
                                {
                                    Content = DynamicResource.GetString("Cancel"),
                                    Result = "cancel"
                                },
                                new DialogButton()
                                {
                                    Content = DynamicResource.GetString("OK"),
                                    Result = "ok"
                                }
                            }
                        };

                        // Position 2 with the entered distance is sent only on "ok". Cancelling
                        // leaves position 1 taken without it.
                        DialogResult stepObjectiveResult = await DialogHelper.CreateAlertDialog(step).ShowDialog(GlobalWindows.SettingsWindow);
                        if (stepObjectiveResult.GetResult == "ok")
                        {
                            _Device.Interface.ZCalibrationPosition2(distance);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns validity and a message, with an empty message on success. Negative numbers and
        /// text that is not an int, including values out of int range, are rejected with separate
        /// messages.
        /// </summary>
        private Tuple<bool, string> ValidateZCalibrateDistance(string text)
        {
            int length = text.Length;

            bool valid = false;
            // int.TryParse uses the current culture and accepts surrounding white space and a
            // leading sign, the same rules Convert.ToInt32 applies later. Examples: "12" gives
            // (true, ""), "-3" gives the not-negative message, and "abc" or "3000000000" gives the
            // not-a-number message.
            if (int.TryParse(text, out int dist))
            {
                // Zero counts as valid.
                valid = dist >= 0;
                // "+0" and "-0" both parse to 0 and so pass.
                return new Tuple<bool, string>(valid, valid ? "" : DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationNotNegative"));
            }

            return new Tuple<bool, string>(false,  DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationNotANumber"));
        }

        /// <summary>
        /// Writes back only values that differ from the snapshot taken at load, or whole groups
        /// whose snapshot is null. Nothing is written when there is no device or no snapshot;
        /// ResetPPL is still assigned false at the end.
        /// </summary>
        private void ApplyInternal()
        {
            // Collects whether the PPL reset flag should end up true. It stays false when nothing
            // is written.
            bool m2ResetPPL = false;
            if (_Device != null && _Settings != null)
            {
                // The snapshot type is nullable, so a missing type compares as different and the
                // current DeviceType is written.
                if (_Settings.DeviceType != DeviceType)
                {
                    // Read from the device before it is overwritten, so PPLResetTypes can test the
                    // type being left.
                    var oldType = _Device.DeviceType;
                    _Device.DeviceType = DeviceType;

                    // Example: moving into or out of a type for which PPLResetTypes is true sets
                    // ResetPPL. Moving between two types for which it is false leaves ResetPPL
                    // false.
                    if (oldType.PPLResetTypes() || DeviceType.PPLResetTypes())
                    {
                        // Has to be reset on restart
                        m2ResetPPL = true;
                    }
                }

                // Uses the same nullable comparison as the type.
                if (_Settings.DeviceSubType != DeviceSubType)
                {
                    _Device.DeviceSubType = DeviceSubType;
                }

                // A null Description is never sent. A snapshot with no description differs from
                // any non-null text, so the current text is written, even when it is empty.
                if (Description != null && !Description.Equals(_Settings.Description))
                {
                    _Device.Description = Description;
                }

                // With no ControlSettings in the snapshot, every control value below is written
                // unconditionally.
                if (_Settings.ControlSettings == null || _Settings.ControlSettings.ReverseX != ControlReverseX)
                {
                    _Device.Interface.SetRX(ControlReverseX);
                }

                if (_Settings.ControlSettings == null || _Settings.ControlSettings.ReverseY != ControlReverseY)
                {
                    _Device.Interface.SetRY(ControlReverseY);
                }

                if (_Settings.ControlSettings == null || _Settings.ControlSettings.ReverseZ != ControlReverseZ)
                {
                    _Device.Interface.SetRZ(ControlReverseZ);
                }

                // Uses the field, because the snapshot's flag was also loaded straight into this
                // field.
                if (_Settings.ControlSettings == null || _Settings.ControlSettings.ReverseMultiUseWheel != _ReverseMultiUseWheel)
                {
                    _Device.Interface.SetReverseMultiUseWheel(_ReverseMultiUseWheel);
                }

                // Compared as exact doubles, so any edit, however small, sends the value.
                if (_Settings.ControlSettings == null || _Settings.ControlSettings.SlowScale != ControlSlowScale)
                {
                    _Device.Interface.SetJSSpeed(ControlSlowScale);
                }

                if (_Settings.ControlSettings == null || _Settings.ControlSettings.FastScale != ControlFastScale)
                {
                    _Device.Interface.SetJSpeed(ControlFastScale);
                }

                if (_Settings.ControlSettings == null || _Settings.ControlSettings.Map != PplMap)
                {
                    // Sends the enum value cast to ushort, not the list index.
                    _Device.Interface.SetPplMap((ushort)PplMap);
                }

                if (_Settings.ControlSettings == null || _Settings.ControlSettings.JoystickDeadzone != JoystickDeadzone)
                {
                    _Device.Interface.SetJoystickDeadzone(JoystickDeadzone);
                }

                // The normal and pressed scales are sent together, so changing either one resends
                // both.
                if (_Settings.ControlSettings == null || _Settings.ControlSettings.JoystickNormalScale != JoystickNormalScale || _Settings.ControlSettings.JoystickPressedScale != JoystickPressedScale)
                {
                    _Device.Interface.SetJoystickScales(new M2JoystickScales(JoystickNormalScale, JoystickPressedScale));
                }

                // Objective values are sent whenever they differ, whatever HasObjective says.
                if (_Settings.ObjectiveSettings == null || _Settings.ObjectiveSettings.Speed != ObjectiveSpeed)
                {
                    _Device.Interface.SetObjectiveChangeSpeed(ObjectiveSpeed);
                }

                // The comparison is in microns, because the snapshot value was loaded through the
                // micron setter. The raw field is what gets sent.
                if (_Settings.ObjectiveSettings == null || _Settings.ObjectiveSettings.LiftDistance != ObjectiveLiftDistance)
                {
                    _Device.Interface.SetObjectiveLift(_ObjectiveLiftDistance);
                }

                // Example: if focus calibration changed the value from what was loaded, the raw
                // int behind the new micron value is sent.
                if (_Settings.ObjectiveSettings == null || _Settings.ObjectiveSettings.DisplacementDistance != ObjectiveDisplacementDistance)
                {
                    _Device.Interface.SetObjectiveDisplacement(_ObjectiveDisplacementDistance);
                }

                // Example: a snapshot with Description1 null loaded "Rear", and null differs from
                // "Rear", so "Rear" is sent.
                if (_Settings.ObjectiveSettings == null || _Settings.ObjectiveSettings.Description1 != ObjectiveRearDescription)
                {
                    _Device.Interface.SetObjective1Description(ObjectiveRearDescription);
                }

                if (_Settings.ObjectiveSettings == null || _Settings.ObjectiveSettings.Description2 != ObjectiveFrontDescription)
                {
                    _Device.Interface.SetObjective2Description(ObjectiveFrontDescription);
                }

                // The setting is nullable, so a missing TopSpeed compares as different and is
                // always written. The same value also goes to the joystick top speed.
                if (_Settings.TopSpeed != TopSpeed)
                {
                    _Device.Interface.SetTopSpeed(TopSpeed);
                    _Device.Interface.SetJTopSpeed(TopSpeed);
                }

                if (_Settings.Acceleration != Acceleration)
                {
                    _Device.Interface.SetAcceleration(Acceleration);
                    _Device.Interface.SetJAcceleration(Acceleration);
                }

                if (_Settings.TopSpeedZ != TopSpeedZ)
                {
                    _Device.Interface.SetTopSpeedZ(TopSpeedZ);
                    _Device.Interface.SetJTopSpeedZ(TopSpeedZ);
                }

                if (_Settings.AccelerationZ != AccelerationZ)
                {
                    _Device.Interface.SetAccelerationZ(AccelerationZ);
                }


                if (_Settings.XCurrents == null || _Settings.XCurrents.Run != XRun || _Settings.XCurrents.Standby != XStandby)
                {
                    _Device.Interface.SetXCurrent(new M2Currents(XRun, XStandby));
                }

                if (_Settings.YCurrents == null || _Settings.YCurrents.Run != YRun || _Settings.YCurrents.Standby != YStandby)
                {
                    _Device.Interface.SetYCurrent(new M2Currents(YRun, YStandby));
                }

                if (_Settings.ZCurrents == null || _Settings.ZCurrents.Run != ZRun || _Settings.ZCurrents.Standby != ZStandby)
                {
                    _Device.Interface.SetZCurrent(new M2Currents(ZRun, ZStandby));
                }

                if (_Settings.ACurrents == null || _Settings.ACurrents.Run != ARun || _Settings.ACurrents.Standby != AStandby)
                {
                    _Device.Interface.SetACurrent(new M2Currents(ARun, AStandby));
                }

                // Step sizes, scales and direction flags are non-nullable in the snapshot, so only
                // a real difference sends them.
                if (_Settings.XUStep != XUStep)
                {
                    _Device.Interface.SetXUStep(XUStep);
                }
                
                if (_Settings.YUStep != YUStep)
                {
                    _Device.Interface.SetYUStep(YUStep);
                }
                
                if (_Settings.ZUStep != ZUStep)
                {
                    _Device.Interface.SetZUStep(ZUStep);
                }
                
                if (_Settings.AUStep != AUStep)
                {
                    _Device.Interface.SetAUStep(AUStep);
                }

                if (_Settings.XScale != XScale)
                {
                    _Device.Interface.SetXScale(XScale);
                }
                
                if (_Settings.YScale != YScale)
                {
                    _Device.Interface.SetYScale(YScale);
                }
                
                if (_Settings.ZScale != ZScale)
                {
                    _Device.Interface.SetZScale(ZScale);
                }
                
                if (_Settings.AScale != AScale)
                {
                    _Device.Interface.SetAScale(AScale);
                }

                if (_Settings.ReverseX != ReverseX)
                {
                    _Device.Interface.SetRDX(ReverseX);
                }
                
                if (_Settings.ReverseY != ReverseY)
                {
                    _Device.Interface.SetRDY(ReverseY);
                }
                
                if (_Settings.ReverseZ != ReverseZ)
                {
                    _Device.Interface.SetRDZ(ReverseZ);
                }
                
                if (_Settings.ReverseA != ReverseA)
                {
                    _Device.Interface.SetRDA(ReverseA);
                }
            }

            // Assigned even when nothing was written, so an earlier true is cleared. Any
            // notification is raised on the task's thread, not on the thread that called Apply.
            ResetPPL = m2ResetPPL;
        }
    }
}
