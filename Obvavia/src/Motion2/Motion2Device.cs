/*
 * Represents one connected motion device on top of a Motion2Interface. The constructor reads the
 * fixed identity values and the full settings once. It then starts a 50 ms timer that polls
 * volatile state, refreshes the stored-point collection, raises NewVolatileData and tracks
 * connection state from the interface's timeout count. Most other members forward straight to the
 * interface. Type and description setters update their cached value, then raise SettingChanged and
 * PropertyChanged. The follow members implement IFollow and apply master positions only while
 * following is enabled. Device types pass through a numeric encoding in the 3.xx range in both
 * directions.
 */
using Obvavia.Motion8;
using Serilog;
using System;
using System.ComponentModel;
using System.Linq;



namespace Obvavia.Motion2
{
    public class Motion2Device : IFollow, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Descriptions longer than this many characters are cut before they are sent to the
        /// device.
        /// </summary>
        private const int TEXT_MAX = 40; // Characters

        private readonly Motion2Interface _Interface;
        /// <summary>
        /// Latest polled snapshot, replaced on every timer tick. It is null before the first read
        /// and after any read that returns null.
        /// </summary>
        private M2VolatileInfo? _Volatile = null;
        /// <summary>
        /// The collection gets this device so it can query the interface for positions and memory
        /// points.
        /// </summary>
        private readonly M2StoredPointCollection _StoredPoints;
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so the polling work and
        /// every event it raises run off the constructing thread.
        /// </summary>
        private readonly System.Timers.Timer _Timer;
        private double _Version;
        private DeviceType? _DeviceType;
        private DeviceType? _DeviceSubType;
        private string _Description;
        private bool _XResistive;
        private bool _YResistive;
        private bool _ZResistive;
        private Obvavia.Motion8.FollowMode _FollowMode;
        private bool _FollowEnable;
        private bool _FollowMaster;
        private string? _PplType;
        private string? _Uid;
        /// <summary>
        /// Starts false, so the first tick that finds fewer than 5 timeouts raises
        /// ConnectionStateChanged with true.
        /// </summary>
        private bool _Connected = false;

        /// <summary>
        /// Cache filled by GetSettings. ReadDataFromDevice calls GetSettings during construction,
        /// so the cache is normally populated before the constructor returns.
        /// </summary>
        private M2DeviceSettings? _Settings = null;
        

        public event EventHandler<M2VolatileInfoEventArgs>? NewVolatileData;
        public event EventHandler<SettingChangedEventArgs>? SettingChanged;
        public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;
        public event EventHandler<EventArgs>? StopRequested;
        public event EventHandler<EventArgs>? AboutToEnableFollow;

        public Motion2Device(DeviceConnection connection)
        {
            _Interface = new Motion2Interface(connection);
            _StoredPoints = new M2StoredPointCollection(this);
            _Description = "";

            // The constant values and settings are read before the timer is created, so the first
            // poll starts only after these initial queries have finished.
            ReadDataFromDevice();

            _Timer = new System.Timers.Timer();
            _Timer.Interval = 50; // 1/20th second
            _Timer.Elapsed += Update_Timer_Elapsed;
            _Timer.Start();

            // false matches the field's default, so this assignment changes nothing and raises no
            // event.
            FollowEnable = false;
            FollowMode = Motion8.FollowMode.Xyz;
        }

        public string ConnectionName => _Interface.Connection.ConnectionName;
        public string LoggingDeviceName => ConnectionName;
        public double Version => _Version;
        public Motion2Interface Interface => _Interface;
        public M2VolatileInfo? VolatileInfo => _Volatile;
        public M2StoredPointCollection StoredPoints => _StoredPoints;
        public M2DeviceSettings Settings
        {
            get
            {
                // Fetches settings only when the cache is empty. Calling GetSettings directly
                // re-reads the device and replaces the cache.
                if (_Settings == null)
                {
                    _Settings = GetSettings();
                }

                return _Settings;
            }
        }
        public string? UID => _Uid;

        public DeviceType? DeviceType
        {
            get { return _DeviceType; }
            set
            {
                // A null value is ignored. The cached type and the notifications change only when
                // the interface reports success. For example, setting type 5 sends the raw value
                // 3.05, and NotifySettingChanged receives "DeviceType" through CallerMemberName.
                if (value.HasValue)
                {
                    if (_Interface.SetDeviceType(DeviceTypeToRawType(value.Value)))
                    {
                        _DeviceType = value;
                        NotifySettingChanged();
                    }
                }
            }
        }

        public DeviceType? DeviceSubType
        {
            get { return _DeviceSubType; }
            set
            {
                if (value.HasValue)
                {
                    // Follows the same rules as DeviceType: a null value is ignored, and the cache
                    // updates only after a successful write.
                    if (_Interface.SetDeviceSubType(DeviceTypeToRawType(value.Value)))
                    {
                        _DeviceSubType = value;
                        NotifySettingChanged();
                    }
                }
            }
        }

        public string? PplType => _PplType;
        /// <summary>
        /// Returns true if the connected device is a joystick PPL.
        /// </summary>
        public bool PPLIsJoystick
        {
            get
            {
                // Returns false while the PPL type is unknown; otherwise the result is an exact
                // ordinal comparison against a fixed string.
                if (_PplType == null)
                {
                    return false;
                }
                return _PplType.Equals("104740");
            }
        }

        public string Description
        {
            get { return _Description; }
            set
            {
                if (value != null)
                {
                    // A null value is ignored. The device receives at most TEXT_MAX characters;
                    // for example, a 45-character text is sent as its first 40 characters.
                    _Interface.SetDescription(value.Length <= TEXT_MAX ? value : value.Substring(0, TEXT_MAX));
                    _Description = value;
                    NotifySettingChanged();
                }
            }
        }

        public bool XResistive => _XResistive;
        public bool YResistive => _YResistive;
        public bool ZResistive => _ZResistive;
        /// <summary>
        /// A has no resistive reading of its own and counts as resistive only when both X and Z
        /// are.
        /// </summary>
        public bool AResistive => (_XResistive && _ZResistive);

        public int StepSize 
        { 
            // Reads 0 when the device gives no value.
            get => _Interface.GetStepSize() ?? 0; 
            set => _Interface.SetStepSize(value); 
        }

        public void Stop() 
        { 
            // Subscribers are notified before the stop command goes to the device.
            StopRequested?.Invoke(this, new EventArgs());
            _Interface.Stop(); 
        }

        public void AbsoluteXYZ(int x, int y, int z) => _Interface.MoveAbsolute(new Xyz<int>(x,y,z));
        public void AbsoluteZ(int z) => _Interface.MoveAbsoluteZ(z);
        public void AbsoluteA(int a) => _Interface.MoveAbsoluteA(a);
        public void RelativeXYZ(int x, int y, int z) => _Interface.MoveRelative(new Xyz<int>(x,y,z));
        public void RelativeZ(int z) => _Interface.MoveRelativeZ(z);
        public void RelativeA(int a) => _Interface.MoveRelativeA(a);
        public void VelocityXYZA(int x, int y, int z, int a) => _Interface.MoveVelocity(new Xyza<int>(x,y,z,a));

        public void Step() => _Interface.StepIn();
        public void StepBack() => _Interface.StepOut();
        public void HomeIn() => _Interface.HomeIn();
        public void HomeOut() => _Interface.HomeOut();
        /// <summary>
        /// Switches to fixed home-in mode through SetFixedHomeIn(true), whereas choosing Fixed in
        /// SetHomeInMode uses a different interface call.
        /// </summary>
        public void SetHomeInPosition() => _Interface.SetFixedHomeIn(true);
        public void SetHomeOutPosition() => _Interface.SetHomeOutPosition();

        public void SetHomeInMode(HomeInMode mode)
        {
            // Any HomeInMode value other than Dynamic or Fixed sends nothing.
            switch (mode)
            {
                case HomeInMode.Dynamic:
                    _Interface.SetFixedHomeIn(false);
                    break;
                case HomeInMode.Fixed:
                    _Interface.SetFixedHomeInWithoutPositionSet();
                    break;
            }
        }

        public HomeInMode GetHomeInMode()
        {
            // Defaults to Dynamic when the device returns no answer.
            HomeInMode mode = HomeInMode.Dynamic;

            var fixedHomeIn = _Interface.GetFixedHomeIn();
            if (fixedHomeIn != null)
            {
                mode = fixedHomeIn.Value ? HomeInMode.Fixed : HomeInMode.Dynamic;
            }

            return mode;
        }

        public int GetDynamicHomeInOffset()
        {
            Xyz<int>? offset = _Interface.GetOffset();
            if (offset != null)
            {
                // Only the Z component of the device offset is used here, and the setter below
                // always writes X and Y as 0.
                return offset.Z;
            }

            // Default
            return 0;
        }

        public void SetDynamicHomeInOffset(int offset)
        {
            Xyz<int> newOffset = new Xyz<int>(0, 0, offset);
            _Interface.SetOffset(newOffset);
        }

        /// <summary>
        /// If true, then determine the approach angle to use for the objective based the the Z position. If false use the most recently specified angle.
        /// </summary>
        public bool GetUseFixedAngle()
        {
            var automaticAngle = _Interface.GetAutoAngle();
            // Returns true only when GetAutoAngle yields exactly false.
            return automaticAngle == false;
        }

        /// <summary>
        /// Enable or disable  fixed approach angle. If true, current approach angle will be made the "fixed" angle."
        /// </summary>
        public void SetUseFixedAngle(bool useFixedAngle)
        {
            if (useFixedAngle)
            {
                // Reads the current angle and writes it back, which makes it the fixed angle.
                _Interface.SetAngle(_Interface.GetAngle());
            }
            else
            {
                _Interface.SetAutoAngle();
            }
        }

        public double GetFixedAngle()
        {
            return _Interface.GetAngle();
        }

        public void SetFixedAngle(int fixedAngle)
        {
            _Interface.SetAngle(fixedAngle);
        }

        public bool GetXLeftR()
        {
            return _Interface.GetXLeftR();
        }

        public void SetXLeftR(bool flip)
        {
            _Interface.SetXLeftR(flip);
        }

        public bool GetAllowNegativeAngles()
        {
            return _Interface.GetAllowNegativeAngle();
        }

        public void SetAllowNegativeAngles(bool allow)
        {
            _Interface.SetAllowNegativeAngle(allow);
        }

        public int GetStepControlX()
        {
            // Each per-axis step getter returns 0 when the device gives no value.
            return _Interface.GetStepSizeX() ?? 0;
        }

        public void SetStepControlX(int stepControl)
        {
            _Interface.SetStepSizeX(stepControl);
        }

        public int GetStepControlY()
        {
            return _Interface.GetStepSizeY() ?? 0;
        }

        public void SetStepControlY(int stepControl)
        {
            _Interface.SetStepSizeY(stepControl);
        }

        public int GetStepControlZ()
        {
            return _Interface.GetStepSizeZ() ?? 0;
        }

        public void SetStepControlZ(int stepControl)
        {
            _Interface.SetStepSizeZ(stepControl);
        }

        public int GetStepControlA()
        {
            return _Interface.GetStepSizeA() ?? 0;
        }

        public void SetStepControlA(int stepControl)
        {
            _Interface.SetStepSizeA(stepControl);
        }

        public void SetPosition(Obvavia.Motion8.Axis axis, int value)
        {
            // An axis not listed here is ignored and nothing is sent.
            switch (axis)
            {
                case Axis.X:
                    _Interface.SetPositionX(value);
                    break;
                case Axis.Y:
                    _Interface.SetPositionY(value);
                    break;
                case Axis.Z:
                    _Interface.SetPositionZ(value);
                    break;
                case Axis.A:
                    _Interface.SetPositionA(value);
                    break;
            }
        }

        public int? AddStoredPoint()
        {
            // Returns whatever the interface returns. The local stored-point list is not touched
            // here; it is refreshed on a later poll once the device's memory hash changes.
            return _Interface.AddMemoryPoint();
        }

        public int? AddStoredPoint(Xyz<int> point)
        {
            return _Interface.AddMemoryPoint(point);
        }

        public void ClearStoredPoints()
        {
            _Interface.ClearMemoryPoints();
        }

        public void GotoNextStoredPoint()
        {
            _Interface.GotoPoint();
        }

        public void GotoPreviousStoredPoint()
        {
            _Interface.GotoPrevious();
        }

        public void SnailStop()
        {
            _Interface.SnailStop();
        }

        public bool SetSnailSpeed(Obvavia.Motion8.Axis axis, int value)
        {
            // Stays false for an axis that has no case below.
            bool retValue = false;
            switch (axis)
            {
                case Axis.X:
                    retValue = _Interface.SetSnailSpeedX(value);
                    break;
                case Axis.Y:
                    retValue = _Interface.SetSnailSpeedY(value);
                    break;
                case Axis.Z:
                    retValue = _Interface.SetSnailSpeedZ(value);
                    break;
                case Axis.A:
                    retValue = _Interface.SetSnailSpeedA(value);
                    break;
            }
            return retValue;
        }

        public bool StartSnailMove(Obvavia.Motion8.Axis axis, int distance, int speed)
        {
            bool retValue = false;
            switch (axis)
            {
                case Axis.X:
                    retValue = _Interface.StartSnailMoveX(distance, speed);
                    break;
                case Axis.Y:
                    retValue = _Interface.StartSnailMoveY(distance, speed);
                    break;
                case Axis.Z:
                    retValue = _Interface.StartSnailMoveZ(distance, speed);
                    break;
                case Axis.A:
                    retValue = _Interface.StartSnailMoveA(distance, speed);
                    break;
            }
            return retValue;
        }

        public int? GetSnailRemaining(Obvavia.Motion8.Axis axis)
        {
            // Stays null for an axis that has no case below.
            int? retValue = default(int?);
            switch (axis)
            {
                case Axis.X:
                    retValue = _Interface.GetSnailRemainingX();
                    break;
                case Axis.Y:
                    retValue = _Interface.GetSnailRemainingY();
                    break;
                case Axis.Z:
                    retValue = _Interface.GetSnailRemainingZ();
                    break;
                case Axis.A:
                    retValue = _Interface.GetSnailRemainingA();
                    break;
            }
            return retValue;
        }

        /// <summary>
        /// If there are no axes enabled, then Stop, Step In and Step Out should all be disabled.
        /// </summary>
        public bool HasNoAxes
        {
            get 
            {
                // Reports false while no snapshot exists, so controls stay enabled until data
                // arrives. The A axis is not part of this test.
                if (_Volatile == null)
                {
                    return false;
                }

                return !(_Volatile.XAxisEnabled || _Volatile.YAxisEnabled || _Volatile.ZAxisEnabled);
            }
        }

        // IFollow

        public Xyz<int> GetFollowOffset()
        {
            // Falls back to a default-constructed Xyz<int> when the device gives no offset; the
            // same fallback is used for GetFollowPosition.
            return _Interface.GetFollowOffset() ?? new Xyz<int>();
        }

        public void SetFollowOffset()
        {
            _Interface.SetFollowOffset();
        }

        public Xyz<int> GetFollowPosition()
        {
            return _Interface.GetFollowPosition() ?? new Xyz<int>();
        }

        public void FollowMove(Xyz<int> masterPosition)
        {
            // Does nothing while following is disabled. A mode without its own case is handled as
            // Xyz through the default label.
            if (FollowEnable)
            {
                switch (FollowMode)
                {
                    default:
                    case Motion8.FollowMode.Xyz:
                        _Interface.FollowMoveXYZ(masterPosition);
                        break;
                    case Motion8.FollowMode.Xy:
                        _Interface.FollowMoveXY(masterPosition);
                        break;
                    case Motion8.FollowMode.Z:
                        _Interface.FollowMoveZ(masterPosition);
                        break;
                }
            }
        }

        public void FollowCalibratePoint1(Xyz<int> masterPosition)
        {
            _Interface.SetFollowPoint1(masterPosition);
        }

        public void FollowCalibratePoint2(Xyz<int> masterPosition)
        {
            _Interface.SetFollowPoint2(masterPosition);
        }

        public void FollowCalibratePoint3(Xyz<int> masterPosition)
        {
            _Interface.SetFollowPoint3(masterPosition);
        }

        public Obvavia.Motion8.FollowMode FollowMode
        {
            get => _FollowMode;
            set
            {
                // Setting the current value again raises no PropertyChanged.
                if (value != _FollowMode)
                {
                    _FollowMode = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool FollowEnable
        {
            get => _FollowEnable;
            set
            {
                if (value != _FollowEnable)
                {
                    // AboutToEnableFollow fires only on a false-to-true change, and before the
                    // field is updated, so handlers still see FollowEnable as false.
                    if (value)
                    {
                        AboutToEnableFollow?.Invoke(this, new EventArgs());
                    }
                    _FollowEnable = value;
                    OnPropertyChanged();
                }
            }
        }
        public bool FollowMaster
        {
            get => _FollowMaster;
            set
            {
                if (value != _FollowMaster)
                {
                    _FollowMaster = value;
                    OnPropertyChanged();
                }
            }
        }

        public void FollowZero(Xyz<int> masterPosition)
        {
            _Interface.SetFollowStart(masterPosition);
        }

        public FollowMatrix GetFollowMatrix()
        {
            // Falls back to a new FollowMatrix when the device returns none.
            return _Interface.GetFollowMatrix() ?? new FollowMatrix();
        }

        public bool GetFollowReverseZ()
        {
            return _Interface.GetFollowReverseZ();
        }

        /// <summary>
        /// This is where we ask for volatile data from the device.
        /// </summary>
        private void Update_Timer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopping the timer keeps polls from overlapping when one takes longer than 50 ms.
            // The restart at the end means each interval counts from the end of the previous poll.
            _Timer.Stop();

            // Any exception from the poll, the stored-point refresh or a subscriber is swallowed
            // here, so the connection check and the timer restart still run.
            try
            {
                // Get the most recent volatile information from the interface
                var hadNoAxes = HasNoAxes;
                _Volatile = _Interface.GetVolatileInfo();
                if (_Volatile != null)
                {
                    // The stored points are refreshed before NewVolatileData is raised, so
                    // handlers see the point list that matches this snapshot.
                    _StoredPoints.ProcessVolatileInfo(_Volatile);
                    NewVolatileData?.Invoke(this, new M2VolatileInfoEventArgs(_Volatile));
                }

                if (hadNoAxes != HasNoAxes)
                {
                    OnPropertyChanged(nameof(HasNoAxes));
                }
            }
            catch (Exception)
            {
            }

            // The device counts as connected while the interface has fewer than 5 timeouts. The
            // event fires only on a transition, so 4 timeouts leaves the state connected and a
            // fifth flips it to disconnected once.
            var connected = (_Interface.Connection.TimeoutCount < 5);
            if (connected != _Connected)
            {
                _Connected = connected;
                ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(_Connected));
            }

            _Timer.Start();
        }

        /// <summary>
        /// The setting name comes from the caller's member name, and both SettingChanged and
        /// PropertyChanged are raised with it.
        /// </summary>
        private void NotifySettingChanged([System.Runtime.CompilerServices.CallerMemberName] string? setting = null)
        {
            if (setting != null)
            {
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(setting));
                OnPropertyChanged(setting);
            }
        }

        /// <summary>
        /// Called once on construction to read the constant data values
        /// </summary>
        private void ReadDataFromDevice()
        {
            _Uid = Interface.GetUID();
            // Each value keeps a default when the device gives none: Version becomes 0, and
            // Description stays the empty string set in the constructor.
            _Version = Interface.GetVersion() ?? 0;
            _DeviceType = RawTypeToDeviceType(_Interface.GetDeviceType());
            _DeviceSubType = RawTypeToDeviceType(_Interface.GetDeviceSubType());
            string? desc = _Interface.GetDescription();
            if (desc != null)
            {
                _Description = desc;
            }
            _XResistive = _Interface.GetIsXResistive();
            _YResistive = _Interface.GetIsYResistive();
            _ZResistive = _Interface.GetIsZResistive();
            _PplType = _Interface.GetPplType();
            OnPropertyChanged(nameof(PplType));
            OnPropertyChanged(nameof(PPLIsJoystick));

            // Read all other settings
            GetSettings();
        }

        /// <summary>
        /// Queries the device for every setting on each call, including type and description,
        /// instead of using the cached fields. The result is stored as the cache and also returned.
        /// </summary>
        public M2DeviceSettings GetSettings()
        {
            var settings = new M2DeviceSettings()
            {
                DeviceType = RawTypeToDeviceType(_Interface.GetDeviceType()),
                DeviceSubType = RawTypeToDeviceType(_Interface.GetDeviceSubType()),
                Description = _Interface.GetDescription(),

                TopSpeed = _Interface.GetTopSpeed(),
                Acceleration = _Interface.GetAcceleration(),
                TopSpeedZ = _Interface.GetTopSpeedZ(),
                AccelerationZ = _Interface.GetAccelerationZ(),
            };

            // The raw map value from the interface is cast straight to the PplMap enum.
            PplMap ppl = (PplMap)_Interface.GetPplMap();
            bool rx = _Interface.GetRX();
            bool ry = _Interface.GetRY();
            bool rz = _Interface.GetRZ();
            double? jsSpeed = _Interface.GetJSSpeed(); 
            double? jSpeed = _Interface.GetJSpeed();
            double? jsDeadzone = _Interface.GetJoystickDeadzone();
            double? normalScale = null;
            double? pressScale = null;
            var scales = _Interface.GetJoystickScales();
            // When no scales are returned, both normalScale and pressScale stay null.
            if (scales != null)
            {
                normalScale = scales.NormalScale;
                pressScale= scales.PressedScale;
            }
            bool revMultiWheel = _Interface.GetReverseMultiUseWheel();

            settings.ControlSettings = new M2ControlSettings(ppl, rx, ry, rz, jsSpeed, jSpeed,
                jsDeadzone, normalScale, pressScale, revMultiWheel);

            // Objective related items
            if (settings.DeviceType != null)
            {
                // Objective settings are read only for SliceScope or Condenser types; for any
                // other or unknown type, ObjectiveSettings is left unset.
                if (settings.DeviceType.Value.IsSliceScopeOrCondenser())
                {
                    string? obj1Name = _Interface.GetObjective1Description();
                    string? obj2Name = _Interface.GetObjective2Description();
                    double? changeSpeed = _Interface.GetObjectiveChangeSpeed();
                    int? lift = _Interface.GetObjectiveLift();
                    int? disp = _Interface.GetObjectiveDisplacement();
                    settings.ObjectiveSettings = new M2ObjectiveSettings(obj1Name, obj2Name, 
                        changeSpeed, lift, disp);
                }
            }

            // Now get some values that need to be queried on the new M-64
            settings.XCurrents = _Interface.GetXCurrent();
            // The current, microstep, scale and reverse values for each axis are read one query at
            // a time, adding four queries per axis to each call.
            settings.YCurrents = _Interface.GetYCurrent();
            settings.ZCurrents = _Interface.GetZCurrent();
            settings.ACurrents = _Interface.GetACurrent();
            settings.XUStep = _Interface.GetXUStep();
            settings.YUStep = _Interface.GetYUStep();
            settings.ZUStep = _Interface.GetZUStep();
            settings.AUStep = _Interface.GetAUStep();
            settings.XScale = _Interface.GetXScale();
            settings.YScale = _Interface.GetYScale();
            settings.ZScale = _Interface.GetZScale();
            settings.AScale = _Interface.GetAScale();
            settings.ReverseX = _Interface.GetRDX();
            settings.ReverseY = _Interface.GetRDY();
            settings.ReverseZ = _Interface.GetRDZ();
            settings.ReverseA = _Interface.GetRDA();

            // Replaces the cached settings used by the Settings property.
            _Settings = settings;
            return settings;
        }

        /// <summary>
        /// Convert the stored raw value to an enum
        /// </summary>
        private static DeviceType? RawTypeToDeviceType(double? type)
        {
            DeviceType? deviceType = null;
            if (type != null)
            {
                // Only raw values strictly between 3 and 4 map to a type. For example, 3.05 gives
                // (int)(305 - 300) = 5, which is kept only if it does not exceed the largest
                // DeviceType value. Null or out-of-range input gives null.
                if (type > 3 && type < 4)
                {
                    int typeInt = (int)((type.Value * 100) - 300);

                    // The upper bound comes from the enum's defined values.
                    DeviceType max = Enum.GetValues(typeof(DeviceType)).Cast<DeviceType>().Max();
                    if (typeInt <= (int)max)
                    {
                        deviceType = (DeviceType)typeInt;
                    }
                }
            }
            return deviceType;
        }

        private static double DeviceTypeToRawType(DeviceType type)
        {
            // The inverse of RawTypeToDeviceType: type 5 gives (300 + 5) / 100.0 = 3.05.
            return (300 + (int)type) / 100.0;
        }

        public void Dispose()
        {
            // Release the serial port etc...
            _Timer.Stop();
            // The timer is stopped and disposed before the interface, so no new poll is scheduled
            // against an interface that is being released.
            _Timer.Dispose();
            _Interface.Dispose();
        }

        /// <summary>
        /// Event holder
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Invoke the PropertyChanged event handler
        /// </summary>
        /// <param name="name">Name of the property that was changed</param>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            // The name defaults to the calling member through CallerMemberName.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
