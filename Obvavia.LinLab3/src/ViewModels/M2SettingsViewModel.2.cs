/*
 * Edits the settings of one Motion2 device through bindable properties. When a device is given, a
 * snapshot of its settings is read once and copied into the properties, and the user edits them.
 * On Apply, each value is compared with that snapshot and written through the device interface on
 * a background task when it differs or the snapshot lacks it. Choosing a device type or sub type
 * through the index setters refreshes linked feature flags and, once loading has finished, refills
 * type-specific defaults for speeds, currents and microsteps. Four commands run dialog wizards
 * that calibrate the device or measure a distance into the objective settings.
 */
using LiveChartsCore.Defaults;
using Material.Dialog;
using Material.Styles.Themes;
using Material.Styles.Themes.Base;
using Obvavia.Motion2;
using Obvavia.Motion8;
using ReactiveUI;
using Obvavia.LinLab3.Converters;
using Obvavia.LinLab3.Util;
using Obvavia.Motion8.Utils;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Obvavia.LinLab3.ViewModels
{
    /// <summary>
    /// Settings page for Motion2 devices, built on SettingsViewModelBase. The base class hooks
    /// Apply and Defaults are overridden below; all other state lives in the fields of this class.
    /// </summary>
    public class M2SettingsViewModel : SettingsViewModelBase
    {
        #region Fields
        /// <summary>
        /// Null when the parameterless constructor is used. Loading, applying and each calibration
        /// wizard check it first and do nothing without it; Defaults uses it only for its log
        /// message.
        /// </summary>
        private Motion2Device _Device;
        /// <summary>
        /// Snapshot returned by GetSettings while loading. ApplyDeviceSettings compares against it
        /// and does not refresh it, so a second Apply without reloading compares with the same
        /// snapshot and sends the same differences again.
        /// </summary>
        private M2DeviceSettings _Settings;
        private string _Description;
        private DeviceType _DeviceType;
        /// <summary>
        /// Set to -1 in the constructor, so the first selection of any entry, even index 0, counts
        /// as a change.
        /// </summary>
        private int _DeviceTypeSelectedIndex;
        private StringValuePair<DeviceType>[] _DeviceTypeList;
        private DeviceType _DeviceSubType;
        private int _DeviceSubTypeSelectedIndex;
        private StringValuePair<DeviceType>[] _DeviceSubTypeList;
        private double _TopSpeed;
        private double _Acceleration;
        private double _TopSpeedZ;
        private double _AccelerationZ;
        private bool _ResetPPL;
        private PplMap _PplMap;
        /// <summary>
        /// Unlike the type indices, this index keeps its default of 0. While it is still 0,
        /// assigning the map stored at index 0 changes nothing and raises no notification.
        /// </summary>
        private int _PplMapSelectedIndex;
        private StringValuePair<PplMap>[] _PplMapList;
        private bool _ReverseMultiUseWheel;
        private bool _ControlReverseX;
        private bool _ControlReverseY;
        private bool _ControlReverseZ;
        private double _ControlSlowScale;
        private double _ControlFastScale;
        private double _JoystickDeadzone;
        private double _JoystickNormalScale;
        private double _JoystickPressedScale;
        private bool _PplIsJoystick;
        private bool _HasApproach;
        private bool _CanHaveZFocus;
        private bool _HasObjective;
        private double _ObjectiveSpeed;
        /// <summary>
        /// The objective distances are stored in raw device units. Their public properties convert
        /// them to and from microns, and ApplyDeviceSettings sends the raw fields.
        /// </summary>
        private int _ObjectiveLiftDistance;
        private int _ObjectiveDisplacementDistance;
        private string _ObjectiveFrontDescription;
        private string _ObjectiveRearDescription;
        private bool _ReverseX;
        private bool _ReverseY;
        private bool _ReverseZ;
        private bool _ReverseA;
        /// <summary>
        /// Run and standby currents for each of the four axes. They are sent to the device in pairs
        /// as M2Currents, so each pair is written as a unit.
        /// </summary>
        private ushort _XRun;
        private ushort _XStandby;
        private ushort _YRun;
        private ushort _YStandby;
        private ushort _ZRun;
        private ushort _ZStandby;
        private ushort _ARun;
        private ushort _AStandby;
        private ushort _XUStep;
        private ushort _YUStep;
        private ushort _ZUStep;
        private ushort _AUStep;
        private ushort _XScale;
        private ushort _YScale;
        private ushort _ZScale;
        private ushort _AScale;
        /// <summary>
        /// Produces the display names used for the list labels and the automatic description.
        /// </summary>
        private TypeDynamicResourceStringConverter _DeviceTypeStringConverter;
        /// <summary>
        /// Stays false until LoadValuesFromDevice has copied everything, so type changes made
        /// during loading do not replace device values with defaults. It never becomes true when no
        /// device was given.
        /// </summary>
        private bool _Loaded;
        #endregion

        #region Constructors
        /// <summary>
        /// Builds the selection lists and the commands without touching a device. The converter
        /// must exist before the lists, because GetFromType calls GetTypeString, which uses it.
        /// </summary>
        public M2SettingsViewModel() : base()
        {
            _Loaded = false;
            _DeviceTypeSelectedIndex = -1;
            _DeviceSubTypeSelectedIndex = -1;
            _Description = "";
            _ObjectiveRearDescription = "";
            _ObjectiveFrontDescription = "";
            _DeviceTypeStringConverter = new TypeDynamicResourceStringConverter();
            // Only these types can be picked in the editor. A type missing here, such as
            // StepDrive, QuadControl or either V2 objective type, finds no index in SetDeviceType,
            // so assigning it leaves the selection and DeviceType unchanged.
            _DeviceTypeList = new StringValuePair<DeviceType>[]
            {
                GetFromType(DeviceType.SensorDrive),
                GetFromType(DeviceType.Motorized3000),
                GetFromType(DeviceType.Motorized5000),
                GetFromType(DeviceType.SYS5000),
                GetFromType(DeviceType.Motorized8000),
                GetFromType(DeviceType.FiberStar),
                GetFromType(DeviceType.SYS1000),
                GetFromType(DeviceType.MotorizedRL3000),
                GetFromType(DeviceType.Motorized3000Objective),
                GetFromType(DeviceType.InverseLab),
                GetFromType(DeviceType.Motorized5000Objective),
                GetFromType(DeviceType.MicroControl),
                GetFromType(DeviceType.MotorizedQE5000),
                GetFromType(DeviceType.FastStepDrive),
                GetFromType(DeviceType.MicroStar),
                GetFromType(DeviceType.Compact),
                GetFromType(DeviceType.MicroDrive),
            };
            // Sub types used by the objective device types. Each entry has a case in
            // SetSubTypeDefaults that sets the X and Y microsteps and currents.
            _DeviceSubTypeList = new StringValuePair<DeviceType>[]
            {
                GetFromType(DeviceType.Motorized3000Objective),
                GetFromType(DeviceType.Motorized3000),
                GetFromType(DeviceType.SYS5000),
                GetFromType(DeviceType.SYS1000),
                GetFromType(DeviceType.MotorizedRL3000),
                GetFromType(DeviceType.Motorized5000Objective),
            };
            // The labels are the literal axis order names, not localized resources, and their
            // order defines the indices used by PplMapSelectedIndex.
            _PplMapList = new StringValuePair<PplMap>[]
            {
                new StringValuePair<PplMap>("XYZ", PplMap.XYZ),
                new StringValuePair<PplMap>("XZY", PplMap.XZY),
                new StringValuePair<PplMap>("YXZ", PplMap.YXZ),
                new StringValuePair<PplMap>("ZXY", PplMap.ZXY),
                new StringValuePair<PplMap>("YZX", PplMap.YZX),
                new StringValuePair<PplMap>("ZYX", PplMap.ZYX),
           };

            // ReactiveCommand.Create wraps these async void methods, so a command counts as
            // finished when its method reaches its first await, while the dialogs continue on
            // their own.
            FocusDisplacementCalibrationCommand = ReactiveCommand.Create(FocusDisplacementCalibrationCommandMethod);
            JoystickCalibrationCommand = ReactiveCommand.Create(JoystickCalibrationCommandMethod);
            AngleSensorCalibrationCommand = ReactiveCommand.Create(AngleSensorCalibrationCommandMethod);
            ZFocusCalibrationCommand = ReactiveCommand.Create(ZFocusCalibrationCommandMethod);
        }

        /// <summary>
        /// Reads the device's settings right away, so the properties hold the device's values when
        /// construction returns and later type changes can apply defaults.
        /// </summary>
        public M2SettingsViewModel(Motion2Device motion) : this()
        {
            _Device = motion;
            LoadValuesFromDevice();
        }
        #endregion

        #region Properties

        public string Description
        {
            get { return _Description; }
            set { this.RaiseAndSetIfChanged(ref _Description, value); }
        }

        public StringValuePair<DeviceType>[] DeviceTypeList
        {
            get { return _DeviceTypeList; }
        }

        /// <summary>
        /// The setter goes through SetDeviceTypeSelectedIndex, which keeps DeviceType, the
        /// description and the linked flags in step with the index.
        /// </summary>
        public int DeviceTypeSelectedIndex
        {
            get { return _DeviceTypeSelectedIndex; }
            set { SetDeviceTypeSelectedIndex(value); }
        }

        /// <summary>
        /// The setter maps the value to its list index and reuses the index path. A value not in
        /// DeviceTypeList is ignored.
        /// </summary>
        public DeviceType DeviceType
        {
            get { return _DeviceType; }
            set { SetDeviceType(value); }
        }

        /// <summary>
        /// True only for Motorized3000Objective, MicroStar and Motorized3000ObjectiveV2. The
        /// property has no field of its own, so SetDeviceTypeSelectedIndex raises its notification
        /// whenever the type changes.
        /// </summary>
        public bool DeviceSubTypeValid
        {
            get { return DeviceType == DeviceType.Motorized3000Objective || DeviceType == DeviceType.MicroStar || DeviceType == DeviceType.Motorized3000ObjectiveV2; }
        }

        public StringValuePair<DeviceType>[] DeviceSubTypeList
        {
            get { return _DeviceSubTypeList; }
        }

        public int DeviceSubTypeSelectedIndex
        {
            get { return _DeviceSubTypeSelectedIndex; }
            set { SetDeviceSubTypeSelectedIndex(value); }
        }

        /// <summary>
        /// Assigning this looks up the value in DeviceSubTypeList and goes through
        /// SetDeviceSubTypeSelectedIndex; a sub type not in that list is ignored.
        /// </summary>
        public DeviceType DeviceSubType
        {
            get { return _DeviceSubType; }
            set { SetDeviceSubType(value); }
        }

        /// <summary>
        /// ApplyDeviceSettings writes this at the end of every run. It then reports whether the
        /// last Apply switched to or from a type for which PPLResetTypes is true.
        /// </summary>
        public bool ResetPPL
        {
            get { return _ResetPPL; }
            set { this.RaiseAndSetIfChanged(ref _ResetPPL, value); }
        }

        public StringValuePair<PplMap>[] PplMapList
        {
            get { return _PplMapList; }
        }

        public int PplMapSelectedIndex
        {
            get { return _PplMapSelectedIndex; }
            set { SetPplMapSelectedIndex(value); }
        }

        /// <summary>
        /// Assigning the map selects its index in PplMapList, so the index and the map stay paired
        /// for the view.
        /// </summary>
        public PplMap PplMap
        {
            get { return _PplMap; }
            set { SetPplMap(value); }
        }

        public bool ControlReverseX
        {
            get { return _ControlReverseX; }
            set { this.RaiseAndSetIfChanged(ref _ControlReverseX, value); }
        }

        public bool ControlReverseY
        {
            get { return _ControlReverseY; }
            set { this.RaiseAndSetIfChanged(ref _ControlReverseY, value); }
        }

        public bool ControlReverseZ
        {
            get { return _ControlReverseZ; }
            set { this.RaiseAndSetIfChanged(ref _ControlReverseZ, value); }
        }

        public double ControlSlowScale
        {
            get { return _ControlSlowScale; }
            set { this.RaiseAndSetIfChanged(ref _ControlSlowScale, value); }
        }

        public double ControlFastScale
        {
            get { return _ControlFastScale; }
            set { this.RaiseAndSetIfChanged(ref _ControlFastScale, value); }
        }

        /// <summary>
        /// Copied from the device itself while loading, not from the settings snapshot, and only
        /// when the snapshot has control settings. ApplyDeviceSettings does not write it back.
        /// </summary>
        public bool PplIsJoystick
        {
            get { return _PplIsJoystick; }
            set { this.RaiseAndSetIfChanged(ref _PplIsJoystick,  value); }
        }

        /// <summary>
        /// The joystick deadzone is sent on its own, while the two joystick scales below are sent
        /// together as one M2JoystickScales.
        /// </summary>
        public double JoystickDeadzone
        {
            get { return _JoystickDeadzone; }
            set { this.RaiseAndSetIfChanged(ref _JoystickDeadzone, value); }
        }

        public double JoystickNormalScale
        {
            get { return _JoystickNormalScale; }
            set { this.RaiseAndSetIfChanged(ref _JoystickNormalScale, value); }
        }

        public double JoystickPressedScale
        {
            get { return _JoystickPressedScale; }
            set { this.RaiseAndSetIfChanged(ref _JoystickPressedScale, value); }
        }

        /// <summary>
        /// LoadValuesFromDevice writes this field directly, so no change notification is raised for
        /// the loaded value.
        /// </summary>
        public bool ReverseMultiUseWheel
        {
            get { return _ReverseMultiUseWheel; }
            set { this.RaiseAndSetIfChanged(ref _ReverseMultiUseWheel, value); }
        }

        /// <summary>
        /// CanHaveZFocus, HasApproach and HasObjective are derived from the device type by
        /// UpdateDeviceTypeLinkedValues. They are never sent to the device.
        /// </summary>
        public bool CanHaveZFocus
        {
            get { return _CanHaveZFocus; }
            set { this.RaiseAndSetIfChanged(ref _CanHaveZFocus, value); }
        }

        public bool HasApproach
        {
            get { return _HasApproach; }
            set { this.RaiseAndSetIfChanged(ref _HasApproach, value); }
        }

        public bool HasObjective
        {
            get { return _HasObjective; }
            set { this.RaiseAndSetIfChanged(ref _HasObjective, value); }
        }

        public double ObjectiveSpeed
        {
            get { return _ObjectiveSpeed;}
            set { this.RaiseAndSetIfChanged(ref _ObjectiveSpeed, value);}
        }

        /// <summary>
        /// The getter converts the raw field to microns. The setter converts back before comparing,
        /// so change detection works on raw units. Defaults assigns 10000 here, meaning microns.
        /// </summary>
        public double ObjectiveLiftDistance
        {
            get { return _ObjectiveLiftDistance.M8RawToMicrons(); }
            set { this.RaiseAndSetIfChanged(ref _ObjectiveLiftDistance, value.MicronsToM8Raw()); }
        }

        /// <summary>
        /// The focus displacement wizard fills this with the Z difference in microns between its
        /// two readings. The value reaches the device only on the next Apply.
        /// </summary>
        public double ObjectiveDisplacementDistance
        {
            get { return _ObjectiveDisplacementDistance.M8RawToMicrons(); }
            set { this.RaiseAndSetIfChanged(ref _ObjectiveDisplacementDistance, value.MicronsToM8Raw()); }
        }

        public string ObjectiveFrontDescription
        {
            get { return _ObjectiveFrontDescription; }
            set { this.RaiseAndSetIfChanged(ref _ObjectiveFrontDescription, value);}
        }

        public string ObjectiveRearDescription
        {
            get { return _ObjectiveRearDescription; }
            set { this.RaiseAndSetIfChanged(ref _ObjectiveRearDescription, value);}
        }

        public ReactiveCommand<Unit, Unit> FocusDisplacementCalibrationCommand { get; }
        public ReactiveCommand<Unit, Unit> JoystickCalibrationCommand { get; }
        public ReactiveCommand<Unit, Unit> AngleSensorCalibrationCommand { get; }
        public ReactiveCommand<Unit, Unit> ZFocusCalibrationCommand { get; }

        /// <summary>
        /// On Apply, TopSpeed and Acceleration are each written twice, through the normal setter
        /// and the J-prefixed one. AccelerationZ has only a single setter call.
        /// </summary>
        public double TopSpeed
        {
            get { return _TopSpeed; }
            set { this.RaiseAndSetIfChanged(ref _TopSpeed, value); }
        }

        public double Acceleration
        {
            get { return _Acceleration; }
            set { this.RaiseAndSetIfChanged(ref _Acceleration, value); }
        }

        public double TopSpeedZ
        {
            get { return _TopSpeedZ; }
            set { this.RaiseAndSetIfChanged(ref _TopSpeedZ, value); }
        }

        public double AccelerationZ
        {
            get { return _AccelerationZ; }
            set { this.RaiseAndSetIfChanged(ref _AccelerationZ, value); }
        }

        /// <summary>
        /// These are raw ushort values copied from and written to the device unchanged; the view
        /// model applies no scaling or range check to them.
        /// </summary>
        public ushort XRun
        {
            get { return _XRun; }
            set { this.RaiseAndSetIfChanged(ref _XRun, value); }
        }

        public ushort XStandby
        {
            get { return _XStandby; }
            set { this.RaiseAndSetIfChanged(ref _XStandby, value); }
        }

        public ushort YRun
        {
            get { return _YRun; }
            set { this.RaiseAndSetIfChanged(ref _YRun, value); }
        }

        public ushort YStandby
        {
            get { return _YStandby; }
            set { this.RaiseAndSetIfChanged(ref _YStandby, value); }
        }

        public ushort ZRun
        {
            get { return _ZRun; }
            set { this.RaiseAndSetIfChanged(ref _ZRun, value); }
        }

        public ushort ZStandby
        {
            get { return _ZStandby; }
            set { this.RaiseAndSetIfChanged(ref _ZStandby, value); }
        }

        public ushort ARun
        {
            get { return _ARun; }
            set { this.RaiseAndSetIfChanged(ref _ARun, value); }
        }

        public ushort AStandby
        {
            get { return _AStandby; }
            set { this.RaiseAndSetIfChanged(ref _AStandby, value); }
        }

        public ushort XUStep
        {
            get { return _XUStep; }
            set { this.RaiseAndSetIfChanged(ref _XUStep, value); }
        }

        public ushort YUStep
        {
            get { return _YUStep; }
            set { this.RaiseAndSetIfChanged(ref _YUStep, value); }
        }

        public ushort ZUStep
        {
            get { return _ZUStep; }
            set { this.RaiseAndSetIfChanged(ref _ZUStep, value); }
        }

        public ushort AUStep
        {
            get { return _AUStep; }
            set { this.RaiseAndSetIfChanged(ref _AUStep, value); }
        }

        public ushort XScale
        {
            get { return _XScale; }
            set { this.RaiseAndSetIfChanged(ref _XScale, value); }
        }

        public ushort YScale
        {
            get { return _YScale; }
            set { this.RaiseAndSetIfChanged(ref _YScale, value); }
        }

        public ushort ZScale
        {
            get { return _ZScale; }
            set { this.RaiseAndSetIfChanged(ref _ZScale, value); }
        }

        public ushort AScale
        {
            get { return _AScale; }
            set { this.RaiseAndSetIfChanged(ref _AScale, value); }
        }

        /// <summary>
        /// These are the motor direction flags, sent with SetRDX to SetRDA. They are separate from
        /// the control reversals sent with SetRX, SetRY and SetRZ.
        /// </summary>
        public bool ReverseX
        {
            get { return _ReverseX; }
            set { this.RaiseAndSetIfChanged(ref _ReverseX, value); }
        }

        public bool ReverseY
        {
            get { return _ReverseY; }
            set { this.RaiseAndSetIfChanged(ref _ReverseY, value); }
        }

        public bool ReverseZ
        {
            get { return _ReverseZ; }
            set { this.RaiseAndSetIfChanged(ref _ReverseZ, value); }
        }

        public bool ReverseA
        {
            get { return _ReverseA; }
            set { this.RaiseAndSetIfChanged(ref _ReverseA, value); }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Copies the snapshot into the properties, skipping each nullable value or missing
        /// sub-object so the previous values remain. Properties are set through their setters, so
        /// the type and sub type run their index logic. Because _Loaded is still false at that
        /// point, Defaults does not replace the values read afterwards.
        /// </summary>
        private void LoadValuesFromDevice()
        {
            if (_Device != null)
            {
                // The snapshot is stored so that ApplyDeviceSettings can later find out which
                // values the user changed.
                _Settings = _Device.GetSettings();
                if (_Settings.Description != null)
                {
                    Description = _Settings.Description;
                }
                if (_Settings.DeviceType != null) 
                {
                    // With _Loaded false, this only moves the selection and refreshes the linked
                    // flags; type defaults are not applied over the values read below.
                    DeviceType = (DeviceType)_Settings.DeviceType;
                }
                if(_Settings.DeviceSubType != null)
                {
                    DeviceSubType = (DeviceType)_Settings.DeviceSubType;
                }

                if(_Settings.TopSpeed != null)
                {
                    TopSpeed = (double)_Settings.TopSpeed;
                }

                if(_Settings.Acceleration != null)
                {
                    Acceleration = (double)_Settings.Acceleration;
                }

                if(_Settings.TopSpeedZ != null)
                {
                    TopSpeedZ = (double)_Settings.TopSpeedZ;
                }

                if(_Settings.AccelerationZ != null)
                {
                    AccelerationZ = (double)_Settings.AccelerationZ;
                }

                if(_Settings.ControlSettings != null)
                {
                    // The map goes through SetPplMap, so PplMapSelectedIndex follows it when the
                    // map is found in PplMapList.
                    PplMap = _Settings.ControlSettings.Map;
                    ControlReverseX = _Settings.ControlSettings.ReverseX;
                    ControlReverseY = _Settings.ControlSettings.ReverseY;
                    ControlReverseZ = _Settings.ControlSettings.ReverseZ;
                    _ReverseMultiUseWheel = _Settings.ControlSettings.ReverseMultiUseWheel;
                    if(_Settings.ControlSettings.SlowScale != null)
                    {
                        ControlSlowScale = (double)_Settings.ControlSettings.SlowScale;
                    }
                    if(_Settings.ControlSettings.FastScale != null)
                    {
                        ControlFastScale = (double)_Settings.ControlSettings.FastScale;
                    }
                    PplIsJoystick = _Device.PPLIsJoystick;
                    if (_Settings.ControlSettings.JoystickDeadzone != null)
                    {
                        JoystickDeadzone = (double)_Settings.ControlSettings.JoystickDeadzone;
                    }
                    if (_Settings.ControlSettings.JoystickNormalScale != null)
                    {
                        JoystickNormalScale = (double)_Settings.ControlSettings.JoystickNormalScale;
                    }
                    if (_Settings.ControlSettings.JoystickPressedScale != null)
                    {
                        JoystickPressedScale = (double)_Settings.ControlSettings.JoystickPressedScale;
                    }
                }

                if(_Settings.ObjectiveSettings != null)
                {
                    // Missing objective numbers become 0 through GetValueOrDefault, unlike the
                    // other nullable values above, which are left unchanged when missing. Missing
                    // descriptions fall back to Rear and Front.
                    ObjectiveSpeed = _Settings.ObjectiveSettings.Speed.GetValueOrDefault();
                    ObjectiveLiftDistance = _Settings.ObjectiveSettings.LiftDistance.GetValueOrDefault();
                    ObjectiveDisplacementDistance = _Settings.ObjectiveSettings.DisplacementDistance.GetValueOrDefault();
                    ObjectiveRearDescription = _Settings.ObjectiveSettings.Description1 ?? "Rear";
                    ObjectiveFrontDescription = _Settings.ObjectiveSettings.Description2 ?? "Front";
                }

                // The currents are copied only when the snapshot has the sub-object; otherwise
                // ApplyDeviceSettings later sends the pair unconditionally.
                if(_Settings.XCurrents != null)
                {
                    XRun = _Settings.XCurrents.Run;
                    XStandby = _Settings.XCurrents.Standby;
                }

                if(_Settings.YCurrents != null)
                {
                    YRun = _Settings.YCurrents.Run;
                    YStandby = _Settings.YCurrents.Standby;
                }

                if(_Settings.ZCurrents != null)
                {
                    ZRun = _Settings.ZCurrents.Run;
                    ZStandby = _Settings.ZCurrents.Standby;
                }

                if(_Settings.ACurrents != null)
                {
                    ARun = _Settings.ACurrents.Run;
                    AStandby = _Settings.ACurrents.Standby;
                }

                // Microsteps, scales and direction flags are not nullable in the snapshot, so they
                // are copied without checks.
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

                // Set last, so every setter above ran with defaults disabled. From here on, a type
                // or sub type change refills defaults.
                _Loaded = true;
            }
        }
        
        /// <summary>
        /// Starts the writes on a thread pool task and returns at once without waiting for it, so
        /// the device may still be receiving values after Apply returns.
        /// </summary>
        public override void Apply()
        {
            Task.Run(ApplyDeviceSettings);
        }

        /// <summary>
        /// Refills the editable values with defaults for the current DeviceType. Shared values are
        /// set first, then the switch sets slow scale, currents, microsteps and top speed per type.
        /// TopSpeedZ, the axis scales and the objective displacement are left as they are.
        /// </summary>
        public override void Defaults()
        {
            // Run and standby start at 545 and 330. A type with no case in the switch still gets
            // these currents on all four axes but keeps its previous slow scale, microsteps and
            // top speed.
            ushort run = 545;
            ushort standby = 330;
            // The objective cases clear this flag because their X and Y currents and microsteps
            // come from SetSubTypeDefaults instead of the shared run and standby values.
            bool xyCurr = true;
            
            PplMap = PplMap.XYZ;
            ControlReverseX = true;
            ControlReverseY = true;
            ControlReverseZ = true;
            ControlFastScale = 80;
            ReverseMultiUseWheel = false;
            JoystickDeadzone = 0.1;
            JoystickNormalScale = 0.2;
            JoystickPressedScale = 1;
            // The value is in microns; the property setter converts it to raw units before storing
            // it.
            ObjectiveLiftDistance = 10000;
            ObjectiveSpeed = 300;
            ObjectiveRearDescription = "Rear";
            ObjectiveFrontDescription = "Front";
            ReverseX = false;
            ReverseY = false;
            ReverseZ = false;
            ReverseA = false;
            Acceleration = 19500;
            AccelerationZ = 19500;
            // Example: for SYS1000 the case below sets run to 460 and standby to 330. Since xyCurr
            // stays true, all four axes get 460/330, X and Y microsteps become 2540, Z and A
            // become 2000, and top speed becomes 4500.
            switch (DeviceType)
            {
                case DeviceType.StepDrive:
                case DeviceType.SensorDrive:
                case DeviceType.Motorized3000:
                case DeviceType.MotorizedQE3000:
                case DeviceType.MotorizedRL3000:
                    ControlSlowScale = 0.5;
                    run = 460;
                    standby = 330;
                    XUStep = 2000;
                    YUStep = 2000;
                    ZUStep = 2000;
                    AUStep = 2000;
                    TopSpeed = 3800;
                    break;
                case DeviceType.SYS5000:
                case DeviceType.Motorized5000:
                case DeviceType.Motorized8000:
                case DeviceType.MicroControl:
                case DeviceType.MotorizedQE5000:
                case DeviceType.FastStepDrive:
                case DeviceType.Compact:
                case DeviceType.MicroDrive:
                    ControlSlowScale = 0.1;
                    run = 545;
                    standby = 330;
                    XUStep = 1600;
                    YUStep = 1600;
                    ZUStep = 1600;
                    AUStep = 1600;
                    TopSpeed = 2300;
                    break;
                case DeviceType.FiberStar:
                    ControlSlowScale = 0.1;
                    run = 545;
                    standby = 450;
                    XUStep = 1600;
                    YUStep = 1600;
                    ZUStep = 1600;
                    AUStep = 1600;
                    TopSpeed = 2300;
                    break;

                case DeviceType.SYS1000:
                    ControlSlowScale = 0.1;
                    run = 460;
                    standby = 330;
                    XUStep = 2540;
                    YUStep = 2540;
                    ZUStep = 2000;
                    AUStep = 2000;
                    TopSpeed = 4500;
                    break;
                case DeviceType.Motorized3000Objective:
                    ControlSlowScale = 0.5;
                    run = 460;
                    standby = 330;
                    ZUStep = 2000;
                    AUStep = 2000;
                    // X and Y depend on the sub type. With sub type SYS5000 they become run 330,
                    // standby 235 and 1600 microsteps, while Z and A get 460 and 330 from this
                    // case.
                    SetSubTypeDefaults();
                    xyCurr = false;
                    TopSpeed = 2300;
                    break;
                case DeviceType.MicroStar:
                    ControlSlowScale = 0.5;
                    run = 624;
                    standby = 450;
                    ZUStep = 2000;
                    AUStep = 2000;
                    SetSubTypeDefaults();
                    xyCurr = false;
                    TopSpeed = 2300;
                    break;
                // These two types set X and Y microsteps directly and keep xyCurr true, so their X
                // and Y currents come from the shared 460/330 instead of from the sub type.
                case DeviceType.Motorized5000Objective:
                case DeviceType.InverseLab:
                    ControlSlowScale = 0.5;
                    run = 460;
                    standby = 330;
                    XUStep = 2540;
                    YUStep = 2540;
                    ZUStep = 1600;
                    AUStep = 1600;
                    TopSpeed = 2300;
                    break;
                case DeviceType.Motorized3000ObjectiveV2:
                case DeviceType.Motorized5000ObjectiveV2:
                    ControlSlowScale = 0.5;
                    run = 624;
                    standby = 450;
                    ZUStep = 1600;
                    AUStep = 1600;
                    // Same sub type path as the other objective cases, with 624/450 currents on Z
                    // and A and 1600 microsteps there.
                    SetSubTypeDefaults();
                    xyCurr = false;
                    TopSpeed = 2300;
                    break;
            }
           
            // Within Defaults the description is replaced by the type's display name
            // unconditionally, even if the user had typed a custom one.
            Description = GetTypeString(DeviceType);
            // X and Y currents are skipped for the objective types, so the values
            // SetSubTypeDefaults just set are not overwritten.
            if (xyCurr)
            {
                XRun = run;
                XStandby = standby;
                YRun = run;
                YStandby = standby;

            }
            ZRun = run;
            ZStandby = standby;
            ARun = run;
            AStandby = standby;
            // The log message uses the device's connection name, so it is only written when a
            // device is present.
            if (_Device != null)
            {
                Log.Information("M2 defaults set (Device {Device})", _Device.ConnectionName);
            }
        }

        /// <summary>
        /// Sets only the X and Y microsteps and currents from DeviceSubType; a sub type with no
        /// case leaves them unchanged. Defaults calls it for objective types, and a sub type change
        /// calls it after loading whatever the current DeviceType is.
        /// </summary>
        private void SetSubTypeDefaults()
        {
            switch (DeviceSubType)
            {
                case DeviceType.SensorDrive:
                case DeviceType.Motorized3000:
                case DeviceType.MotorizedRL3000:
                    XUStep = 2000;
                    YUStep = 2000;
                    XRun = 460;
                    YRun = 460;
                    XStandby = 330;
                    YStandby = 330;
                    break;
                case DeviceType.SYS1000:
                case DeviceType.Motorized3000Objective:
                case DeviceType.Motorized5000Objective:
                case DeviceType.MicroStar:
                    XUStep = 2540;
                    YUStep = 2540;
                    XRun = 460;
                    YRun = 460;
                    XStandby = 330;
                    YStandby = 330;
                    break;
                case DeviceType.SYS5000:
                    XUStep = 1600;
                    YUStep = 1600;
                    XRun = 330;
                    YRun = 330;
                    XStandby = 235;
                    YStandby = 235;
                    break;
            }
        }

        /// <summary>
        /// Sets the three feature flags for the current DeviceType; a type without a case keeps the
        /// previous flags. SetDeviceTypeSelectedIndex calls it only when the underlying type
        /// actually changes.
        /// </summary>
        private void UpdateDeviceTypeLinkedValues()
        {
            switch (DeviceType)
            {
                case DeviceType.SYS1000:
                case DeviceType.SYS5000:
                case DeviceType.StepDrive:
                case DeviceType.SensorDrive:
                case DeviceType.Motorized3000:
                case DeviceType.MotorizedQE3000:
                case DeviceType.Motorized8000:
                case DeviceType.QuadControl:
                case DeviceType.MicroControl:
                case DeviceType.MotorizedRL3000:
                case DeviceType.Motorized5000Objective:
                    // Example: Motorized3000 lands in this group, so the objective and approach
                    // options are hidden while Z focus is offered.
                    HasObjective = false;
                    HasApproach = false;
                    CanHaveZFocus = true;
                    break;
                case DeviceType.Motorized3000ObjectiveV2:
                case DeviceType.Motorized5000ObjectiveV2:
                    HasObjective = false;
                    HasApproach = false;
                    CanHaveZFocus = false;
                    break;
                case DeviceType.MicroStar:
                case DeviceType.Motorized3000Objective:
                    HasObjective = true;
                    HasApproach = false;
                    CanHaveZFocus = false;
                    break;
                case DeviceType.InverseLab:
                    HasObjective = false;
                    HasApproach = false;
                    CanHaveZFocus = false;
                    break;
                case DeviceType.Motorized5000:
                case DeviceType.FiberStar:
                case DeviceType.MotorizedQE5000:
                case DeviceType.FastStepDrive:
                case DeviceType.Compact:
                    HasObjective = false;
                    HasApproach = true;
                    CanHaveZFocus = false;
                    break;
                case DeviceType.MicroDrive:
                    HasObjective = false;
                    HasApproach = true;
                    CanHaveZFocus = false;
                    break;
            }
        }

        /// <summary>
        /// Linear search of DeviceTypeList that passes each matching index on. A type not present
        /// is ignored without error.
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
        /// Shared path for type changes from both the index setter and the DeviceType setter.
        /// Out-of-range or unchanged indices are ignored. When the type changes, the description
        /// follows the new type only if it still equals the old type's display name, ignoring case.
        /// The flags are then refreshed and the dependent properties announced, and after loading
        /// Defaults overwrites the type-specific values.
        /// </summary>
        private void SetDeviceTypeSelectedIndex(int index)
        {
            if (_DeviceTypeSelectedIndex != index && index < DeviceTypeList.Length && index >= 0)
            {
                _DeviceTypeSelectedIndex = index;
                this.RaisePropertyChanged(nameof(DeviceTypeSelectedIndex));
                DeviceType type = DeviceTypeList[_DeviceTypeSelectedIndex].Value;
                if (type != _DeviceType)
                {
                    //Update description
                    if (Description.ToLower().Equals(GetTypeString(_DeviceType).ToLower()))
                    {
                        Description = GetTypeString(type);
                    }
                    // Assigned only after the description check, because that check needs the old
                    // type's display name.
                    _DeviceType = type;
                    UpdateDeviceTypeLinkedValues();
                    this.RaisePropertyChanged(nameof(DeviceType));
                    this.RaisePropertyChanged(nameof(DeviceSubTypeValid));
                }

                //If the editor has just been opened dont return default values
                if (_Loaded)
                {
                    // Defaults also replaces Description with the new type's name, so after
                    // loading a type change overwrites even a custom description.
                    Defaults();
                }
            }
        }
        /// <summary>
        /// Same lookup as SetDeviceType, over the sub type list.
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
        /// Mirrors SetDeviceTypeSelectedIndex for sub types, but without any description or flag
        /// handling. After loading it refills only the X and Y values through SetSubTypeDefaults.
        /// </summary>
        private void SetDeviceSubTypeSelectedIndex(int index)
        {
            if (_DeviceSubTypeSelectedIndex != index && index < DeviceSubTypeList.Length && index >= 0)
            {
                _DeviceSubTypeSelectedIndex = index;
                this.RaisePropertyChanged(nameof(DeviceSubTypeSelectedIndex));
                DeviceType subType = DeviceSubTypeList[_DeviceSubTypeSelectedIndex].Value;
                if (subType != _DeviceSubType)
                {
                    _DeviceSubType = subType;
                    this.RaisePropertyChanged(nameof(DeviceSubType));
                }

                //If the editor has just been opened dont return default values
                if (_Loaded)
                {
                    SetSubTypeDefaults();
                }
            }

        }

        /// <summary>
        /// Asks the converter for the display text using the invariant culture. If no string comes
        /// back, "-" is used, so list labels and descriptions are never null.
        /// </summary>
        private string GetTypeString(DeviceType type)
        {
            return _DeviceTypeStringConverter.Convert(type, typeof(string), null, System.Globalization.CultureInfo.InvariantCulture) as string ?? "-";
        }
        /// <summary>
        /// Pairs a type with its display name for the selection lists; the name is fixed when the
        /// list is built in the constructor.
        /// </summary>
        private StringValuePair<DeviceType> GetFromType(DeviceType type)
        {

            return new StringValuePair<DeviceType>(GetTypeString(type), type);
        }

        /// <summary>
        /// Linear search of PplMapList; a map not in the list leaves the selection unchanged.
        /// </summary>
        private void SetPplMap(PplMap map)
        {
            for(int i =0; i < PplMapList.Length; i++)
            {
                if(PplMapList[i].Value == map)
                {
                    SetPplMapSelectedIndex(i);
                }
            }
        }

        /// <summary>
        /// Moves the selection and announces the index, then announces PplMap only when the stored
        /// map actually differs.
        /// </summary>
        private void SetPplMapSelectedIndex(int index)
        {
            if (_PplMapSelectedIndex != index && index < PplMapList.Length && index >= 0) 
            { 
                _PplMapSelectedIndex = index;
                this.RaisePropertyChanged(nameof(PplMapSelectedIndex));
                PplMap map = PplMapList[_PplMapSelectedIndex].Value;
                if(map != _PplMap)
                {
                    _PplMap = map;
                    this.RaisePropertyChanged(nameof(PplMap));
                }
            }
        }

        /// <summary>
        /// Measures the objective displacement. The user confirms two positions in turn, and the Z
        /// position read after each confirmation is converted to microns; the start minus the end
        /// becomes ObjectiveDisplacementDistance. For example, a start of 12000 µm and an end of
        /// 9500 µm gives 2500 µm. Cancelling either dialog, or a missing VolatileInfo, leaves the
        /// value unchanged.
        /// </summary>
        private async void FocusDisplacementCalibrationCommandMethod()
        {
            if(_Device != null)
            {
                var props = new AlertDialogBuilderParams
                {
                    ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_FocusCalibrationHeader"),
                    SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_FocusCalibrationStep1"),
                    StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                    NegativeResult = new DialogResult("cancel"),
                    Borderless = true,
                    DialogButtons = new DialogButton[] {new DialogButton {Content = DynamicResource.GetString("Cancel"), Result = "cancel"}, new DialogButton {Content = DynamicResource.GetString("Next"), Result = "next"}},
                };

                var rr = await DialogHelper.CreateAlertDialog(props).ShowDialog(GlobalWindows.SettingsWindow);
                if(rr.GetResult == "next")
                {
                    // Waits half a second, blocking the current thread, before the Z position is
                    // read.
                    Thread.Sleep(500);
                    if(_Device.VolatileInfo != null)
                    {
                        double start = _Device.VolatileInfo.Z.M8RawToMicrons();
                        props = new AlertDialogBuilderParams
                        {
                            ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_FocusCalibrationHeader"),
                            SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_FocusCalibrationStep2"),
                            StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                            NegativeResult = new DialogResult("cancel"),
                            Borderless = true,
                            DialogButtons = new DialogButton[] {new DialogButton {Content = DynamicResource.GetString("Cancel"), Result = "cancel"}, new DialogButton {Content = DynamicResource.GetString("Finish"), Result = "finish"}},
                        };
                        var rrr = await DialogHelper.CreateAlertDialog(props).ShowDialog(GlobalWindows.SettingsWindow);
                        if (rrr.GetResult == "finish")
                        {
                            Thread.Sleep(500);
                            if (_Device.VolatileInfo != null)
                            {
                                double end = _Device.VolatileInfo.Z.M8RawToMicrons();
                                // The result is only stored in the view model. ApplyDeviceSettings
                                // sends the raw field later if it differs from the snapshot.
                                ObjectiveDisplacementDistance = start - end;
                            }
                            
                        }
                    }
                    
                }
            }
            
        }

        /// <summary>
        /// Calibrates the joystick centre, then turns range calibration on while the user moves and
        /// twists the stick, and turns it off afterwards. The range_calibration flag ensures range
        /// mode is ended whatever the user answers in the later dialogs; the answer to the twist
        /// dialog is not checked.
        /// </summary>
        private async void JoystickCalibrationCommandMethod()
        {
            if (_Device != null)
            {
                bool range_calibration = false;
                var props = new AlertDialogBuilderParams
                {
                    ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_JoystickCalibrateCenterHeader"),
                    SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_JoystickCalibrateCenterStep"),
                    StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                    NegativeResult = new DialogResult("cancel"),
                    Borderless = true,
                    DialogButtons = new DialogButton[] {new DialogButton {Content = DynamicResource.GetString("Cancel"), Result = "cancel"}, new DialogButton {Content = DynamicResource.GetString("OK"), Result = "ok"}},
                };

                var rr = await DialogHelper.CreateAlertDialog(props).ShowDialog(GlobalWindows.SettingsWindow);
                if (rr.GetResult == "ok")
                {
                    // The centre is calibrated when the first dialog is confirmed, and range mode
                    // starts immediately after it.
                    _Device.Interface.CalibrateJoystickCenter();
                    _Device.Interface.CalibrateJoystickRange(true);
                    range_calibration = true;
                    props = new AlertDialogBuilderParams
                    {
                        ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_JoystickCalibrateRangeHeader"),
                        SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_JoystickCalibrateRangeStep"),
                        StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                        NegativeResult = new DialogResult("cancel"),
                        Borderless = true,
                        DialogButtons = new DialogButton[] {new DialogButton {Content = DynamicResource.GetString("Cancel"), Result = "cancel"}, new DialogButton {Content = DynamicResource.GetString("OK"), Result = "ok"}},
                    };

                    var rrr = await DialogHelper.CreateAlertDialog(props).ShowDialog(GlobalWindows.SettingsWindow);
                    if (rrr.GetResult == "ok")
                    {
                        props = new AlertDialogBuilderParams
                        {
                            ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_JoystickCalibrateTwistRangeHeader"),
                            SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_JoystickCalibrateTwistRangeStep"),
                            StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                            NegativeResult = new DialogResult("cancel"),
                            Borderless = true,
                            DialogButtons = new DialogButton[] { new DialogButton { Content = DynamicResource.GetString("Cancel"), Result = "cancel" }, new DialogButton { Content = DynamicResource.GetString("OK"), Result = "ok" } },
                        };
                       
                        await DialogHelper.CreateAlertDialog(props).ShowDialog(GlobalWindows.SettingsWindow);
                    }
                }
                // This runs after any outcome of the range and twist dialogs, including cancel, so
                // the device does not stay in range mode.
                if(range_calibration)
                {
                    _Device.Interface.CalibrateJoystickRange(false);
                }
            }
        }

        /// <summary>
        /// Calibrates the angle sensor at +90, -90 and zero degrees in that order, each after a
        /// Next confirmation. Cancelling stops the sequence but keeps the steps already sent.
        /// FiberStar devices get one extra instruction dialog that must be answered Done before any
        /// step runs.
        /// </summary>
        private async void AngleSensorCalibrationCommandMethod()
        {
            if(_Device != null)
            {
                // The same angle is formatted into the instructions and sent to the device, first
                // as given and then negated.
                int angle = 90;
                var props = new AlertDialogBuilderParams
                {
                    ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationHeader"),
                    SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationAreYouSure"),
                    StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                    NegativeResult = new DialogResult("no"),
                    Borderless = true,
                    DialogButtons = new DialogButton[] {new DialogButton {Content = DynamicResource.GetString("NO"), Result = "no"}, new DialogButton {Content = DynamicResource.GetString("YES"), Result = "yes"}},
                };

                var rr = await DialogHelper.CreateAlertDialog(props).ShowDialog(GlobalWindows.SettingsWindow);
                if(rr.GetResult == "yes")
                {
                    if(DeviceType == DeviceType.FiberStar)
                    {
                        props = new AlertDialogBuilderParams
                        {
                            ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationMicroStarHeader"),
                            SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationMicroStarStep"),
                            StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                            NegativeResult = new DialogResult("cancel"),
                            Borderless = true,
                            DialogButtons = new DialogButton[] {new DialogButton {Content = DynamicResource.GetString("Cancel"), Result = "cancel"}, new DialogButton {Content = DynamicResource.GetString("DONE"), Result = "done"}},
                        };
                        var r = await DialogHelper.CreateAlertDialog(props).ShowDialog(GlobalWindows.SettingsWindow);
                        // Any answer other than done, including the cancel result a dismissed
                        // dialog yields, ends the wizard before anything is sent.
                        if(r.GetResult != "done")
                        {
                            return;
                        } 
                    }
                    props = new AlertDialogBuilderParams
                    {
                        ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationHeader"),
                        SupportingText = string.Format(DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationStep"), angle),
                        StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                        NegativeResult = new DialogResult("cancel"),
                        Borderless = true,
                        DialogButtons = new DialogButton[] {new DialogButton {Content = DynamicResource.GetString("Cancel"), Result = "cancel"}, new DialogButton {Content = DynamicResource.GetString("Next"), Result = "next"}},
                    };
                    var rrr = await DialogHelper.CreateAlertDialog(props).ShowDialog(GlobalWindows.SettingsWindow);
                    if(rrr.GetResult == "next")
                    {
                        // The positive angle is recorded only after the user confirms; the next
                        // dialog then asks for the negated angle.
                        _Device.Interface.CalibrateAngle(angle);

                        props = new AlertDialogBuilderParams
                        {
                            ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationHeader"),
                            SupportingText = string.Format(DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationStep"), -angle),
                            StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                            NegativeResult = new DialogResult("cancel"),
                            Borderless = true,
                            DialogButtons = new DialogButton[] {new DialogButton {Content = DynamicResource.GetString("Cancel"), Result = "cancel"}, new DialogButton {Content = DynamicResource.GetString("Next"), Result = "next"}},
                        };
                        var rrrr = await DialogHelper.CreateAlertDialog(props).ShowDialog(GlobalWindows.SettingsWindow);
                        if(rrrr.GetResult == "next")
                        {
                            _Device.Interface.CalibrateAngle(-angle);

                            props = new AlertDialogBuilderParams
                            {
                                ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationHeader"),
                                SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_AngleCalibrationStep"),
                                StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                                NegativeResult = new DialogResult("cancel"),
                                Borderless = true,
                                DialogButtons = new DialogButton[] {new DialogButton {Content = DynamicResource.GetString("Cancel"), Result = "cancel"}, new DialogButton {Content = DynamicResource.GetString("Next"), Result = "next"}},
                            };
                            var rrrrr = await DialogHelper.CreateAlertDialog(props).ShowDialog(GlobalWindows.SettingsWindow);
                            if(rrrrr.GetResult == "next")
                            {
                                // The zero point is recorded last, after both end angles have been
                                // sent.
                                _Device.Interface.CalibrateAngleZero();
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Asks for a non-negative integer distance and then which part moves. It records two Z
        /// calibration positions on the device and passes the distance with the second. The
        /// objective branch shows one extra instruction before the first position, while the sample
        /// branch records the first position as soon as it is chosen.
        /// </summary>
        private async void ZFocusCalibrationCommandMethod()
        {
            if(_Device != null)
            {
                var props = new TextFieldDialogBuilderParams
                {
                    ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationHeader"),
                    SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationDistance"),
                    StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                    NegativeResult = new DialogResult("no"),
                    Borderless = true,
                    TextFields =  new[]
                    {
                        new TextFieldBuilderParams
                        {
                            // The text field is validated by ValidateZCalibrateDistance, which
                            // accepts only non-negative integers.
                            Classes = "outline",
                            Label = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationDistanceLabel"),
                            MaxCountChars = 24,
                            Validater = ValidateZCalibrateDistance
                        },
                    },
                    DialogButtons = new DialogButton[] {new DialogButton {Content = DynamicResource.GetString("Cancel"), Result = "cancel"}, new DialogButton {Content = DynamicResource.GetString("Next"), Result = "next"}},
                };

                TextFieldDialogResult rr = await DialogHelper.CreateTextFieldDialog(props).ShowDialog(GlobalWindows.SettingsWindow);
                if (rr.GetResult == "next")
                {
                    string text = rr.GetFieldsResult()[0].Text;
                    // The distance is read from the single text field. The same number is shown in
                    // the later instructions and passed to ZCalibrationPosition2.
                    int distance = Convert.ToInt32(text);
                    var aa = new AlertDialogBuilderParams
                    {
                        ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationHeader"),
                        SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationMotorQuestion"),
                        StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                        NegativeResult = new DialogResult("cancel"),
                        Borderless = true,
                        DialogButtons = new DialogButton[] {new DialogButton {Content = DynamicResource.GetString("Cancel"), Result = "cancel"}, new DialogButton {Content = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationObjective"), Result = "objective"}, new DialogButton {Content = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationSample"), Result = "sample"}},
                    };
                    var rrr = await DialogHelper.CreateAlertDialog(aa).ShowDialog(GlobalWindows.SettingsWindow);
                    if (rrr.GetResult == "sample")
                    {
                        // The first position is recorded as soon as sample is chosen; cancelling
                        // the next dialog leaves the second position unsent.
                        _Device.Interface.ZCalibrationPosition1();
                        aa = new AlertDialogBuilderParams
                        {
                            ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationHeader"),
                            SupportingText = string.Format(DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationCaliper"), distance),
                            StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                            NegativeResult = new DialogResult("no"),
                            Borderless = true,
                            DialogButtons = new DialogButton[] {new DialogButton {Content = DynamicResource.GetString("Cancel"), Result = "cancel"}, new DialogButton {Content = DynamicResource.GetString("OK"), Result = "ok"}},
                        };
                        var rrrr = await DialogHelper.CreateAlertDialog(aa).ShowDialog(GlobalWindows.SettingsWindow);
                        if (rrrr.GetResult == "ok")
                        {
                            _Device.Interface.ZCalibrationPosition2(distance);
                        }
                    }
                    else if (rrr.GetResult == "objective")
                    {
                        aa = new AlertDialogBuilderParams
                        {
                            ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationHeader"),
                            SupportingText = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationObjectiveStep1"),
                            StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                            NegativeResult = new DialogResult("no"),
                            Borderless = true,
                            DialogButtons = new DialogButton[] {new DialogButton {Content = DynamicResource.GetString("Cancel"), Result = "cancel"}, new DialogButton {Content = DynamicResource.GetString("OK"), Result = "ok"}},
                        };
                        var r1 = await DialogHelper.CreateAlertDialog(aa).ShowDialog(GlobalWindows.SettingsWindow);
                        if (r1.GetResult == "ok")
                        {
                            // In the objective branch, the first position is recorded only after
                            // the extra instruction dialog is confirmed.
                            _Device.Interface.ZCalibrationPosition1();
                            aa = new AlertDialogBuilderParams
                            {
                                ContentHeader = DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationHeader"),
                                SupportingText = string.Format(DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationObjectiveStep2"), distance),
                                StartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                                NegativeResult = new DialogResult("no"),
                                Borderless = true,
                                DialogButtons = new DialogButton[] {new DialogButton {Content = DynamicResource.GetString("Cancel"), Result = "cancel"}, new DialogButton {Content = DynamicResource.GetString("OK"), Result = "ok"}},
                            };
                            var r2 = await DialogHelper.CreateAlertDialog(aa).ShowDialog(GlobalWindows.SettingsWindow);
                            if(r2.GetResult == "ok")
                            {
                                _Device.Interface.ZCalibrationPosition2(distance);
                            }
                        }
                    }
                }
            }
            
        }

        /// <summary>
        /// Returns a pair of validity and message for the distance field. For example, "250" gives
        /// true with an empty message, "-5" gives false with the not-negative message, and "abc" or
        /// a number beyond the int range gives false with the not-a-number message.
        /// </summary>
        private Tuple<bool, string> ValidateZCalibrateDistance(string text)
        {
            int length = text.Length;
            if (int.TryParse(text, out int value))
            {
                bool ret = value >= 0;
                return new Tuple<bool, string>(ret, ret ? "" : DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationNotNegative"));
            }
            else
            {
                return new Tuple<bool, string>(false, DynamicResource.GetString("M2DeviceSettingsVM_ZFocusCalibrationNotANumber"));
            }
        }

        #endregion

        #region Thread Methods

        #region Device Settings
        /// <summary>
        /// Runs on a thread pool task started by Apply. It writes each edited value that differs
        /// from the snapshot, or whose snapshot sub-object is missing, through the device or its
        /// interface, then records ResetPPL. A null nullable snapshot value compared with != counts
        /// as different, so a missing TopSpeed in the snapshot causes TopSpeed to be sent.
        /// </summary>
        private void ApplyDeviceSettings()
        {
            bool reset = false;
            if (_Device != null && _Settings != null)
            {
                // The type the device reported is kept before the new type is written, so the
                // check runs against the previous type as well as the edited type.
                if (_Settings.DeviceType != DeviceType)
                {
                    var oldType = _Device.DeviceType;
                    _Device.DeviceType = DeviceType;
                    // PPLResetTypes is checked for both the previous and the new type, so moving
                    // into or out of such a type flags a reset.
                    if (oldType.PPLResetTypes() || DeviceType.PPLResetTypes())
                    {
                        reset = true;
                    }
                }
                if (_Settings.DeviceSubType != DeviceSubType)
                {
                    _Device.DeviceSubType = DeviceSubType;
                }
                if (Description != null)
                {
                    if (Description.Equals(_Settings.Description) == false)
                    {
                        _Device.Description = Description;
                    }
                }
                // A missing ControlSettings object in the snapshot makes every control value below
                // be sent.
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
                if (_Settings.ControlSettings == null || _Settings.ControlSettings.ReverseMultiUseWheel != _ReverseMultiUseWheel)
                {
                    _Device.Interface.SetReverseMultiUseWheel(_ReverseMultiUseWheel);
                }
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
                    _Device.Interface.SetPplMap((ushort)PplMap);
                }
                if (_Settings.ControlSettings == null || _Settings.ControlSettings.JoystickDeadzone != JoystickDeadzone)
                {
                    _Device.Interface.SetJoystickDeadzone(JoystickDeadzone);
                }
                // Normal and pressed scales are sent together as one M2JoystickScales, so a change
                // to either one writes both.
                if (_Settings.ControlSettings == null || _Settings.ControlSettings.JoystickNormalScale != JoystickNormalScale || _Settings.ControlSettings.JoystickPressedScale != JoystickPressedScale)
                {
                    _Device.Interface.SetJoystickScales(new M2JoystickScales(JoystickNormalScale, JoystickPressedScale));
                }

                // A missing ObjectiveSettings object in the snapshot makes every objective value
                // below be sent.
                if (_Settings.ObjectiveSettings == null || _Settings.ObjectiveSettings.Speed != ObjectiveSpeed)
                {
                    _Device.Interface.SetObjectiveChangeSpeed(ObjectiveSpeed);
                }

                if (_Settings.ObjectiveSettings == null || _Settings.ObjectiveSettings.LiftDistance != ObjectiveLiftDistance)
                {
                    // The raw field is sent, not the micron value the property returns.
                    _Device.Interface.SetObjectiveLift(_ObjectiveLiftDistance);
                }

                if (_Settings.ObjectiveSettings == null || _Settings.ObjectiveSettings.DisplacementDistance != ObjectiveDisplacementDistance)
                {
                    _Device.Interface.SetObjectiveDisplacement(_ObjectiveDisplacementDistance);
                }

                if (_Settings.ObjectiveSettings == null || _Settings.ObjectiveSettings.Description1 != ObjectiveRearDescription)
                {
                    _Device.Interface.SetObjective1Description(ObjectiveRearDescription);
                }

                if (_Settings.ObjectiveSettings == null || _Settings.ObjectiveSettings.Description2 != ObjectiveFrontDescription)
                {
                    _Device.Interface.SetObjective2Description(ObjectiveFrontDescription);
                }

                // The same top speed is also written as the J-prefixed limit, so both stay equal
                // after Apply.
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

                // Run and standby are sent together as an M2Currents pair, so a change to either
                // resends both. For example, XRun going from 460 to 545 with standby 330 unchanged
                // sends (545, 330).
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

                // Microsteps, scales and direction flags are compared one by one, so only the
                // changed axes are written.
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
            // Set even when there is no device or snapshot, in which case it becomes false. The
            // property setter and its notification run on the background task.
            ResetPPL = reset;
        }

        #endregion

        #endregion
    }
}
