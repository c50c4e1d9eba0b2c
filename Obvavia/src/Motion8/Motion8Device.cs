/*
 * Represents one device on a Motion8Rack and forwards nearly every property read and command to
 * that rack, passing this device's Device value. Getters that receive a DeviceValue check that its
 * Device matches this one and throw InvalidDataException if it does not. The constructor hooks the
 * rack's setting-change event, builds the local ID and calls RefreshMap, which records which slot
 * of the rack's Mapping belongs to each axis of this device. UpdateDroData later uses those slot
 * indexes to pick this device's entries from the rack-wide DRO array, replaces the DroData and
 * Position snapshots, and raises NewDroData. Settings are cached lazily, and equality is based on
 * the rack plus the Device value.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Obvavia.Motion8
{
    /// <summary>
    /// Two instances built for the same rack and Device compare equal and hash alike, so
    /// collections and bindings treat them as the same device even if they are separate objects.
    /// </summary>
    public class Motion8Device : IFollow, System.ComponentModel.INotifyPropertyChanged, IEquatable<Motion8Device>
    {
        /// <summary>
        /// Raised at the end of RefreshMap once the axis slot indexes have been rebuilt, and only
        /// when the rack is non-null.
        /// </summary>
        public event EventHandler<EventArgs> NewMap;
        /// <summary>
        /// Raised on every UpdateDroData call, carrying the newly built DroData snapshot.
        /// </summary>
        public event EventHandler<DeviceDroDataEventArgs> NewDroData;
        /// <summary>
        /// Raised through DeviceSettingChangedHandler, and only when the changed setting belongs to
        /// this device's Device.
        /// </summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        /// <summary>
        /// Raised by SetObjectiveInfo only when the supplied info differs from the stored one,
        /// carrying the objective, filter and both states.
        /// </summary>
        public event EventHandler<ObjectiveEventArgs> ObjectiveChanged;
        /// <summary>
        /// Raised by GracefulStop and AbruptStop before the stop command is sent to the rack.
        /// </summary>
        public event EventHandler<EventArgs> StopRequested;
        /// <summary>
        /// Raised just before this device gets set as the one being followed, allowing
        /// the listener to change the reference object to this device.
        /// </summary>
        public event EventHandler<EventArgs> AboutToEnableFollow;

        /// <summary>
        /// Raised by the Description, FollowMaster, FollowMode and FollowEnable setters, by
        /// UpdateDroData for HasNoAxes, and for rack setting names that concern this device.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private readonly Motion8Rack _Motion8;
        private readonly Device _Device;
        /// <summary>
        /// Hex rack ID followed by hex device number, rebuilt by UpdateLocalID; it starts as an
        /// empty string in the constructor until the first rebuild.
        /// </summary>
        private string _LocalID;

        // null means none/unknown. A null value can only appear if the current 
        // 4 axis is XYZF, or if the given axis is not physcally available.
        private byte? _X;
        /// <summary>
        /// Each axis field holds the slot index at which RefreshMap found that axis in the rack's
        /// Mapping; UpdateDroData uses the same index into the DRO array.
        /// </summary>
        private byte? _Y;
        private byte? _Z;
        private byte? _A;
        private byte? _C;
        /// <summary>
        /// RefreshMap fills _O like the other axes, but HasO reads _ObjectiveInfo rather than this
        /// field.
        /// </summary>
        private byte? _O;
        private byte? _F;
        /// <summary>
        /// Created with a back reference to this device and updated through
        /// UpdateStoredPointCollectionInfo.
        /// </summary>
        private readonly StoredPointCollection _StoredPoints;
        /// <summary>
        /// Replaced as a whole on each UpdateDroData call and never changed in place, so a caller
        /// holding an earlier snapshot keeps a consistent set of values.
        /// </summary>
        private AxesValues<DroData> _DroData;
        /// <summary>
        /// Axes that have no DRO entry are given position 0 here rather than null.
        /// </summary>
        private AxesValues<int> _Position;
        /// <summary>
        /// Stays null until SetObjectiveInfo is called; Objective, ObjectiveState, Filter,
        /// FilterState and HasO all report none in that case.
        /// </summary>
        private ObjectiveInfo _ObjectiveInfo;
        /// <summary>
        /// Filled on first read of Settings or on any GetSettings call; the property setters in
        /// this class do not clear or update it.
        /// </summary>
        private Motion8DeviceSettings _Settings;
        /// <summary>
        /// Held only locally; setting it sends nothing to the rack and only raises PropertyChanged.
        /// </summary>
        private bool _FollowMaster;
        /// <summary>
        /// Null means no interval has been requested; changes are reported to the rack so it can
        /// reconsider its update rate.
        /// </summary>
        private double? _RequestedUpdateInterval;

        /// <summary>
        /// Device must be assigned before UpdateLocalID and RefreshMap, because both read it. Until
        /// the first UpdateDroData every DRO entry is null and every position is 0, so HasNoAxes
        /// starts out true.
        /// </summary>
        internal Motion8Device(Motion8Rack motion8, Device device)
        {
            _Motion8 = motion8;
            _Motion8.DeviceSettingChanged += Motion8_DeviceSettingChanged;
            _Device = device;
            _Settings = null;
            _LocalID = "";
            UpdateLocalID();

            _StoredPoints = new StoredPointCollection(this);
            _Position = new AxesValues<int>(0, 0, 0, 0, 0, 0, 0);
            _DroData = new AxesValues<DroData>(null, null, null, null, null, null, null);

            RefreshMap();
        }

        public Motion8Rack Motion8 => _Motion8;
        public Device Device => _Device;

        /// <summary>
        /// A generic identifier of the device on this rack, e.g. R0D1
        /// </summary>
        public string Identifier => $"R{Motion8.LocalRackID}D{(int)Device}";

        public double? RequestedUpdateInterval
        {
            get => _RequestedUpdateInterval;
            set
            {
                // The rack is told only when the value really changes, so assigning the same value
                // twice makes a single call.
                if (_RequestedUpdateInterval != value)
                {
                    _RequestedUpdateInterval = value;
                    _Motion8.DeviceRequestedUpdateIntervalChanged();
                }
            }
        }
        public string LocalID => _LocalID;
        public string LoggingDeviceName => LocalID;

        public Motion8DeviceSettings Settings
        {
            get
            {
                // The first read fetches every setting from the rack through GetSettings; later
                // reads return the cached object without contacting the rack.
                if (_Settings is null)
                {
                    _Settings = GetSettings();
                }
                return _Settings;
            }
        }

        public DeviceType DeviceType
        {
            get
            {
                // The rack answers with a value tagged by device; a tag for another device means
                // the reply does not belong here and is raised as InvalidDataException. The other
                // getters below follow the same check.
                var result = Motion8.GetDeviceType(Device);
                if (result.Device != Device)
                {
                    throw new InvalidDataException();
                }
                return result.Value;
            }
            set => Motion8.SetDeviceType(Device, value);
        }

        public DeviceType DeviceSubType
        {
            get
            {
                var result = Motion8.GetDeviceSubType(Device);
                if (result.Device != Device)
                {
                    throw new InvalidDataException();
                }
                return result.Value;
            }
            set => Motion8.SetDeviceSubType(Device, value);
        }

        public string Description
        {
            get
            {
                var result = Motion8.GetDescription(Device);
                if (result.Device != Device)
                {
                    throw new InvalidDataException();
                }
                return result.Value;
            }
            set
            {
                Motion8.SetDescription(Device, value);
                // Raised right after the rack call and only from this setter; if SetDescription
                // throws, no notification is sent. CallerMemberName supplies "Description".
                OnPropertyChanged();
            }
        }
        public AxisFlags AxesUsed
        {
            get
            {
                var result = Motion8.GetAxesUsed(Device);
                if (result.Device != Device)
                {
                    throw new InvalidDataException();
                }
                return result.Value;
            }
            set => Motion8.SetAxesUsed(Device, value);
        }

        /// <summary>
        /// Each Has flag becomes true once RefreshMap has found that axis for this device in the
        /// rack's Mapping.
        /// </summary>
        public bool HasX => _X != null;
        public bool HasY => _Y != null;
        public bool HasZ => _Z != null;
        public bool HasA => _A != null;
        public bool HasC => _C != null;
        public bool HasO => _ObjectiveInfo != null;
        public bool HasF => _F != null;
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true if any of the X, Y or Z DRO
        /// entries is missing, or if all three exist and none should be displayed. For example,
        /// with X and Y present but Z null it is true, whatever the display flags say.
        /// </summary>
        public bool HasNoAxes => DroData.X == null || DroData.Y == null || DroData.Z == null ||
                        !DroData.X.ShouldDisplay && !DroData.Y.ShouldDisplay && !DroData.Z.ShouldDisplay;

        public AxesValues<DroData> DroData => _DroData;
        public AxesValues<int> Position => _Position;

        public int StepSize
        {
            get
            {
                var result = Motion8.GetStepSize(Device);
                if (result.Device != Device)
                {
                    throw new InvalidDataException();
                }
                return result.Value;
            }
            set => Motion8.SetStepSize(Device, value);
        }

        /// <summary>
        /// True if any of the X, Y, Z, A, C or O entries reports movement; absent entries count as
        /// not moving, and the F entry is not read.
        /// </summary>
        public bool IsMoving
        {
            get
            {
                bool isMoving = false;
                if (_DroData.X != null && _DroData.X.IsMoving)
                {
                    isMoving = true;
                }
                if (_DroData.Y != null && _DroData.Y.IsMoving)
                {
                    isMoving = true;
                }
                if (_DroData.Z != null && _DroData.Z.IsMoving)
                {
                    isMoving = true;
                }
                if (_DroData.A != null && _DroData.A.IsMoving)
                {
                    isMoving = true;
                }
                if (_DroData.C != null && _DroData.C.IsMoving)
                {
                    isMoving = true;
                }
                if (_DroData.O != null && _DroData.O.IsMoving)
                {
                    isMoving = true;
                }
                return isMoving;
            }
        }

        /// <summary>
        /// Both values come from the last ObjectiveInfo passed to SetObjectiveInfo and are null
        /// before that.
        /// </summary>
        public Objective? Objective => _ObjectiveInfo == null ? null : _ObjectiveInfo.Objective;
        public ObjectiveState? ObjectiveState => _ObjectiveInfo == null ? null : _ObjectiveInfo.ObjectiveState;

        public string ObjectiveFrontDescription
        {
            get
            {
                var result = Motion8.GetObjectiveFrontDescription(Device);
                if (result.Device != Device)
                {
                    throw new InvalidDataException();
                }
                return result.Value;
            }
            set => Motion8.SetObjectiveFrontDescription(Device, value);
        }
        public string ObjectiveRearDescription
        {
            get
            {
                var result = Motion8.GetObjectiveRearDescription(Device);
                if (result.Device != Device)
                {
                    throw new InvalidDataException();
                }
                return result.Value;
            }
            set => Motion8.SetObjectiveRearDescription(Device, value);
        }

        public StoredPointCollection StoredPoints => _StoredPoints;

        public FollowMode FollowMode
        {
            // Each read asks the rack again through GetFollowMode; nothing is cached here.
            get => GetFollowMode();
            set => SetFollowMode(value);
        }
        public bool FollowEnable
        {
            get => GetFollowEnabled();
            set => SetFollowEnabled(value);
        }

        public bool FollowMaster
        {
            get => _FollowMaster;
            set
            {
                _FollowMaster = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Like the objective values, these come from the stored ObjectiveInfo and are null until
        /// SetObjectiveInfo has run.
        /// </summary>
        public Filter? Filter => _ObjectiveInfo == null ? null : _ObjectiveInfo.Filter;
        public FilterState? FilterState => _ObjectiveInfo == null ? null : _ObjectiveInfo.FilterState;

        public string PatchScopeFilter1Description
        {
            get
            {
                var result = Motion8.GetPatchScopeFilter1Description(Device);
                if (result.Device != Device)
                {
                    throw new InvalidDataException();
                }
                return result.Value;
            }
            set => Motion8.SetPatchScopeFilter1Description(Device, value);
        }
        public string PatchScopeFilter2Description
        {
            get
            {
                var result = Motion8.GetPatchScopeFilter2Description(Device);
                if (result.Device != Device)
                {
                    throw new InvalidDataException();
                }
                return result.Value;
            }
            set => Motion8.SetPatchScopeFilter2Description(Device, value);
        }
        public string PatchScopeFilter3Description
        {
            get
            {
                var result = Motion8.GetPatchScopeFilter3Description(Device);
                if (result.Device != Device)
                {
                    throw new InvalidDataException();
                }
                return result.Value;
            }
            set => Motion8.SetPatchScopeFilter3Description(Device, value);
        }

        public bool HasMOC
        {
            get
            {
                var result = Motion8.GetHasMOC(Device);
                if (result.Device != Device)
                {
                    throw new InvalidDataException();
                }
                return result.Value;
            }
            set => Motion8.SetHasMOC(Device, value);
        }

        /// <summary>
        /// Called from the constructor and whenever the rack's local ID may have changed. Both
        /// parts use hex with no padding: rack 10, device 3 gives "A3"; rack 2, device 12 gives
        /// "2C".
        /// </summary>
        internal void UpdateLocalID()
        {
            _LocalID = $"{_Motion8.LocalRackID:X}" +
                $"{(byte)Device:X}";
        }
        /// <summary>
        /// Applies the same device-tag check the property getters make, so the object initializer
        /// in GetSettings can unwrap each value in one expression.
        /// </summary>
        private T CheckDeviceMatch<T>(DeviceValue<T> deviceValue)
        {
            if (deviceValue.Device != Device)
            {
                throw new InvalidDataException();
            }
            return deviceValue.Value;
        }
        /// <summary>
        /// Always reads fresh values from the rack and replaces the Settings cache. Only the five
        /// tagged values are checked for device match; the control, objective and patch scope
        /// settings are used as returned.
        /// </summary>
        public Motion8DeviceSettings GetSettings()
        {
            var result = new Motion8DeviceSettings
            {
                DeviceType = CheckDeviceMatch(Motion8.GetDeviceType(Device)),
                HasMoc = CheckDeviceMatch(Motion8.GetHasMOC(Device)),
                DeviceSubType = CheckDeviceMatch(Motion8.GetDeviceSubType(Device)),
                Description = CheckDeviceMatch(Motion8.GetDescription(Device)),
                AxesUsed = CheckDeviceMatch(Motion8.GetAxesUsed(Device)),
                ControlSettings = Motion8.GetControlSettings(Device),
                ObjectiveSettings = Motion8.GetObjectiveSettings(Device),
                PatchScopeSettings = Motion8.GetPatchScopeSettings(Device),
            };
            // The lists are cleared first so that only rack values remain, whatever the settings
            // constructor put in them. They are then filled with ProfileCount profiles at indexes
            // 0 to ProfileCount-1, and with AxisCount axes whose index is cast to Axis.
            result.Profiles.Clear();
            for (byte i = 0; i < _Motion8.ProfileCount; i++)
            {
                result.Profiles.Add(_Motion8.GetProfileSettings(Device, i));
            }
            result.Axes.Clear();
            for (byte i = 0; i < _Motion8.AxisCount; i++)
            {
                result.Axes.Add(_Motion8.GetAxisSettings(Device, (Axis)i));
            }
            _Settings = result;
            return result;
        }
        /// <summary>
        /// All seven slots are reset to null before the scan, so an axis that has left the mapping
        /// becomes absent. If the same axis appears twice for this device, the later slot wins.
        /// Nothing happens, not even NewMap, when the rack is null.
        /// </summary>
        public void RefreshMap()
        {
            if (Motion8 != null)
            {
                _X = null;
                _Y = null;
                _Z = null;
                _A = null;
                _C = null;
                _O = null;
                _F = null;
                var map = Motion8.Mapping;
                for (byte i = 0; i < map.Length; i++)
                {
                    // The slot index i is stored as-is and is later used directly as the index
                    // into the DRO array passed to UpdateDroData.
                    if (map[i].Device == Device)
                    {
                        switch (map[i].Axis)
                        {
                            case Axis.X:
                                _X = i;
                                break;
                            case Axis.Y:
                                _Y = i;
                                break;
                            case Axis.Z:
                                _Z = i;
                                break;
                            case Axis.A:
                                _A = i;
                                break;
                            case Axis.C:
                                _C = i;
                                break;
                            case Axis.O:
                                _O = i;
                                break;
                            case Axis.F:
                                _F = i;
                                break;
                        }
                    }
                }
                NewMap?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Points all seven axes at the same slot, or at no slot when given null, without scanning
        /// a mapping or raising NewMap.
        /// </summary>
        internal void SetMappingForUnitTest(byte? value)
        {
            _X = value;
            _Y = value;
            _Z = value;
            _A = value;
            _C = value;
            _O = value;
            _F = value;
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        internal void UpdateDroData(DroData[] data)
        {
            DroData x = null;
            DroData y = null;
            DroData z = null;
            DroData a = null;
            DroData c = null;
            DroData o = null;
            DroData f = null;

            int xPos = 0;
            int yPos = 0;
            int zPos = 0;
            int aPos = 0;
            int cPos = 0;
            int oPos = 0;
            int fPos = 0;

            // Read before the snapshot is replaced so the HasNoAxes notification below fires only
            // when the value actually flips.
            bool hadNoAxes = HasNoAxes;
            if (_X.HasValue && _X.Value < data.Length)
            {
                x = data[_X.Value];
                xPos = x.Position;
            }
            if (_Y.HasValue && _Y.Value < data.Length)
            {
                y = data[_Y.Value];
                yPos = y.Position;
            }
            if (_Z.HasValue && _Z.Value < data.Length)
            {
                z = data[_Z.Value];
                zPos = z.Position;
            }
            if (_A.HasValue && _A.Value < data.Length)
            {
                a = data[_A.Value];
                aPos = a.Position;
            }
            if (_C.HasValue && _C.Value < data.Length)
            {
                c = data[_C.Value];
                cPos = c.Position;
            }
            if (_O.HasValue && _O.Value < data.Length)
            {
                o = data[_O.Value];
                oPos = o.Position;
            }
            if (_F.HasValue && _F.Value < data.Length)
            {
                f = data[_F.Value];
                fPos = f.Position;
            }
            _DroData = new AxesValues<DroData>(x, y, z, a, c, o, f);
            _Position = new AxesValues<int>(xPos, yPos, zPos, aPos, cPos, oPos, fPos);
            // Subscribers get the new snapshot before the HasNoAxes property change is raised.
            NewDroData?.Invoke(this, new DeviceDroDataEventArgs(_DroData));

            if (hadNoAxes != HasNoAxes)
            {
                OnPropertyChanged(nameof(HasNoAxes));
            }
        }
        public void AbsoluteXYZA(int x, int y, int z, int a)
        {
            // The movement commands below pass their values straight to the rack with this Device;
            // any interpretation of units or axes happens in the rack.
            _Motion8.AbsoluteXYZA(Device, x, y, z, a);
        }
        public void AbsoluteXYZ(int x, int y, int z)
        {
            _Motion8.AbsoluteXYZ(Device, x, y, z);
        }
        public void Absolute(Axis axis, int value)
        {
            _Motion8.Absolute(Device, axis, value);
        }
        public void RelativeXYZA(int x, int y, int z, int a)
        {
            _Motion8.RelativeXYZA(Device, x, y, z, a);
        }
        public void RelativeXYZ(int x, int y, int z)
        {
            _Motion8.RelativeXYZ(Device, x, y, z);
        }
        public void Relative(Axis axis, int value)
        {
            _Motion8.Relative(Device, axis, value);
        }
        public void Velocity(Axis axis, int value)
        {
            _Motion8.Velocity(Device, axis, value);
        }
        public void VelocityXYZ(int x, int y, int z)
        {
            _Motion8.VelocityXYZ(Device, x, y, z);
        }
        public void VelocityXYZA(int x, int y, int z, int a)
        {
            _Motion8.VelocityXYZA(Device, x, y, z, a);
        }

        public void Step()
        {
            // Uses the rack's default direction and step size, while StepBack passes only
            // StepDirection.Backward and the overload below passes both values.
            _Motion8.Step(Device);
        }
        public void StepBack()
        {
            _Motion8.Step(Device, StepDirection.Backward);
        }
        public void Step(StepDirection direction, int stepSize)
        {
            _Motion8.Step(Device, direction, stepSize);
        }

        public void HomeIn()
        {
            _Motion8.HomeIn(Device);
        }
        public void HomeOut()
        {
            _Motion8.HomeOut(Device);
        }
        public void SetHomeInPosition()
        {
            _Motion8.SetHomeInPosition(Device);
        }
        public void SetHomeOutPosition()
        {
            _Motion8.SetHomeOutPosition(Device);
        }
        public void SetHomeInMode(HomeInMode mode)
        {
            _Motion8.SetHomeInMode(Device, mode);
        }
        public HomeInMode GetHomeInMode()
        {
            // Unlike the property getters, this and the other Get methods below return the rack's
            // Value without checking the device tag.
            return _Motion8.GetHomeInMode(Device).Value;
        }
        public int GetDynamicHomeInOffset()
        {
            return _Motion8.GetDynamicHomeInOffset(Device).Value;
        }
        public void SetDynamicHomeInOffset(int offset)
        {
            _Motion8.SetDynamicHomeInOffset(Device, offset);
        }

        /// <summary>
        /// The condenser homing commands mirror HomeIn, HomeOut and the home-position setters
        /// above, using the condenser variants on the rack.
        /// </summary>
        public void CondenserHomeIn()
        {
            _Motion8.CondenserHomeIn(Device);
        }
        public void CondenserHomeOut()
        {
            _Motion8.CondenserHomeOut(Device);
        }
        public void SetCondenserHomeInPosition()
        {
            _Motion8.SetCondenserHomeInPosition(Device);
        }
        public void SetCondenserHomeOutPosition()
        {
            _Motion8.SetCondenserHomeOutPosition(Device);
        }

        public bool GetUseFixedAngle(Axis axis)
        {
            // The per-axis settings below pass the axis through to the rack, which decides which
            // axes accept each setting.
            return _Motion8.UseFixedAngle(Device, axis).Value;
        }
        public void SetUseFixedAngle(Axis axis, bool useFixedAngle)
        {
            _Motion8.SetUseFixedAngle(Device, axis, useFixedAngle);
        }
        public double GetFixedAngle(Axis axis)
        {
            return _Motion8.FixedAngle(Device, axis).Value;
        }
        public void SetFixedAngle(Axis axis, double fixedAngle)
        {
            _Motion8.SetFixedAngle(Device, axis, fixedAngle);
        }

        public bool GetFlipVirtual(Axis axis)
        {
            return _Motion8.GetFlipVirual(Device, axis).Value;
        }
        public void SetFlipVirtual(Axis axis, bool flip)
        {
            _Motion8.SetFlipVirtual(Device, axis, flip);
        }
        public bool GetAllowNegativeAngles(Axis axis)
        {
            return _Motion8.GetAllowNegativeAngles(Device, axis).Value;
        }
        public void SetAllowNegativeAngles(Axis axis, bool allow)
        {
            _Motion8.SetAllowNegativeAngles(Device, axis, allow);
        }
        public bool GetReverseUnits(Axis axis)
        {
            return _Motion8.ReverseUnits(Device, axis).Value;
        }
        public void SetReverseUnits(Axis axis, bool reverse)
        {
            _Motion8.SetReverseUnits(Device, axis, reverse);
        }
        public int GetStepControl(Axis axis)
        {
            return _Motion8.StepControl(Device, axis).Value;
        }
        public void SetStepControl(Axis axis, int stepControl)
        {
            _Motion8.SetStepControl(Device, axis, stepControl);
        }

        public void GracefulStop()
        {
            // The event fires before the stop is sent, so listeners can stop their own activity
            // first; if a handler throws, the stop command is not sent.
            StopRequested?.Invoke(this, EventArgs.Empty);
            _Motion8.GracefulStop(Device);
        }
        public void AbruptStop()
        {
            // The same order as GracefulStop: listeners first, then the abrupt stop command.
            StopRequested?.Invoke(this, EventArgs.Empty);
            _Motion8.AbruptStop(Device);
        }

        public void SetSnailDistance(Axis axis, int distance)
        {
            _Motion8.SetSnailDistance(Device, axis, distance);
        }
        /// <summary>
        /// Returns the rack's int as-is; unlike the getters above, it is not unwrapped from a
        /// device-tagged value.
        /// </summary>
        public int GetRemainingSnailDistance(Axis axis)
        {
            return _Motion8.GetRemainingSnailDistance(Device, axis);
        }
        public void SnailStop()
        {
            _Motion8.SnailStop(Device);
        }
        public void SnailGotoPrevious()
        {
            _Motion8.SnailGotoPrevious(Device);
        }

        /// <summary>
        /// The overloads below send only the values given, for one axis, XYZ or XYZA, through
        /// SetPosition on the rack.
        /// </summary>
        public void SetPosition(Axis axis, int value)
        {
            _Motion8.SetPosition(Device, axis, value);
        }
        public void SetPositionXYZ(int x, int y, int z)
        {
            _Motion8.SetPosition(Device, x, y, z);
        }
        public void SetPositionXYZA(int x, int y, int z, int a)
        {
            _Motion8.SetPosition(Device, x, y, z, a);
        }

        /// <summary>
        /// Each overload returns the rack's uint result unchanged; the collection held in
        /// StoredPoints is updated separately through UpdateStoredPointCollectionInfo.
        /// </summary>
        public uint AddStoredPoint()
        {
            return _Motion8.AddStoredPoint(Device);
        }
        public uint AddStoredPoint(StoredPoint point)
        {
            return _Motion8.AddStoredPoint(Device, point);
        }
        public uint AddStoredPoint(AxisFlags flags,
            int position0, int position1, int position2, int position3, byte categoryId, uint otherFlags)
        {
            return _Motion8.AddStoredPoint(
                Device, flags, position0, position1, position2, position3, categoryId, otherFlags);
        }
        /// <summary>
        /// Deletion and lookup come in two forms: by ushort index, or by uint id through the FromId
        /// variants.
        /// </summary>
        public void DeleteStoredPoint(ushort index)
        {
            _Motion8.DeleteStoredPoint(Device, index);
        }
        public void DeleteStoredPointFromId(UInt32 id)
        {
            _Motion8.DeleteStoredPointFromId(Device, id);
        }
        public void EditStoredPointFromId(UInt32 id, StoredPoint point)
        {
            _Motion8.EditStoredPointFromId(Device, id, point);
        }
        public void MoveStoredPoint(ushort oldIndex, ushort newIndex)
        {
            _Motion8.MoveStoredPoint(Device, oldIndex, newIndex);
        }

        public StoredPoint GetStoredPoint(ushort index)
        {
            return _Motion8.GetStoredPoint(Device, index);
        }
        public StoredPoint GetStoredPointFromId(UInt32 id)
        {
            return _Motion8.GetStoredPointFromId(Device, id);
        }
        public void ClearStoredPoints()
        {
            _Motion8.ClearStoredPoints(Device);
        }

        /// <summary>
        /// GotoNextStoredPoint and GotoPreviousStoredPoint call the rack's plural-named methods;
        /// GotoIdStoredPoint goes by id instead of by index.
        /// </summary>
        public void GotoStoredPoint(ushort index)
        {
            _Motion8.GotoStoredPoint(Device, index);
        }
        public void GotoNextStoredPoint()
        {
            _Motion8.GotoNextStoredPoints(Device);
        }
        public void GotoPreviousStoredPoint()
        {
            _Motion8.GotoPreviousStoredPoints(Device);
        }
        public void GotoIdStoredPoint(UInt32 id)
        {
            _Motion8.GotoIdStoredPoint(Device, id);
        }
        public StoredPointHistory[] GetStoredPointHistory()
        {
            return _Motion8.GetStoredPointHistory(Device);
        }

        /// <summary>
        /// Reads the current objective from the rack, while the Objective property reads the last
        /// info pushed through SetObjectiveInfo.
        /// </summary>
        public Objective GetObjective()
        {
            return _Motion8.GetCurrentObjective(Device).Value;
        }
        public void MoveToObjective(Objective objective)
        {
            _Motion8.MoveToObjective(Device, objective);
        }
        internal void SetObjectiveInfo(ObjectiveInfo info)
        {
            // ObjectiveChanged is raised only when the new info differs from the stored one, so
            // pushing the same info again stays silent.
            if (_ObjectiveInfo != info)
            {
                _ObjectiveInfo = info;
                ObjectiveChanged?.Invoke(this, 
                    new ObjectiveEventArgs(info.Objective, info.ObjectiveState, info.Filter, info.FilterState));
            }
        }
        public FollowMatrix GetFollowMatrix()
        {
            return _Motion8.GetFollowMatrix(Device).Value;
        }
        public void SetFollowMatrix(FollowMatrix matrix)
        {
            _Motion8.SetFollowMatrix(Device, matrix);
        }
        public bool GetFollowReverseZ()
        {
            return _Motion8.GetFollowReverseZ(Device).Value;
        }
        public void SetFollowReverseZ(bool reverse)
        {
            _Motion8.SetFollowReverseZ(Device, reverse);
        }
        /// <summary>
        /// Copies X, Y and Z from the rack's value into a new Xyz&lt;int&gt;.
        /// </summary>
        public Xyz<int> GetFollowOffset()
        {
            var offset = _Motion8.GetFollowOffset(Device).Value;
            return new Xyz<int>(offset.X, offset.Y, offset.Z);
        }
        public void SetFollowOffset(Xyz<int> offset)
        {
            _Motion8.SetFollowOffset(Device, offset);
        }
        /// <summary>
        /// Unlike the overload above, no offset is passed; the rack works out the value itself.
        /// </summary>
        public void SetFollowOffset()
        {
            _Motion8.SetFollowOffset(Device);
        }
        public FollowMode GetFollowMode()
        {
            return _Motion8.GetFollowMode(Device).Value;
        }
        public void SetFollowMode(FollowMode mode)
        {
            // PropertyChanged is raised only after the rack call returns, so a failed call sends
            // no notification.
            _Motion8.SetFollowMode(Device, mode);
            OnPropertyChanged(nameof(FollowMode));
        }
        public Xyz<int> GetFollowPosition()
        {
            return _Motion8.GetFollowPosition(Device).Value;
        }
        public void FollowMove(Xyz<int> masterPosition)
        {
            _Motion8.FollowMove(Device, masterPosition);
        }
        public void FollowCalibratePoint1(Xyz<int> masterPosition)
        {
            _Motion8.FollowCalibratePoint1(Device, masterPosition);
        }
        public void FollowCalibratePoint2(Xyz<int> masterPosition)
        {
            _Motion8.FollowCalibratePoint2(Device, masterPosition);
        }
        public void FollowCalibratePoint3(Xyz<int> masterPosition)
        {
            _Motion8.FollowCalibratePoint3(Device, masterPosition);
        }
        public bool GetFollowEnabled()
        {
            return _Motion8.GetFollowEnable(Device).Value;
        }
        public void SetFollowEnabled(bool enabled)
        {
            // Only enabling raises AboutToEnableFollow; disabling goes straight to the rack. In
            // both cases PropertyChanged for FollowEnable follows the rack call.
            if (enabled)
            {
                AboutToEnableFollow?.Invoke(this, EventArgs.Empty);
            }
            _Motion8.SetFollowEnable(Device, enabled);
            OnPropertyChanged(nameof(FollowEnable));
        }
        public void FollowZero(Xyz<int> masterPosition)
        {
            _Motion8.FollowZero(Device, masterPosition);
        }

        public void MoveToFilter(Filter filter)
        {
            _Motion8.MoveToFilter(Device, filter);
        }

        public void CalibrateAngle()
        {
            _Motion8.CalibrateAngle(Device);
        }
        public void CalibrateAngle(int angle)
        {
            _Motion8.CalibrateAngle(Device, angle);
        }

        internal void UpdateStoredPointCollectionInfo(StoredPointCollectionInfo info)
        {
            // Hands the rack's collection info to StoredPoints, which applies it to its own state.
            _StoredPoints.ProcessInfo(info);
        }

        internal void DeviceSettingChangedHandler(object sender, DeviceSettingChangedEventArgs args)
        {
            // Filters out settings of other devices on the same rack before raising SettingChanged
            // with the setting name.
            if (args.Device == Device)
            {
                NotifySettingChanged(args.Setting);
            }
        }
        private void NotifySettingChanged(string setting)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(setting));
        }

        public override bool Equals(object obj)
        {
            // A non-Motion8Device argument becomes null through as, so the typed Equals returns
            // false.
            return Equals(obj as Motion8Device);
        }
        public bool Equals(Motion8Device other)
        {
            // This uses the overloaded ==. For a non-null other it ends in other.Equals(null),
            // then null == null, which returns true; so the check returns false and the comparison
            // goes on without endless recursion.
            if (other == null)
            {
                return false;
            }
            return other.Motion8 == Motion8 && other.Device == Device;
        }
        public override int GetHashCode()
        {
            // Hashes the same pair that Equals compares, so equal devices give equal hash codes.
            return (Motion8, Device).GetHashCode();
        }

        public static bool operator ==(Motion8Device lhs, Motion8Device rhs)
        {
            // Only the left side needs a null check here; a non-null left side delegates to
            // Equals, which deals with a null right side.
            if (lhs is null)
            {
                if (rhs is null)
                {
                    return true;
                }
                return false;
            }
            return lhs.Equals(rhs);
        }
        public static bool operator !=(Motion8Device lhs, Motion8Device rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>
        /// CallerMemberName fills in the calling member's name, so the FollowMaster setter raises
        /// "FollowMaster" without passing it.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Subscribed in the constructor. A setting change on this device is forwarded as a
        /// property name, so bindings to a property with the same name as the setting refresh.
        /// </summary>
        private void Motion8_DeviceSettingChanged(object sender, DeviceSettingChangedEventArgs e)
        {
            if (e.Device == Device)
            {
                OnPropertyChanged(e.Setting);
            }
        }
    }
}
