/*
 * Drives one Motion 8 rack over USB. Each public or internal call builds a command with the
 * Commands helpers, sends it through Write, WriteAsync or WriteSetCommand, and turns the reply
 * into a typed value with a converter. All traffic shares one semaphore, so commands from callers,
 * from the two Motion8Device objects and from the background loop go out one at a time. The
 * constructor starts a polling loop that reads position data and, when needed, angle, snail,
 * objective, stored point and debug data. The loop merges them, hands them to the sub-devices and
 * raises events. Many setters raise SettingChanged or DeviceSettingChanged after the rack accepts
 * the command. Racks compare and hash by the UID read from the hardware, and a static list caches
 * the racks found on the bus until re-enumeration disposes them.
 */
using PrivoNex.USB;
using Obvavia.Motion8.Commands;
using static Obvavia.Motion8.Commands.Commands;
using Obvavia.Motion8.Exceptions;
using Obvavia.Motion8.Utils;
using static Obvavia.Motion8.Commands.Commands.Command;

using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace Obvavia.Motion8
{
    /// <summary>
    /// A rack owns the link it is given and closes it in Dispose. Its two sub-devices are built
    /// with a reference to this rack and their Device value. After Dispose, Write hands back an
    /// empty reply and WriteSetCommand returns without sending, instead of either throwing.
    /// </summary>
    public class Motion8Rack : IDisposable, IEquatable<Motion8Rack>
    {
        /// <summary>
        /// Within this class the name Convert resolves to this property, not System.Convert, so
        /// calls such as Convert.StepSize use the settings converters.
        /// </summary>
        private static SettingsConvert Convert => Settings.Convert;

        /// <summary>
        /// Obvavia Motion 8 USB Vendor ID
        /// </summary>
        private const ushort MOTION_8_VID = 0x3592;

        /// <summary>
        /// Obvavia Motion 8 USB Product ID
        /// </summary>
        private const ushort MOTION_8_PID = 0x03f2;

        /// <summary>
        /// This is the single USB link for every command of this rack. Its unplug and reconnect
        /// events are forwarded in the constructor, and Dispose disposes it.
        /// </summary>
        private readonly IUSBDevice _Device;

        /// <summary>
        /// Dispose sets this once and nothing clears it. Write, WriteAsync and WriteSetCommand
        /// check it first and skip the link when it is true.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// The constructor fills this with Device1 at index 0 and Device2 at index 1, and no other
        /// code in this class adds or removes entries. Many methods index it with a Device value
        /// cast to a number.
        /// </summary>
        private readonly List<Motion8Device> _Devices;

        /// <summary>
        /// Cache the unique ID
        /// </summary>
        private byte[] _Uid;

        /// <summary>
        /// Starts at 0 and changes only through SetLocalRackID. It is used as the rack label in log
        /// lines.
        /// </summary>
        private ushort _LocalRackID;

        /// <summary>
        /// One source feeds both the polling loop's token and every reply wait in Write and
        /// WriteAsync, so a single Cancel in Dispose stops both.
        /// </summary>
        private readonly CancellationTokenSource _CancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// When true, each polling pass may refresh stored point info. It starts false.
        /// </summary>
        private bool _UpdateStoredPoints;

        /// <summary>
        /// Null until the first stored point refresh, then the earliest time at which the next one
        /// may run.
        /// </summary>
        private DateTime? _NextStoredPointsUpdate;

        /// <summary>
        /// Each polling pass replaces this with the newest debug info, or with null when that
        /// request failed.
        /// </summary>
        private DebugInfo _DebugInfo;

        /// <summary>
        /// Holds the limit modes from the previous polling pass so changes can be detected. It is
        /// null until the first position data arrives.
        /// </summary>
        private BobLimitMode[] _LastBobModes;

        /// <summary>
        /// Event Occurs when a setting value has changed
        /// </summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>
        /// Event Occurs when a setting for a subordinate device has changed
        /// </summary>
        public event EventHandler<DeviceSettingChangedEventArgs> DeviceSettingChanged;

        /// <summary>
        /// Event Occurs when Bob Limits have changed states
        /// </summary>
        public event EventHandler<BobLimitModeChangedEventArgs> BobLimitModesChanged;

        /// <summary>
        /// Event that occurs when new Debug info is acquired
        /// </summary>
        public event EventHandler<DebugInfoEventArgs> NewDebugInfo;

        /// <summary>
        /// Milliseconds to sleep between polling passes. It is 0 until set, which gives passes with
        /// no pause between them.
        /// </summary>
        private double _UpdateInterval;

        /// <summary>
        /// Created with an initial and maximum count of 1, so it works as a lock that lets one
        /// command use the link at a time.
        /// </summary>
        private readonly SemaphoreSlim _Semaphore;

        /// <summary>
        /// Read from _CancellationTokenSource before the loop starts, so cancelling that source
        /// ends the loop.
        /// </summary>
        private readonly CancellationToken _TickThreadToken;

        /// <summary>
        /// Raised when the link reports it was unplugged, with the rack as sender.
        /// </summary>
        public event EventHandler<EventArgs> LostConnection;
        /// <summary>
        /// Raised when the link reports it has reconnected, with the rack as sender.
        /// </summary>
        public event EventHandler<EventArgs> Reconnected;

        /// <summary>
        /// Holds the merged position data from the latest polling pass that got data. It is null
        /// before the first one.
        /// </summary>
        private DroData[] _DroData;

        /// <summary>
        /// Refreshed only on passes where some axis reports an objective, so it keeps its last
        /// value when none does.
        /// </summary>
        private ObjectiveInfo[] _ObjectiveData;

        /// <summary>
        /// Sets the link timeouts and creates the two sub-devices, then starts polling. The device
        /// list and handlers must exist before the polling task starts, because its first pass
        /// calls into them.
        /// </summary>
        public Motion8Rack(IUSBDevice device)
        {
            // Write sends each command up to this many times. The value matches the default retry
            // count of WriteAsync, which the polling loop uses.
            Retry = 10;

            // Both counts are 1, so at most one holder at a time.
            _Semaphore = new SemaphoreSlim(1, 1);

            _Device = device;

            // The link's own events are re-raised as the rack's LostConnection and Reconnected, so
            // listeners see the rack as sender.
            _Device.DeviceUnplugged += Device_DeviceUnplugged;
            _Device.DeviceReconnected += Device_DeviceReconnected;

            // Each transfer in and out gets 100 ms. WriteAsync waits the 500 ms response timeout
            // per attempt, while Write uses its own fixed 1000 ms.
            _Device.InTimeoutMilliSeconds = 100;
            _Device.OutTimeoutMilliSeconds = 100;
            _Device.ResponseTimeoutMilliSeconds = 500;

            // This order sets the index of each sub-device, and the logging and routing code that
            // indexes by Device value relies on it.
            _Devices = new List<Motion8Device>
            {
                new Motion8Device(this, Device.Device1),
                new Motion8Device(this, Device.Device2),
            };

            // An empty handler is attached so DeviceSettingChanged is never null.
            // NotifyDeviceSettingChanged invokes it without a null check.
            DeviceSettingChanged += (sender, e) => { };

            // Stored point refresh in the polling loop stays off until UpdateStoredPoints is set.
            _UpdateStoredPoints = false;

            // Multicast handlers run in the order added, so a change notice reaches the empty
            // handler first, then Device1, then Device2.
            foreach (Motion8Device device_ in _Devices)
            {
                // Each sub-device hears every device setting change, including those for the other
                // device. Any filtering by device happens in the handler.
                DeviceSettingChanged += device_.DeviceSettingChangedHandler;
            }

            // The token is kept in a field so the loop and the rest of this class work from the
            // same token.
            _TickThreadToken = _CancellationTokenSource.Token;

            // The polling loop runs on the thread pool for the life of the rack and stops only
            // through Dispose cancelling _TickThreadToken.
            Task.Run(() =>
            {
                // TickThread is async void, so the task from Task.Run completes once the loop
                // first awaits, while the loop carries on by itself.
                TickThread(_TickThreadToken);
            });
        }

        private void Device_DeviceReconnected(object sender, EventArgs e)
        {
            // Invoked synchronously on the thread that raised the link's event. With no listeners,
            // the null-conditional call does nothing.
            Reconnected?.Invoke(this, EventArgs.Empty);
        }

        private void Device_DeviceUnplugged(object sender, EventArgs e)
        {
            // Invoked synchronously on the thread that raised the link's unplug event. With no
            // listeners, nothing happens.
            LostConnection?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Application-specific setting how many time to retry a command if there is response mismatch or timeout. 
        /// </summary>
        public int Retry { get; set; }

        public IUSBDevice Connection
        {
            // Gives callers the same link object this rack writes to.
            get { return _Device; }
        }

        public bool HasConnection
        {
            // False while the link is reconnecting. In that state Write sends nothing and returns
            // an empty reply.
            get { return !_Device.Reconnecting; }
        }

        public double UpdateInterval
        {
            get
            {
                return _UpdateInterval;
            }
            set
            {
                // Setting it does not wake the loop. The new value applies to the sleep after the
                // current pass.
                _UpdateInterval = value;
                // Every change is logged with the rack ID, including changes made by
                // DeviceRequestedUpdateIntervalChanged.
                Log.Information("(Device {localID}) UpdateInterval:{interval}", LocalRackID, _UpdateInterval);
            }
        }

        public bool UpdateStoredPoints
        {
            get
            {
                return _UpdateStoredPoints;
            }
            set
            {
                // The polling loop reads the field at each pass, so the change takes effect on the
                // next pass.
                _UpdateStoredPoints = value;
            }
        }

        public List<Motion8Device> Devices
        {
            get
            {
                // Returns the live list, not a copy, so callers see the same Motion8Device objects
                // the loop updates.
                return _Devices;
            }
        }

        public Version Version
        {
            get
            {
                // Not cached, so every read sends the version command and waits for the reply.
                return DeviceInfoConvert.Version(Write(DeviceInfoCommand.GetVersion()));
            }
        }

        public Temperatures Temperatures
        {
            get
            {
                // Comes from the last debug info read by the loop. It is null before that and
                // after a failed read.
                return _DebugInfo?.Temperatures;
            }
        }

        public DebugInfo DebugInfo
        {
            // Holds what the polling loop stored, so reading it sends no command.
            get { return _DebugInfo; }
        }

        public uint PsuVoltage
        {
            get
            {
                // Sends a command on each read and converts the reply.
                return DeviceInfoConvert.PSU(Write(DeviceInfoCommand.GetPsu()));
            }
        }

        public BobData[] BobData
        {
            get
            {
                // Each read sends the command and converts the whole reply into an array.
                return DeviceInfoConvert.Bob(Write(DeviceInfoCommand.GetBob()));
            }
        }

        /// <summary>
        /// Unlike LastReadDroData, this sends a command each time and also pushes the result to the
        /// devices.
        /// </summary>
        public DroData[] DroData
        {
            get
            {
                // Sends one position request through Write, which retries and throws on timeout or
                // mismatch.
                var result = DeviceInfoConvert.Dro(Write(DeviceInfoCommand.GetDro()));
                // The devices see this data as well as the loop's, but _DroData is left as it was,
                // so LastReadDroData keeps the loop's value.
                UpdateDevices(result);
                return result;
            }
        }

        public DroData[] LastReadDroData
        {
            // Returns the array stored by the polling loop without sending a command. It is null
            // before the first pass.
            get { return _DroData; }
        }

        public ObjectiveInfo[] LastReadObjectiveData
        {
            // Returns objective data from the polling loop. It is null until a pass found an axis
            // with an objective.
            get { return _ObjectiveData; }
        }

        /// <summary>
        /// Angle data is merged only when both replies have the same number of entries. Otherwise
        /// the position data is returned as it is.
        /// </summary>
        public DroData[] DroAndAngleData
        {
            get
            {
                // Position and angle are two separate Write calls, each taking the command lock on
                // its own, so another command can run between them.
                var droData = DeviceInfoConvert.Dro(Write(DeviceInfoCommand.GetDro()));
                var angleData = DeviceInfoConvert.Angles(Write(DeviceInfoCommand.GetAngles()));

                // For example, 4 position entries and 3 angle entries leave all 4 positions
                // without angles.
                if (droData.Length == angleData.Length)
                {
                    for (int i = 0; i < angleData.Length; i++)
                    {
                        // Each angle entry is added to the position entry at the same index.
                        droData[i].AddAngleData(angleData[i]);
                    }
                }

                // The devices get the merged data, with angles included when the lengths matched.
                UpdateDevices(droData);

                return droData;
            }
        }

        public AngleData[] Angles
        {
            get
            {
                // Returns the angle data alone, without merging it or updating devices.
                return DeviceInfoConvert.Angles(Write(DeviceInfoCommand.GetAngles()));
            }
        }

        public ushort[] AccFitted
        {
            get
            {
                // Uses the developer command set and converter instead of the device info ones.
                return DeveloperConvert.AccFitted(Write(DeveloperCommand.AccFitted()));
            }
        }

        /// <summary>
        /// Checks only the first two entries against 2000. Fewer than two entries throws
        /// IndexOutOfRangeException.
        /// </summary>
        public bool AnyAccFitted
        {
            get
            {
                // Sends the AccFitted command every time.
                var fitted = AccFitted;
                // For example, entries 1500 and 2500 give true, while 2000 and 2000 give false
                // because the test is strictly greater.
                return (fitted[0] > 2000 || fitted[1] > 2000);
            }
        }

        public ushort[] AxisCurrents
        {
            get
            {
                // One command per read, with the reply converted to one value per entry.
                return DeviceInfoConvert.AxisCurrents(Write(DeviceInfoCommand.GetAxisCurrents()));
            }
        }

        public byte DeviceCount
        {
            get
            {
                // Like the other count properties, each read is a full command round trip with
                // retries.
                return DeviceInfoConvert.GetDeviceCount(Write(DeviceInfoCommand.GetDeviceCounts()));
            }
        }

        public byte ChannelCount
        {
            get
            {
                return DeviceInfoConvert.GetChannelCount(Write(DeviceInfoCommand.GetChannelCount()));
            }
        }

        public byte AxisCount
        {
            get
            {
                return DeviceInfoConvert.GetAxisCount(Write(DeviceInfoCommand.GetAxisCount()));
            }
        }

        public byte ProfileCount
        {
            get
            {
                // Not cached, so repeated reads repeat the command.
                return DeviceInfoConvert.GetProfileCount(Write(DeviceInfoCommand.GetProfileCount()));
            }
        }

        /// <summary>
        /// The UID is read from the rack once and then cached for the life of the object. Equals
        /// and GetHashCode rely on it, so the first comparison of a rack sends a command.
        /// </summary>
        public byte[] Uid
        {
            get
            {
                if (_Uid == null)
                {
                    // A failed read throws before the assignment, so _Uid stays null and the next
                    // access asks again.
                    _Uid = DeviceInfoConvert.GetUid(Write(DeviceInfoCommand.GetUid()));
                }

                return _Uid;
            }
        }

        /// <summary>
        /// Gives two lowercase hex digits per byte. For example, bytes 0x0A and 0xFF give "0aff".
        /// An empty UID gives an empty string.
        /// </summary>
        public string UidString
        {
            get
            {
                // Reading Uid may send the UID command on first use.
                var uid = Uid;
                // Two characters per byte, so the builder does not need to grow.
                var sb = new StringBuilder(uid.Length * 2);
                foreach (byte b in uid)
                {
                    // The x2 format pads to two lowercase hex digits, so 0x05 becomes 05.
                    sb.AppendFormat("{0:x2}", b);
                }
                return sb.ToString();
            }
        }

        public LoaderMainVersion BobVersions
        {
            // Sends a command on each read.
            get { return DeviceInfoConvert.GetBobVersions(Write(DeviceInfoCommand.GetBobVersions())); }
        }

        public ushort LocalRackID
        {
            // Only SetLocalRackID changes this value.
            get { return _LocalRackID; }
        }

        public ChannelMap[] Mapping
        {
            // Reads the channel map through the settings converter, and SetMap writes it back.
            get { return Convert.Map(Write(Settings.Map())); }
        }

        /// <summary>
        /// Sets the rack's polling interval to the smallest interval requested by any device. For
        /// example, requests of 100 and 50 give 50. With no devices the interval is left unchanged.
        /// </summary>
        internal void DeviceRequestedUpdateIntervalChanged()
        {
            double? lowestIndex = null;
            // Each device's RequestedUpdateInterval is read in list order.
            foreach (var device in _Devices)
            {
                // The first device seeds the value, and each later one replaces it only when
                // strictly smaller.
                if (!lowestIndex.HasValue)
                    lowestIndex = device.RequestedUpdateInterval;
                else if(device.RequestedUpdateInterval < lowestIndex && lowestIndex != null)
                    lowestIndex = device.RequestedUpdateInterval;
            }
            // Going through the property instead of the field logs the new interval.
            if(lowestIndex != null)
                UpdateInterval = lowestIndex!.Value;
        }

        /// <summary>
        /// Every device refreshes its local ID after the rack ID changes.
        /// </summary>
        public void SetLocalRackID(ushort value)
        {
            // The field is set before the devices are told, so a device reading LocalRackID during
            // UpdateLocalID gets the new value.
            _LocalRackID = value;
            foreach (var device in Devices)
            {
                // Called once per device, in list order.
                device.UpdateLocalID();
            }
        }

        internal void AbsoluteXYZA(Device device, int x, int y, int z, int a)
        {
            // Log lines index Devices by the Device enum value, so that value must match the
            // device's position in _Devices.
            Log.Information("(Device {localID}) AbsoluteXYZA X:{x}, Y:{y}, Z:{z}, A:{a}", Devices[(byte)device].LocalID, x, y, z, a);
            // WriteSetCommand throws CommandFailedException when the rack answers with a non-zero
            // status. By then the log line above is already written.
            WriteSetCommand(Move.AbsoluteXYZA(device, x, y, z, a));
        }

        internal void AbsoluteXYZ(Device device, int x, int y, int z)
        {
            Log.Information("(Device {localID}) AbsoluteXYZ X:{x}, Y:{y}, Z:{z}", Devices[(byte)device].LocalID, x, y, z);
            // Three-axis form of the same absolute move, sent as one command.
            WriteSetCommand(Move.AbsoluteXYZ(device, x, y, z));
        }

        internal void Absolute(Device device, Axis axis, int value)
        {
            Log.Information("(Device {localID}) Absolute {value}", Devices[(byte)device].LocalID, value);
            // Moves a single axis. The log line records the value but not the axis.
            WriteSetCommand(Move.Absolute(device, axis, value));
        }

        internal void RelativeXYZA(Device device, int x, int y, int z, int a)
        {
            Log.Information("(Device {localID}) RelativeXYZA X:{x}, Y:{y}, Z:{z}, A:{a}", Devices[(byte)device].LocalID, x, y, z, a);
            // Relative moves go through the same lock and retry path as absolute ones.
            WriteSetCommand(Move.RelativeXYZA(device, x, y, z, a));
        }

        internal void RelativeXYZ(Device device, int x, int y, int z)
        {
            Log.Information("(Device {localID}) RelativeXYZ X:{x}, Y:{y}, Z:{z}, A:{a}", Devices[(byte)device].LocalID, x, y, z);
            WriteSetCommand(Move.RelativeXYZ(device, x, y, z));
        }

        internal void Relative(Device device, Axis axis, int distance)
        {
            Log.Information("(Device {localID}) Relative {value}", Devices[(byte)device].LocalID, distance);
            // Single-axis relative move. The distance is passed unchanged to the command builder.
            WriteSetCommand(Move.Relative(device, axis, distance));
        }

        internal void Velocity(Device device, Axis axis, int velocity)
        {
            Log.Information("(Device {localID}) Axis: {Axis}, Velocity: {value}", Devices[(byte)device].LocalID, axis, velocity);
            // The velocity is sent as given, with no range check here.
            WriteSetCommand(Move.Velocity(device, axis, velocity));
        }

        internal void VelocityXYZ(Device device, int x, int y, int z)
        {
            Log.Information("(Device {localID}) VelocityXYZ X:{x}, Y:{y}, Z:{z}", Devices[(byte)device].LocalID, x, y, z);
            // The three axis velocities go out together in one command.
            WriteSetCommand(Move.VelocityXYZ(device, x, y, z));
        }

        internal void VelocityXYZA(Device device, int x, int y, int z, int a)
        {
            Log.Information("(Device {localID}) VelocityXYZA X:{x}, Y:{y}, Z:{z}, A:{a}", Devices[(byte)device].LocalID, x, y, z, a);
            WriteSetCommand(Move.VelocityXYZA(device, x, y, z, a));
        }

        internal void Step(Device device)
        {
            Log.Information("(Device {localID}) Step", Devices[(byte)device].LocalID);
            // The three Step overloads differ only in the arguments handed to Move.Step.
            WriteSetCommand(Move.Step(device));
        }

        internal void Step(Device device, StepDirection direction)
        {
            Log.Information("(Device {localID}) Step {direction}", Devices[(byte)device].LocalID, direction);
            WriteSetCommand(Move.Step(device, direction));
        }

        internal void Step(Device device, StepDirection direction, int stepSize)
        {
            Log.Information("(Device {localID}) Step {direction} by {value}", Devices[(byte)device].LocalID, direction, stepSize);
            WriteSetCommand(Move.Step(device, direction, stepSize));
        }

        public void SetFanSpeed(FanSpeed speed)
        {
            Log.Information("(Device {localID}) SetFanSpeed to {value}", LocalRackID, speed);
            // If the rack rejects the command, WriteSetCommand throws before the event below is
            // raised.
            WriteSetCommand(DeveloperCommand.SetFan(speed));
            // SettingChanged listeners receive the name passed here.
            NotifySettingChanged("FanSpeed");
        }

        public void SetFanAuto()
        {
            Log.Information("(Device {localID}) SetFanAuto", LocalRackID);
            // Raises the same FanSpeed name as SetFanSpeed, so listeners cannot tell the two calls
            // apart by name.
            WriteSetCommand(DeveloperCommand.SetFanAuto());
            NotifySettingChanged("FanSpeed");
        }

        public void SetBobPower(bool on)
        {
            // Unlike the fan setters, nothing is logged before sending.
            WriteSetCommand(DeveloperCommand.SetBobPower(on));
            NotifySettingChanged("BobPower");
        }

        /// <summary>
        /// The rack sends no reply to this command, so it is written without waiting.
        /// </summary>
        public void Bootloader()
        {
            // No response, since it will not happen
            WriteNoResponse(DeveloperCommand.Bootloader());
        }


        public void AccBoot()
        {
            // Expects a status reply, unlike Bootloader, and throws on a non-zero status.
            WriteSetCommand(DeveloperCommand.AccBoot());
        }

        public void AccLoad()
        {
            WriteSetCommand(DeveloperCommand.AccLoad());
        }


        public void Test()
        {
            // Sent like any other set command, so a non-zero status throws.
            WriteSetCommand(DeveloperCommand.Test());
        }

        internal DeviceValue<int> GetStepSize(Device device)
        {
            // Unlike the setter, this read is not logged.
            return Convert.StepSize(Write(Commands.Commands.Command.Settings.StepSize(device)));
        }

        internal void SetStepSize(Device device, int stepSize)
        {
            Log.Information("(Device {localID}) SetStepSize to {newValue}", Devices[(byte)device].LocalID, stepSize);
            // The log entry is written before the command, so it appears even if the rack rejects
            // the value.
            WriteSetCommand(Commands.Commands.Command.Settings.StepSize(device, stepSize));
            // Raised only after WriteSetCommand returns, and delivered to both sub-devices.
            NotifyDeviceSettingChanged(device, "StepSize");
        }

        internal DeviceValue<DeviceType> GetDeviceType(Device device)
        {
            return Convert.DeviceType(Write(Commands.Commands.Command.Settings.DeviceType(device)));
        }


        internal void SetDeviceType(Device device, DeviceType deviceType)
        {
            Log.Information("(Device {localID}) DeviceType set to {newValue}", Devices[(byte)device].LocalID, deviceType);
            // The rack receives the new type first, and the change notice follows only on success.
            WriteSetCommand(Commands.Commands.Command.Settings.DeviceType(device, deviceType));
            NotifyDeviceSettingChanged(device, "DeviceType");
        }

        internal DeviceValue<DeviceType> GetDeviceSubType(Device device)
        {
            // The subtype is read back as a DeviceType value, the same type the setter takes.
            return Convert.DeviceSubType(Write(Commands.Commands.Command.Settings.DeviceSubType(device)));
        }

        internal void SetDeviceSubType(Device device, DeviceType deviceSubType)
        {
            Log.Information("(Device {localID}) DeviceSubType set to {newValue}", Devices[(byte)device].LocalID, deviceSubType);
            WriteSetCommand(Commands.Commands.Command.Settings.DeviceSubType(device, deviceSubType));
            NotifyDeviceSettingChanged(device, "DeviceSubType");
        }

        internal void SetHasMOC(Device device, bool hasMOC)
        {
            Log.Information("(Device {localID}) HasMOC set to {newValue}", Devices[(byte)device].LocalID, hasMOC);
            WriteSetCommand(Commands.Commands.Command.Settings.HasMOC(device, hasMOC));
            NotifyDeviceSettingChanged(device, "HasMOC");
        }

        internal DeviceValue<bool> GetHasMOC(Device device)
        {
            return Convert.HasMoc(Write(Commands.Commands.Command.Settings.HasMOC(device)));
        }

        public void SetAutoConfig(bool autoConfig)
        {
            Log.Information("({localID}) AutoConfig set to {newValue}", LocalRackID, autoConfig);
            // This is a rack-wide setting, so the plain SettingChanged event is used instead of
            // the device one.
            WriteSetCommand(Settings.AutoConfig(autoConfig));
            NotifySettingChanged("AutoConfig");
        }

        public bool GetAutoConfig()
        {
            // Reads the rack's current flag with a fresh command.
            return Convert.AutoConfig(Write(Settings.AutoConfig()));
        }

        public void SetLogoBrightness(byte brightness)
        {
            Log.Information("({localID}) LogoBrightness set to {newValue}", LocalRackID, brightness);
            // The byte is passed through unchanged, and nothing here checks its range.
            WriteSetCommand(Settings.LogoBrightness(brightness));
            NotifySettingChanged("LogoBrightness");
        }

        public byte GetLogoBrightness()
        {
            return Convert.LogoBrightness(Write(Settings.LogoBrightness()));
        }

        public void SetAngleCalibration(AngleCalibration[] calibration)
        {
            Log.Information("({localID}) AngleCalibration set", LocalRackID);
            // The whole calibration array goes in a single command.
            WriteSetCommand(Settings.AngleCalibration(calibration));
            NotifySettingChanged("AngleCalibration");
        }

        public AngleCalibration[] GetAngleCalibration()
        {
            // Returns the array converted from one reply.
            return Convert.AngleCalibration(Write(Settings.AngleCalibration()));
        }

        internal void CalibrateAngle(Device device)
        {
            Log.Information("(Device {localID}) CalibrateAngle zero", Devices[(byte)device].LocalID);
            // Neither CalibrateAngle overload raises a change event.
            WriteSetCommand(Settings.CalibrateAngle(device));
        }

        internal void CalibrateAngle(Device device, int angle)
        {
            Log.Information("(Device {localID}) CalibrateAngle {angle}", Devices[(byte)device].LocalID, angle);
            // Sends the given angle with the calibration command.
            WriteSetCommand(Settings.CalibrateAngle(device, angle));
        }


        internal DeviceValue<string> GetDescription(Device device)
        {
            // The log below runs only after a successful read, and it records the value read.
            var result = Convert.Description(Write(Commands.Commands.Command.Settings.Description(device)));
            Log.Information("(Device {localID}) GetDescription = {newValue}", Devices[(byte)device].LocalID, result.Value);
            return result;
        }

        internal void SetDescription(Device device, string description)
        {
            Log.Information("(Device {localID}) Description set to {newValue}", Devices[(byte)device].LocalID, description);
            // The string is handed to the command builder unchanged.
            WriteSetCommand(Commands.Commands.Command.Settings.Description(device, description));
            NotifyDeviceSettingChanged(device, "Description");
        }

        internal DeviceValue<AxisFlags> GetAxesUsed(Device device)
        {
            return Convert.AxesUsed(Write(Commands.Commands.Command.Settings.AxesUsed(device)));
        }

        internal void SetAxesUsed(Device device, AxisFlags used)
        {
            Log.Information("(Device {localID}) AxesUsed set to {newValue}", Devices[(byte)device].LocalID, used);
            WriteSetCommand(Settings.AxesUsed(device, used));
            // Sub-devices are told that AxesUsed changed for this device.
            NotifyDeviceSettingChanged(device, "AxesUsed");
        }

        internal void HomeIn(Device device)
        {
            Log.Information("(Device {localID}) HomeIn", Devices[(byte)device].LocalID);
            // Homing commands return once the rack accepts them, and they raise no change event.
            WriteSetCommand(Commands.Commands.Command.Move.HomeIn(device));
        }


        internal void HomeOut(Device device)
        {
            Log.Information("(Device {localID}) HomeOut", Devices[(byte)device].LocalID);
            WriteSetCommand(Commands.Commands.Command.Move.HomeOut(device));
        }

        internal void SetHomeInPosition(Device device)
        {
            Log.Information("(Device {localID}) SetHomeInPosition", Devices[(byte)device].LocalID);
            // Commands that set a homing position take no value, only the device.
            WriteSetCommand(Commands.Commands.Command.Settings.SetHomeInPosition(device));
        }

        internal void SetHomeInMode(Device device, HomeInMode mode)
        {
            Log.Information("(Device {localID}) HomeInMode set to {newValue}", Devices[(byte)device].LocalID, mode);
            // The mode is sent, but no DeviceSettingChanged is raised for it.
            WriteSetCommand(Commands.Commands.Command.Settings.SetHomeInMode(device, mode));
        }

        internal DeviceValue<HomeInMode> GetHomeInMode(Device device)
        {
            // This read logs before sending, unlike most getters, which log nothing or log after
            // the reply.
            Log.Information("(Device {localID}) GetHomeInMode", Devices[(byte)device].LocalID);
            return Convert.HomeInMode(Write(Commands.Commands.Command.Settings.GetHomeInMode(device)));
        }

        internal void SetHomeOutPosition(Device device)
        {
            Log.Information("(Device {localID}) SetHomeOutPosition", Devices[(byte)device].LocalID);
            WriteSetCommand(Commands.Commands.Command.Settings.SetHomeOutPosition(device));
        }

        internal DeviceValue<int> GetDynamicHomeInOffset(Device device)
        {
            Log.Information("(Device {localID}) GetDynamicHomeInOffset", Devices[(byte)device].LocalID);
            // Returns the offset converted from the reply.
            return Convert.DynamicHomeInOffset(Write(Commands.Commands.Command.Settings.DynamicHomeInOffset(device)));
        }

        internal void SetDynamicHomeInOffset(Device device, int offset)
        {
            Log.Information("(Device {localID}) DynamicHomeInOffset set to {newValue}", Devices[(byte)device].LocalID, offset);
            // The offset is sent without raising a change event.
            WriteSetCommand(Commands.Commands.Command.Settings.DynamicHomeInOffset(device, offset));
        }

        internal void CondenserHomeIn(Device device)
        {
            Log.Information("(Device {localID}) CondenserHomeIn", Devices[(byte)device].LocalID);
            // Condenser homing uses its own Move commands, separate from HomeIn and HomeOut.
            WriteSetCommand(Commands.Commands.Command.Move.CondenserHomeIn(device));
        }

        internal void SetCondenserHomeInPosition(Device device)
        {
            Log.Information("(Device {localID}) SetCondenserHomeInPosition", Devices[(byte)device].LocalID);
            WriteSetCommand(Commands.Commands.Command.Settings.SetCondenserHomeInPosition(device));
        }

        internal void CondenserHomeOut(Device device)
        {
            Log.Information("(Device {localID}) CondenserHomeOut", Devices[(byte)device].LocalID);
            WriteSetCommand(Commands.Commands.Command.Move.CondenserHomeOut(device));
        }

        internal void SetCondenserHomeOutPosition(Device device)
        {
            Log.Information("(Device {localID}) SetCondenserHomeOutPosition", Devices[(byte)device].LocalID);
            WriteSetCommand(Commands.Commands.Command.Settings.SetCondenserHomeOutPosition(device));
        }

        internal void GracefulStop(Device device)
        {
            Log.Information("(Device {localID}) GracefulStop", Devices[(byte)device].LocalID);
            // Both stop commands go through the same lock, so a stop waits for any command already
            // on the link.
            WriteSetCommand(Commands.Commands.Command.Move.GracefulStop(device));
        }

        internal void AbruptStop(Device device)
        {
            Log.Information("(Device {localID}) AbruptStop", Devices[(byte)device].LocalID);
            // Like GracefulStop, this returns once the rack answers with a zero status.
            WriteSetCommand(Commands.Commands.Command.Move.AbruptStop(device));
        }

        internal void SetSnailDistance(Device device, Axis axis, int distance)
        {
            Log.Information("(Device {localID}) SetSnailDistance", Devices[(byte)device].LocalID);
            // The log line does not include the axis or the distance.
            WriteSetCommand(Commands.Commands.Command.Move.SetSnailDistance(device, axis, distance));
        }

        internal int GetRemainingSnailDistance(Device device, Axis axis)
        {
            Log.Information("(Device {localID}) GetRemainingSnailDistance Axis: {AXIS}", Devices[(byte)device].LocalID, axis);
            // This reply is converted by Move.Convert instead of the settings converter the
            // Convert property gives.
            return Commands.Commands.Command.Move.Convert.RemainingSnailDistance(Write(Commands.Commands.Command.Move.GetRemainingSnailDistance(device, axis)));
        }

        internal void SnailStop(Device device)
        {
            Log.Information("(Device {localID}) SnailStop", Devices[(byte)device].LocalID);
            WriteSetCommand(Commands.Commands.Command.Move.SnailStop(device));
        }

        internal void SnailGotoPrevious(Device device)
        {
            Log.Information("(Device {localID}) SnailGotoPrevious", Devices[(byte)device].LocalID);
            WriteSetCommand(Commands.Commands.Command.Move.SnailGotoPrevious(device));
        }

        internal void SetPosition(Device device, Axis axis, int position)
        {
            Log.Information("(Device {localID}) SetPosition", Devices[(byte)device].LocalID);
            // Sets the position value of one axis. The overloads below do three or four axes at
            // once.
            WriteSetCommand(Commands.Commands.Command.Move.SetPosition(device, axis, position));
        }

        internal void SetPosition(Device device, int x, int y, int z)
        {
            Log.Information("(Device {localID}) SetPositionXYZ", Devices[(byte)device].LocalID);
            WriteSetCommand(Commands.Commands.Command.Move.SetPosition(device, x, y, z));
        }

        internal void SetPosition(Device device, int x, int y, int z, int a)
        {
            Log.Information("(Device {localID}) SetPositionXYZA", Devices[(byte)device].LocalID);
            WriteSetCommand(Commands.Commands.Command.Move.SetPosition(device, x, y, z, a));
        }

        public List<StoredPointCollectionInfo> StoredPointInfo()
        {
            // One command returns the info for every device.
            var info = StoredPoints.Convert.StoredPointCollectionInfo(Write(StoredPoints.GetInfo()));
            foreach (var d in info)
            {
                // Each entry goes to the sub-device at the index of its Device value, so an entry
                // for a device outside the list throws.
                Devices[(int)d.Device].UpdateStoredPointCollectionInfo(d);
            }
            // The same list is returned after the devices are updated.
            return info;
        }

        internal uint AddStoredPoint(Device device)
        {
            // Adds a point at the current position and returns the new point's ID read from the
            // reply.
            return StoredPoints.Convert.ReadId(Write(StoredPoints.AddCurrent(device)));
        }

        internal uint AddStoredPoint(Device device, StoredPoint point)
        {
            // Unpacks the point's fields in the same order as the explicit overload below.
            return StoredPoints.Convert.ReadId(Write(StoredPoints.Add(device, point.AxisFlags, point.Position0, point.Position1, point.Position2, point.Position3, point.CategoryId, point.OtherFlags)));
        }

        internal uint AddStoredPoint(Device device, AxisFlags flags, int position0, int position1, int position2, int position3, byte categoryId, uint otherFlags)
        {
            // Returns the ID assigned by the rack.
            return StoredPoints.Convert.ReadId(Write(StoredPoints.Add(device, flags, position0, position1, position2, position3, categoryId, otherFlags)));
        }

        internal void DeleteStoredPoint(Device device, ushort index)
        {
            // Deletes by list position, while DeleteStoredPointFromId deletes by ID.
            WriteSetCommand(StoredPoints.Delete(device, index));
        }

        internal void DeleteStoredPointFromId(Device device, uint id)
        {
            WriteSetCommand(StoredPoints.DeleteId(device, id));
        }

        internal void EditStoredPointFromId(Device device, uint id, StoredPoint point)
        {
            // Replaces every field of the point with this ID in one command.
            WriteSetCommand(StoredPoints.EditId(device, id, point.AxisFlags, point.Position0, point.Position1, point.Position2, point.Position3, point.CategoryId, point.OtherFlags));
        }

        internal void MoveStoredPoint(Device device, ushort oldIndex, ushort newIndex)
        {
            // Moves a point from one list position to another.
            WriteSetCommand(StoredPoints.Move(device, oldIndex, newIndex));
        }

        internal StoredPoint GetStoredPoint(Device device, ushort index)
        {
            // Reads by list position, while the next method reads by ID.
            return StoredPoints.Convert.StoredPoint(Write(StoredPoints.Get(device, index)));
        }

        internal StoredPoint GetStoredPointFromId(Device device, uint id)
        {
            return StoredPoints.Convert.StoredPoint(Write(StoredPoints.GetId(device, id)));
        }

        internal void ClearStoredPoints(Device device)
        {
            // Clears the device's stored points in one command.
            WriteSetCommand(StoredPoints.Clear(device));
        }

        internal void GotoStoredPoint(Device device, ushort index)
        {
            // Moves to the point at the given list position.
            WriteSetCommand(StoredPoints.Goto(device, index));
        }

        internal void GotoNextStoredPoints(Device device)
        {
            WriteSetCommand(StoredPoints.GotoNext(device));
        }

        internal void GotoPreviousStoredPoints(Device device)
        {
            WriteSetCommand(StoredPoints.GotoPrevious(device));
        }

        internal void GotoIdStoredPoint(Device device, uint id)
        {
            // Moves to the point with the given ID.
            WriteSetCommand(StoredPoints.GotoId(device, id));
        }

        internal StoredPointHistory[] GetStoredPointHistory(Device device)
        {
            // Returns the history array converted from one reply.
            return StoredPoints.Convert.History(Write(StoredPoints.History(device)));
        }

        public DeviceAxisValue<ushort> GetRunCurrent(Device device, Axis axis)
        {
            // Returns the converted reply for the given device and axis, without logging.
            return Convert.RunCurrent(Write(Commands.Commands.Command.Settings.RunCurrent(device, axis)));
        }

        public void SetRunCurrent(Device device, Axis axis, ushort current_mA)
        {
            Log.Information("(Device {localID}) Axis: {Axis} RunCurrent set to {newValue}mA", Devices[(byte)device].LocalID, axis, current_mA);
            // Per-axis setters send the device and axis with the value, then raise
            // DeviceSettingChanged with the setting name.
            WriteSetCommand(Commands.Commands.Command.Settings.RunCurrent(device, axis, current_mA));
            NotifyDeviceSettingChanged(device, "RunCurrent");
        }

        public DeviceAxisValue<ushort> GetStandbyCurrent(Device device, Axis axis)
        {
            return Convert.StandbyCurrent(Write(Commands.Commands.Command.Settings.StandbyCurrent(device, axis)));
        }

        public void SetStandbyCurrent(Device device, Axis axis, ushort current_mA)
        {
            Log.Information("(Device {localID}) Axis: {Axis} StandbyCurrent set to {newValue}mA", Devices[(byte)device].LocalID, axis, current_mA);
            WriteSetCommand(Commands.Commands.Command.Settings.StandbyCurrent(device, axis, current_mA));
            NotifyDeviceSettingChanged(device, "StandbyCurrent");
        }

        public DeviceAxisValue<uint> GetReduceCurrentTime(Device device, Axis axis)
        {
            return Convert.ReduceCurrentTime(Write(Commands.Commands.Command.Settings.ReduceCurrentTime(device, axis)));
        }

        public void SetReduceCurrentTime(Device device, Axis axis, uint time_mS)
        {
            Log.Information("(Device {localID}) Axis: {Axis} ReduceCurrentTime set to {newValue}mS", Devices[(byte)device].LocalID, axis, time_mS);
            // The value is passed to the builder as given, with no conversion here.
            WriteSetCommand(Commands.Commands.Command.Settings.ReduceCurrentTime(device, axis, time_mS));
            NotifyDeviceSettingChanged(device, "ReduceCurrentTime");
        }

        public DeviceAxisValue<ushort> GetReduceCurrentSlope(Device device, Axis axis)
        {
            return Convert.ReduceCurrentSlope(Write(Commands.Commands.Command.Settings.ReduceCurrentSlope(device, axis)));
        }

        public void SetReduceCurrentSlope(Device device, Axis axis, ushort slope_mA_per_s)
        {
            Log.Information("(Device {localID}) Axis: {Axis} ReduceCurrentSlope set to {newValue}mA per second", Devices[(byte)device].LocalID, axis, slope_mA_per_s);
            WriteSetCommand(Commands.Commands.Command.Settings.ReduceCurrentSlope(device, axis, slope_mA_per_s));
            NotifyDeviceSettingChanged(device, "ReduceCurrentSlope");
        }

        public DeviceAxisValue<ushort> GetUStep(Device device, Axis axis)
        {
            return Convert.UStep(Write(Commands.Commands.Command.Settings.UStep(device, axis)));
        }

        public void SetUStep(Device device, Axis axis, ushort ustep)
        {
            Log.Information("(Device {localID}) Axis: {Axis} UStep set to {newValue}", Devices[(byte)device].LocalID, axis, ustep);
            WriteSetCommand(Commands.Commands.Command.Settings.UStep(device, axis, ustep));
            NotifyDeviceSettingChanged(device, "UStep");
        }

        public DeviceAxisValue<AngleResolution> GetAngleResolution(Device device, Axis axis)
        {
            return Convert.AngleResolution(Write(Commands.Commands.Command.Settings.AngleResolution(device, axis)));
        }

        public void SetAngleResolution(Device device, Axis axis, AngleResolution angleResolution)
        {
            Log.Information("(Device {localID}) Axis: {Axis} AngleResolution set to {newValue}", Devices[(byte)device].LocalID, axis, angleResolution);
            WriteSetCommand(Commands.Commands.Command.Settings.AngleResolution(device, axis, angleResolution));
            NotifyDeviceSettingChanged(device, "AngleResolution");
        }

        public DeviceAxisValue<AxisType> GetAxisType(Device device, Axis axis)
        {
            return Convert.AxisType(Write(Commands.Commands.Command.Settings.AxisType(device, axis)));
        }

        public void SetAxisType(Device device, Axis axis, AxisType axisType)
        {
            Log.Information("(Device {localID}) Axis: {Axis} AxisType set to {newValue}", Devices[(byte)device].LocalID, axis, axisType);
            WriteSetCommand(Commands.Commands.Command.Settings.AxisType(device, axis, axisType));
            NotifyDeviceSettingChanged(device, "AxisType");
        }

        public DeviceAxisValue<Axis> GetVirtualComponent1(Device device, Axis axis)
        {
            return Convert.VirtualComponent1(Write(Commands.Commands.Command.Settings.VirtualComponent1(device, axis)));
        }

        public void SetVirtualComponent1(Device device, Axis axis, Axis virtualAxis)
        {
            Log.Information("(Device {localID}) Axis: {Axis} VirtualComponent1 set to {newValue}", Devices[(byte)device].LocalID, axis, virtualAxis);
            // VirtualComponent1, VirtualComponent2 and VirtualAngleSource each take another axis
            // as their value.
            WriteSetCommand(Commands.Commands.Command.Settings.VirtualComponent1(device, axis, virtualAxis));
            NotifyDeviceSettingChanged(device, "VirtualComponent1");
        }

        public DeviceAxisValue<Axis> GetVirtualComponent2(Device device, Axis axis)
        {
            return Convert.VirtualComponent2(Write(Commands.Commands.Command.Settings.VirtualComponent2(device, axis)));
        }

        public void SetVirtualComponent2(Device device, Axis axis, Axis virtualAxis)
        {
            Log.Information("(Device {localID}) Axis: {Axis} VirtualComponent2 set to {newValue}", Devices[(byte)device].LocalID, axis, virtualAxis);
            WriteSetCommand(Commands.Commands.Command.Settings.VirtualComponent2(device, axis, virtualAxis));
            NotifyDeviceSettingChanged(device, "VirtualComponent2");
        }

        public DeviceAxisValue<Axis> GetVirtualAngleSource(Device device, Axis axis)
        {
            return Convert.VirtualAngleSource(Write(Commands.Commands.Command.Settings.VirtualAngleSource(device, axis)));
        }

        public void SetVirtualAngleSource(Device device, Axis axis, Axis virtualAxis)
        {
            Log.Information("(Device {localID}) Axis: {Axis} VirtualAngleSource set to {newValue}", Devices[(byte)device].LocalID, axis, virtualAxis);
            WriteSetCommand(Commands.Commands.Command.Settings.VirtualAngleSource(device, axis, virtualAxis));
            NotifyDeviceSettingChanged(device, "VirtualAngleSource");
        }

        public DeviceProfileValue<AxisFlags> GetProfileAxisAssignment(Device device, byte profile)
        {
            // Profile settings are addressed by device and profile number instead of by axis.
            return Convert.ProfileAxisAssignment(Write(Commands.Commands.Command.Settings.ProfileAxisAssignment(device, profile)));
        }

        public void SetProfileAxisAssignment(Device device, byte profile, AxisFlags ax)
        {
            Log.Information("(Device {localID}) Profile: {Profile} ProfileAxisAssignment set to {newValue}", Devices[(byte)device].LocalID, profile, ax);
            WriteSetCommand(Commands.Commands.Command.Settings.ProfileAxisAssignment(device, profile, ax));
            NotifyDeviceSettingChanged(device, "ProfileAxisAssignment");
        }

        public DeviceProfileValue<double> GetTopSpeed(Device device, byte profile)
        {
            return Convert.TopSpeed(Write(Commands.Commands.Command.Settings.TopSpeed(device, profile)));
        }

        public void SetTopSpeed(Device device, byte profile, double top_speed_ums)
        {
            Log.Information("(Device {localID}) Profile: {Profile} TopSpeed set to {newValue}um/s", Devices[(byte)device].LocalID, profile, top_speed_ums);
            // The double value is passed as given to the command builder.
            WriteSetCommand(Commands.Commands.Command.Settings.TopSpeed(device, profile, top_speed_ums));
            NotifyDeviceSettingChanged(device, "TopSpeed");
        }

        public DeviceProfileValue<double> GetAcceleration(Device device, byte profile)
        {
            return Convert.Acceleration(Write(Commands.Commands.Command.Settings.Acceleration(device, profile)));
        }

        public void SetAcceleration(Device device, byte profile, double acceleration_ums)
        {
            Log.Information("(Device {localID}) Profile: {Profile} Acceleration set to {newValue}um/s", Devices[(byte)device].LocalID, profile, acceleration_ums);
            WriteSetCommand(Commands.Commands.Command.Settings.Acceleration(device, profile, acceleration_ums));
            NotifyDeviceSettingChanged(device, "Acceleration");
        }

        public AxisSettings GetAxisSettings(Device device, Axis axis)
        {
            // One command returns all of an axis's settings, instead of one read per setting.
            return Convert.AxisCombined(Write(Commands.Commands.Command.Settings.AxisCombined(device, axis)));
        }

        public ProfileSettings GetProfileSettings(Device device, byte profile)
        {
            // Likewise, one command returns all of a profile's settings.
            return Convert.ProfileCombined(Write(Commands.Commands.Command.Settings.ProfileCombined(device, profile)));
        }

        public void SetMap(ChannelMap[] map)
        {
            // One log line is written per channel before the command is sent, so they are logged
            // even if the rack rejects the map.
            foreach (ChannelMap channelMap in map)
            {
                Log.Information("(Device {localID}) SetMap, BobChannel {Channel} to {device}:{Axis}", LocalRackID, channelMap.Channel, channelMap.Device, channelMap.Axis);
            }
            // The whole map is written in a single command.
            WriteSetCommand(Commands.Commands.Command.Settings.Map(map));
            // The event name matches the Mapping property.
            NotifySettingChanged("Mapping");
        }

        public DeviceAxisValue<bool> UseFixedAngle(Device device, Axis axis)
        {
            // Despite having no Get prefix, this sends a read command.
            return Convert.UseFixedAngle(Write(Commands.Commands.Command.Settings.UseFixedAngle(device, axis)));
        }

        public void SetUseFixedAngle(Device device, Axis axis, bool useFixedAngle)
        {
            Log.Information("(Device {localID}) UseFixedAngle on {axis} set to {newValue}", Devices[(byte)device].LocalID, axis, useFixedAngle);
            // No change event is raised for this setting.
            WriteSetCommand(Commands.Commands.Command.Settings.UseFixedAngle(device, axis, useFixedAngle));
        }

        /// <summary>
        /// Reads the flip setting, while SetFlipVirtual writes it through the VirtualComponent1
        /// flip command.
        /// </summary>
        public DeviceAxisValue<bool> GetFlipVirual(Device device, Axis axis)
        {
            return Convert.FlipVirtual(Write(Commands.Commands.Command.Settings.GetFlipVirtual(device, axis)));
        }

        public void SetFlipVirtual(Device device, Axis axis, bool flip)
        {
            Log.Information("(Device {localID}) FlipVirtualComponent1 on {axis} set to {newValue}", Devices[(byte)device].LocalID, axis, flip);
            WriteSetCommand(Commands.Commands.Command.Settings.SetFlipVirtualComponent1(device, axis, flip));
        }

        public DeviceAxisValue<bool> GetAllowNegativeAngles(Device device, Axis axis)
        {
            // Reads the flag through its own Get command and converter.
            return Convert.AllowNegativeAngles(Write(Commands.Commands.Command.Settings.GetAllowNegativeAngles(device, axis)));
        }

        public void SetAllowNegativeAngles(Device device, Axis axis, bool allow)
        {
            Log.Information("(Device {localID}) AllowNegativeAngles on {axis} set to {newValue}", Devices[(byte)device].LocalID, axis, allow);
            // No change event is raised for this setting.
            WriteSetCommand(Commands.Commands.Command.Settings.SetAllowNegativeAngles(device, axis, allow));
        }

        public DeviceAxisValue<double> FixedAngle(Device device, Axis axis)
        {
            // Reads the angle through the settings converter.
            return Convert.FixedAngle(Write(Commands.Commands.Command.Settings.FixedAngle(device, axis)));
        }

        public void SetFixedAngle(Device device, Axis axis, double fixedAngle)
        {
            Log.Information("(Device {localID}) FixedAngle on {axis} set to {newValue}", Devices[(byte)device].LocalID, axis, fixedAngle);
            WriteSetCommand(Commands.Commands.Command.Settings.FixedAngle(device, axis, fixedAngle));
        }


        public DeviceAxisValue<bool> ReverseUnits(Device device, Axis axis)
        {
            // Reads through GetReverseUnits and returns the converted flag.
            return Convert.ReverseUnits(Write(Commands.Commands.Command.Settings.GetReverseUnits(device, axis)));
        }

        public void SetReverseUnits(Device device, Axis axis, bool reverse)
        {
            Log.Information("(Device {localID}) ReverseUnits on {axis} set to {newValue}", Devices[(byte)device].LocalID, axis, reverse);
            WriteSetCommand(Commands.Commands.Command.Settings.SetReverseUnits(device, axis, reverse));
        }

        public DeviceAxisValue<int> StepControl(Device device, Axis axis)
        {
            return Convert.StepControl(Write(Commands.Commands.Command.Settings.GetStepControl(device, axis)));
        }

        public void SetStepControl(Device device, Axis axis, int stepControl)
        {
            Log.Information("(Device {localID}) StepControl on {axis} set to {newValue}", Devices[(byte)device].LocalID, axis, stepControl);
            // No change event follows, unlike the per-axis current and step settings above.
            WriteSetCommand(Commands.Commands.Command.Settings.SetStepControl(device, axis, stepControl));
        }

        internal DeviceValue<string> GetObjectiveFrontDescription(Device device)
        {
            // Front and rear descriptions are separate commands with their own converters.
            var result = Convert.ObjectiveFrontDescription(Write(Commands.Commands.Command.Settings.ObjectiveFrontDescription(device)));
            Log.Information("(Device {localID}) GetObjectiveFrontDescription = {newValue}", Devices[(byte)device].LocalID, result.Value);
            return result;
        }

        public void SetObjectiveFrontDescription(Device device, string description)
        {
            Log.Information("(Device {localID}) Objective Front Description set to {newValue}", Devices[(byte)device].LocalID, description);
            WriteSetCommand(Commands.Commands.Command.Settings.ObjectiveFrontDescription(device, description));
            NotifyDeviceSettingChanged(device, "ObjectiveFrontDescription");
        }

        internal DeviceValue<string> GetObjectiveRearDescription(Device device)
        {
            var result = Convert.ObjectiveRearDescription(Write(Commands.Commands.Command.Settings.ObjectiveRearDescription(device)));
            Log.Information("(Device {localID}) GetObjectiveRearDescription = {newValue}", Devices[(byte)device].LocalID, result.Value);
            return result;
        }

        public void SetObjectiveRearDescription(Device device, string description)
        {
            Log.Information("(Device {localID}) Objective Rear Description set to {newValue}", Devices[(byte)device].LocalID, description);
            WriteSetCommand(Commands.Commands.Command.Settings.ObjectiveRearDescription(device, description));
            NotifyDeviceSettingChanged(device, "ObjectiveRearDescription");
        }

        internal DeviceValue<FollowMatrix> GetFollowMatrix(Device device)
        {
            // The matrix is read with the GetFollowABCD command.
            var result = Convert.FollowMatrix(Write(Commands.Commands.Command.Settings.GetFollowABCD(device)));
            Log.Information("(Device {localID}) GetFollowMatrix = {newValue}", Devices[(byte)device].LocalID, result.Value);
            return result;
        }

        internal void SetFollowMatrix(Device device, FollowMatrix matrix)
        {
            Log.Information("(Device {localID}) SetFollowMatrix = {newValue}", Devices[(byte)device].LocalID, matrix);
            // Written with SetFollowABCD, the counterpart of the read above.
            WriteSetCommand(Commands.Commands.Command.Settings.SetFollowABCD(device, matrix));
            NotifyDeviceSettingChanged(device, "FollowMatrix");
        }

        internal DeviceValue<bool> GetFollowReverseZ(Device device)
        {
            var result = Convert.FollowReverseZ(Write(Commands.Commands.Command.Settings.GetFollowReverseZ(device)));
            Log.Information("(Device {localID}) GetFollowReverseZ = {newValue}", Devices[(byte)device].LocalID, result.Value);
            return result;
        }

        internal void SetFollowReverseZ(Device device, bool reverse)
        {
            Log.Information("(Device {localID}) SetFollowReverseZ = {newValue}", Devices[(byte)device].LocalID, reverse);
            WriteSetCommand(Commands.Commands.Command.Settings.SetFollowReverseZ(device, reverse));
            NotifyDeviceSettingChanged(device, "FollowReverseZ");
        }

        internal DeviceValue<Xyz<int>> GetFollowOffset(Device device)
        {
            var result = Convert.FollowOffset(Write(Commands.Commands.Command.Settings.GetFollowOffset(device)));
            Log.Information("(Device {localID}) GetFollowOffset = {newValue}", Devices[(byte)device].LocalID, result.Value);
            return result;
        }

        /// <summary>
        /// Unlike the overload without an offset, this does not raise DeviceSettingChanged.
        /// </summary>
        internal void SetFollowOffset(Device device, Xyz<int> offset)
        {
            Log.Information("(Device {localID}) SetFollowOffset = {newValue}", Devices[(byte)device].LocalID, offset);
            WriteSetCommand(Commands.Commands.Command.Settings.SetFollowOffset(device, offset));
        }

        internal void SetFollowOffset(Device device)
        {
            Log.Information("(Device {localID}) SetFollowOffset", Devices[(byte)device].LocalID);
            // This overload uses the Follow command group instead of Settings.
            WriteSetCommand(Commands.Commands.Command.Follow.SetOffset(device));
            NotifyDeviceSettingChanged(device, "FollowOffset");
        }

        internal DeviceValue<FollowMode> GetFollowMode(Device device)
        {
            var result = Convert.FollowMode(Write(Commands.Commands.Command.Settings.GetFollowMode(device)));
            Log.Information("(Device {localID}) GetFollowMode = {newValue}", Devices[(byte)device].LocalID, result.Value);
            return result;
        }

        internal void SetFollowMode(Device device, FollowMode mode)
        {
            Log.Information("(Device {localID}) SetFollowMode = {newValue}", Devices[(byte)device].LocalID, mode);
            WriteSetCommand(Commands.Commands.Command.Settings.SetFollowMode(device, mode));
            NotifyDeviceSettingChanged(device, "FollowMode");
        }

        internal DeviceValue<Xyz<int>> GetFollowPosition(Device device)
        {
            // Reads the follow position through the Follow converter, without logging.
            return Follow.Convert.FollowPosition(Write(Follow.Position(device)));
        }

        internal void FollowMove(Device device, Xyz<int> masterPosition)
        {
            // Follow commands send the master position given by the caller, and none of them raise
            // events.
            WriteSetCommand(Follow.Move(device, masterPosition));
        }

        internal void FollowCalibratePoint1(Device device, Xyz<int> masterPosition)
        {
            // Each of the three calibration points has its own command.
            WriteSetCommand(Follow.CalibratePoint1(device, masterPosition));
        }

        internal void FollowCalibratePoint2(Device device, Xyz<int> masterPosition)
        {
            WriteSetCommand(Follow.CalibratePoint2(device, masterPosition));
        }

        internal void FollowCalibratePoint3(Device device, Xyz<int> masterPosition)
        {
            WriteSetCommand(Follow.CalibratePoint3(device, masterPosition));
        }

        internal void FollowZero(Device device, Xyz<int> masterPosition)
        {
            WriteSetCommand(Follow.Zero(device, masterPosition));
        }

        internal DeviceValue<bool> GetFollowEnable(Device device)
        {
            var result = Follow.Convert.FollowEnable(Write(Follow.GetEnable(device)));
            Log.Information("(Device {localID}) GetFollowEnable = {newValue}", Devices[(byte)device].LocalID, result.Value);
            return result;
        }

        internal void SetFollowEnable(Device device, bool enable)
        {
            Log.Information("(Device {localID}) SetFollowEnable = {newValue}", Devices[(byte)device].LocalID, enable);
            // A rejected command throws here, so FollowEnable is announced only after success.
            WriteSetCommand(Follow.SetEnable(device, enable));
            NotifyDeviceSettingChanged(device, "FollowEnable");
        }

        public DebugInfo GetDebugInfo()
        {
            // Unlike the polling loop's version, this throws on timeout or mismatch instead of
            // returning null.
            return DeviceInfoConvert.DebugInfo(Write(DeviceInfoCommand.GetDebugInfo()));
        }

        public void LostTrafficReconnect(bool enable)
        {
            Log.Information("LostTrafficReconnect set to {newValue}", enable);
            // This is rack-wide and raises no change event.
            WriteSetCommand(DeveloperCommand.LostTrafficReconnect(enable));
        }

        public bool GetLogo()
        {
            return DeveloperConvert.Logo(Write(DeveloperCommand.Logo()));
        }

        public void SetLogo(bool enable)
        {
            Log.Information("SetLogo set to {newValue}", enable);
            WriteSetCommand(DeveloperCommand.Logo(enable));
        }

        public AccUpdateInfo GetAccUpdateInfo()
        {
            // Developer info reads go through DeveloperConvert.
            return DeveloperConvert.AccUpdateInfo(Write(DeveloperCommand.AccUpdateInfo()));
        }

        public AccLinkData GetAccLinkedInfo()
        {
            return DeveloperConvert.AccLinkedInfo(Write(DeveloperCommand.AccLinkInfo()));
        }

        public AccInfo GetAccInfoPort1()
        {
            // The two ports use separate commands but share one converter.
            return DeviceInfoConvert.GetAccInfo(Write(DeviceInfoCommand.GetAccInfoPort1()));
        }

        public AccInfo GetAccInfoPort2()
        {
            return DeviceInfoConvert.GetAccInfo(Write(DeviceInfoCommand.GetAccInfoPort2()));
        }

        public BobUpdateInfo GetBobUpdateInfo()
        {
            return DeveloperConvert.BobUpdateInfo(Write(DeveloperCommand.BobUpdateInfo()));
        }

        /// <summary>
        /// Uses Write rather than WriteSetCommand, so a non-zero status does not throw.
        /// </summary>
        public void FactoryReset()
        {
            // The reply is discarded, and its status is not checked.
            Write(DeveloperCommand.FactoryReset());
        }

        public ControlSettings GetControlSettings(Device device)
        {
            // Returns all control settings from one reply.
            return Convert.Control(Write(Commands.Commands.Command.Settings.Control(device)));
        }

        public void SetControlSettings(Device device, PplMap map, PplMap ppeMap, bool reverseX, bool reverseY, bool reverseZ, float slowScale, float fastScale, int velBtnSlow, int velBtnFast)
        {
            // The arguments are logged together as one anonymous object.
            Log.Information("(Device {localID}) ControlSettings set to {newValue}", Devices[(byte)device].LocalID, new { map, ppeMap, reverseX, reverseY, reverseZ, slowScale, fastScale, velBtnSlow, velBtnFast });
            // All nine values go in one command, and no change event follows.
            WriteSetCommand(Commands.Commands.Command.Settings.Control(device, map, ppeMap, reverseX, reverseY, reverseZ, slowScale, fastScale, velBtnSlow, velBtnFast));
        }

        public ObjectiveSettings GetObjectiveSettings(Device device)
        {
            return Convert.Objective(Write(Settings.Objective(device)));
        }

        public void SetObjectiveSettings(Device device, int speed, int liftDistance, int displacementDistance)
        {
            Log.Information("(Device {localID}) ObjectiveSettings set to {newValue}", Devices[(byte)device].LocalID,
                    new { speed, liftDistance, displacementDistance });
            // Speed, lift and displacement are sent together in one command.
            WriteSetCommand(Settings.Objective(device, speed, liftDistance, displacementDistance));
        }

        public DeviceValue<Objective> GetCurrentObjective(Device device)
        {
            // Converted by Move.Convert, not by the settings converter.
            return Move.Convert.GetObjective(Write(Move.GetCurrentObjective(device)));
        }

        public void MoveToObjective(Device device, Objective objective)
        {
            Log.Information("(Device {localID}) MoveToObjective set to {newValue}", Devices[(byte)device].LocalID, objective);
            // Returns once the rack accepts the move command.
            WriteSetCommand(Move.MoveToObjective(device, objective));
        }

        public PatchScopeSettings GetPatchScopeSettings(Device device)
        {
            return Convert.PatchScope(Write(Settings.PatchScope(device)));
        }

        public void SetPatchScopeSettings(Device device, int objectiveSlowSpeed, int objectiveSlowDistance)
        {
            Log.Information("(Device {localID}) PatchScopeSettings set to {newValue}", Devices[(byte)device].LocalID,
                    new { objectiveSlowSpeed, objectiveSlowDistance });
            // Both values go in one command.
            WriteSetCommand(Settings.PatchScope(device, objectiveSlowSpeed, objectiveSlowDistance));
        }

        internal DeviceValue<string> GetPatchScopeFilter1Description(Device device)
        {
            // Each of the three filter descriptions has its own command and converter.
            var result = Convert.PatchScopeFilter1Description(Write(Settings.PatchScopeFilter1Description(device)));
            Log.Information("(Device {localID}) GetPatchScopeFilter1Description = {newValue}", Devices[(byte)device].LocalID, result.Value);
            return result;
        }

        public void SetPatchScopeFilter1Description(Device device, string description)
        {
            Log.Information("(Device {localID}) PatchScope Filter 1 Description set to {newValue}", Devices[(byte)device].LocalID, description);
            WriteSetCommand(Settings.PatchScopeFilter1Description(device, description));
            NotifyDeviceSettingChanged(device, "PatchScopeFilter1Description");
        }

        internal DeviceValue<string> GetPatchScopeFilter2Description(Device device)
        {
            var result = Convert.PatchScopeFilter2Description(Write(Settings.PatchScopeFilter2Description(device)));
            Log.Information("(Device {localID}) GetPatchScopeFilter2Description = {newValue}", Devices[(byte)device].LocalID, result.Value);
            return result;
        }

        public void SetPatchScopeFilter2Description(Device device, string description)
        {
            Log.Information("(Device {localID}) PatchScope Filter 2 Description set to {newValue}", Devices[(byte)device].LocalID, description);
            WriteSetCommand(Settings.PatchScopeFilter2Description(device, description));
            NotifyDeviceSettingChanged(device, "PatchScopeFilter2Description");
        }

        internal DeviceValue<string> GetPatchScopeFilter3Description(Device device)
        {
            var result = Convert.PatchScopeFilter3Description(Write(Settings.PatchScopeFilter3Description(device)));
            Log.Information("(Device {localID}) GetPatchScopeFilter3Description = {newValue}", Devices[(byte)device].LocalID, result.Value);
            return result;
        }

        public void SetPatchScopeFilter3Description(Device device, string description)
        {
            Log.Information("(Device {localID}) PatchScope Filter 3 Description set to {newValue}", Devices[(byte)device].LocalID, description);
            WriteSetCommand(Settings.PatchScopeFilter3Description(device, description));
            NotifyDeviceSettingChanged(device, "PatchScopeFilter3Description");
        }

        public void MoveToFilter(Device device, Filter filter)
        {
            Log.Information("(Device {localID}) MoveToFilter set to {newValue}", Devices[(byte)device].LocalID, filter);
            // Like MoveToObjective, this checks only the status byte.
            WriteSetCommand(Move.MoveToFilter(device, filter));
        }

        /// <summary>
        /// Being async void, the caller cannot await it. The bytes are written once, without retry
        /// or any reply check.
        /// </summary>
        public async void WriteRaw(byte[] data)
        {
            // The lock is awaited, so the calling thread is not blocked while another command
            // holds it.
            await _Semaphore.WaitAsync();
            try
            {
                // There is no Retry loop and no disposed or reconnecting check here, unlike Write.
                var info = new WriteInfo(data);
                _Device.Write(info);
            }
            finally
            {
                // Released even if the link throws.
                _Semaphore.Release();
            }
        }

        /// <summary>
        /// Waits 100 ms for a reply. It returns true only when the reply status is 0 and false for
        /// any other status. It does not use Retry.
        /// </summary>
        public async Task<bool?> WriteRawResponse(byte[] data)
        {
            // Shares the same lock as every other command.
            await _Semaphore.WaitAsync();
            try
            {
                var writeInfo = new WriteInfo(data);
                _Device.Write(writeInfo);
                // This token source is never cancelled, so only the 100 ms limit ends the wait.
                var c = new CancellationTokenSource();
                await writeInfo.AwaitResponseAsync(100, c.Token);
                // A missing reply gives a null status and so false, which means only true or false
                // come back.
                return (writeInfo.ReadInfo?.Status == 0) ? true : false;
            }
            finally
            {
                _Semaphore.Release();
            }
        }

        private async Task<DroData[]> TickGetDroData()
        {
            // The loop's reads use WriteAsync with its default of 10 retries, not the Retry
            // property.
            return DeviceInfoConvert.Dro(await WriteAsync(DeviceInfoCommand.GetDro()));
        }

        private async Task<AngleData[]> TickGetAngleData()
        {
            return DeviceInfoConvert.Angles(await WriteAsync(DeviceInfoCommand.GetAngles()));
        }

        private async Task<SnailData[]> TickGetSnailData()
        {
            return DeviceInfoConvert.SnailData(await WriteAsync(DeviceInfoCommand.GetSnailData()));
        }

        private async Task<ObjectiveInfo[]> TickGetObjectiveInfo()
        {
            return DeviceInfoConvert.GetObjectiveInfo(await WriteAsync(DeviceInfoCommand.GetObjectiveInfo()));
        }

        /// <summary>
        /// Swallows every exception from the debug info request and returns null in its place.
        /// </summary>
        private async Task<DebugInfo> TickGetDebugInfo()
        {
            try
            {
                // Exceptions from the request or from the converter land in the empty catch below.
                return DeviceInfoConvert.DebugInfo(await WriteAsync(DeviceInfoCommand.GetDebugInfo()));
            }
            catch (Exception)
            {

            }
            // Reached only when an exception was caught.
            return null;
        }

        /// <summary>
        /// Raises BobLimitModesChanged the first time data arrives, and afterwards when any entry's
        /// LimitMode differs from the previous pass. If the number of entries changes, the
        /// comparison is skipped and no event is raised, but the new array still becomes the
        /// baseline.
        /// </summary>
        internal void TickCalculateBobLimitModes(DroData[] droData)
        {
            if (droData != null)
            {
                // A new array is built each pass, so the one passed in the event is not changed
                // later.
                var newModes = new BobLimitMode[droData.Length];
                for (int i = 0; i < droData.Length; i++)
                {
                    newModes[i] = droData[i].LimitMode;
                }
                bool hasChanged = false;
                if (_LastBobModes != null)
                {
                    if (newModes.Length == _LastBobModes.Length)
                    {
                        // For example, previous modes A,B and new A,C differ at index 1 and stop
                        // the scan there.
                        for (int i = 0; i < droData.Length; i++)
                        {
                            if (_LastBobModes[i] != droData[i].LimitMode)
                            {
                                hasChanged = true;
                                break;
                            }
                        }
                    }
                }
                else
                    hasChanged = true;
                // The event carries the new array, not the previous one.
                if (hasChanged)
                    BobLimitModesChanged?.Invoke(this, new BobLimitModeChangedEventArgs(newModes));
                // Stored even when unchanged, so the next pass compares against the latest modes.
                _LastBobModes = newModes;
            }
        }

        /// <summary>
        /// Merges angle data into position data by index, and only when the arrays have the same
        /// length. A null or mismatched angle array leaves droData untouched. droData itself must
        /// not be null.
        /// </summary>
        internal static void CombineDroAndAngleData(DroData[] droData, AngleData[] angleData)
        {
            // For example, 3 position entries and 2 angle entries leave all three without angle
            // data.
            if (angleData != null && droData.Length == angleData.Length)
            {
                for (int i = 0; i < angleData.Length; i++)
                {
                    // Changes the position entries in place and returns nothing.
                    droData[i].AddAngleData(angleData[i]);
                }
            }
        }

        /// <summary>
        /// Merges snail data by index under the same rule as the angle data: null or a different
        /// length means no merge.
        /// </summary>
        internal static void CombineDroAndSnailData(DroData[] droData, SnailData[] snailData)
        {
            if (snailData != null && droData.Length == snailData.Length)
            {
                for (int i = 0; i < snailData.Length; i++)
                {
                    droData[i].AddSnailData(snailData[i]);
                }
            }
        }

        /// <summary>
        /// This is the background polling loop, started once from the constructor. It runs until
        /// the token is cancelled by Dispose. Any exception in one pass is logged and the loop
        /// carries on with the next pass.
        /// </summary>
        private async void TickThread(CancellationToken token)
        {
            // The token is checked only between passes. A pass that has started runs to its end,
            // though its reply waits end early once cancelled.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Both flags start false each pass, so a fetch is skipped once no axis needs
                    // it.
                    bool snailDataNeeded = false;
                    bool hasObjective = false;
                    // Position data is read first because it decides what else is fetched. Snail
                    // data is read only when some axis is in snail mode, and objective data only
                    // when some axis reports an objective.
                    var droData = await TickGetDroData();
                    // A null position reply skips all merging and device updates, but stored point
                    // and debug info are still handled.
                    if (droData != null)
                    {
                        // Limit modes are compared before the angle and snail data are merged.
                        // Only LimitMode is read here.
                        TickCalculateBobLimitModes(droData);
                        foreach (DroData drd in droData)
                        {
                            if (drd.SnailMode)
                                snailDataNeeded = true;
                            if (drd.HasObjective)
                                hasObjective = true;
                        }

                        // Get Angle Data
                        var angleData = await TickGetAngleData();

                        // Angle data is fetched every pass, whatever the flags say.
                        CombineDroAndAngleData(droData, angleData);

                        // If any axis in Snail mode, then get the snail data
                        if (snailDataNeeded)
                        {
                            var snailData = await TickGetSnailData();
                            // A null or mismatched snail reply leaves the position data as it was.
                            CombineDroAndSnailData(droData, snailData);
                        }

                        if (hasObjective)
                        {
                            _ObjectiveData = await TickGetObjectiveInfo();
                            // A null reply leaves the devices' objective info as it was but clears
                            // LastReadObjectiveData.
                            if (_ObjectiveData != null)
                            {
                                UpdateDeviceObjectiveInfo(_ObjectiveData);
                            }
                        }

                        // Devices are updated with the merged data before _DroData is replaced, so
                        // LastReadDroData lags the device events by at most one step.
                        UpdateDevices(droData);

                        // LastReadDroData is replaced only when the position read returned data.
                        _DroData = droData;
                    }

                    // Update Stored Point Info for all devices
                    if (_UpdateStoredPoints)
                    {
                        // Stored point info is refreshed at most once every 250 ms, however short
                        // UpdateInterval is. It goes through the synchronous Write, not
                        // WriteAsync.
                        if (!_NextStoredPointsUpdate.HasValue || _NextStoredPointsUpdate <= DateTime.Now)
                        {
                            // The next time is set before the read, so after a failed read the
                            // next try also waits 250 ms.
                            _NextStoredPointsUpdate = DateTime.Now.AddMilliseconds(250.0);
                            // An exception here ends the pass in the catch and skips this pass's
                            // debug info read.
                            StoredPointInfo();
                        }
                    }

                    // Debug info failures come back as null rather than throwing. This way they
                    // neither skip the event check nor reach the catch below. A null result also
                    // clears DebugInfo and Temperatures.
                    _DebugInfo = await TickGetDebugInfo();
                    if (_DebugInfo != null)
                    {
                        // Raised on the polling thread with the same object that DebugInfo
                        // returns.
                        NewDebugInfo?.Invoke(this, new DebugInfoEventArgs(_DebugInfo));
                    }
                }
                catch (Exception e)
                {
                    // The sleep below still runs after an error, so a failing link is retried at
                    // the normal pace.
                    Log.Error(e, "(Rack {localID}) TickThread Exception", LocalRackID);
                }

                // The pause between passes is UpdateInterval, truncated to whole milliseconds. For
                // example, 99.9 becomes a 99 ms sleep.
                System.Threading.Thread.Sleep((int)UpdateInterval);
            }
            // Logged once, after the token has been cancelled.
            Log.Information("(Rack {localID}) Exit Tick Thread", LocalRackID);
        }

        /// <summary>
        /// Calls each Device to update
        /// </summary>
        /// <param name="data"></param>
        private void UpdateDevices(DroData[] data)
        {
            // Every device gets the whole array, in list order, and the rack does no filtering.
            foreach (Motion8Device device in _Devices)
            {
                device.UpdateDroData(data);
            }
        }

        /// <summary>
        /// Each entry is routed by its Device value used as an index into Devices. A value outside
        /// the list throws, and the polling loop catches it.
        /// </summary>
        private void UpdateDeviceObjectiveInfo(ObjectiveInfo[] objectiveInfo)
        {
            foreach (ObjectiveInfo info in objectiveInfo)
            {
                Devices[(int)info.Device].SetObjectiveInfo(info);
            }
        }

        /// <summary>
        /// Blocks until the command lock is free and keeps it held. Every Write, WriteAsync and
        /// WriteNoResponse waits on the same lock.
        /// </summary>
        internal void LockSemaphore()
        {
            // There is no timeout, so this waits as long as another command holds the lock. While
            // a caller holds it, the polling loop's WriteAsync gives up after 1000 ms and that
            // pass ends in its catch.
            _Semaphore.Wait();
        }

        /// <summary>
        /// Sends one command and waits for its reply. The shared semaphore means only one command
        /// is on the USB link at a time. While the rack is disposed or reconnecting, nothing is
        /// sent and an empty ReadInfo with status 0 comes back, so WriteSetCommand does not throw
        /// in that state.
        /// </summary>
        internal ReadInfo Write(WriteInfo writeInfo)
        {
            // Checked before taking the lock, so a rack in this state answers at once.
            if (disposedValue || _Device.Reconnecting)
                return new ReadInfo(Array.Empty<byte>(), 0);

            // Unlike WriteAsync, this waits for the lock with no time limit.
            _Semaphore.Wait();
            try
            {
                // The command is sent again up to Retry times. The loop stops on the first reply
                // that exists and matches the request. If Retry is 0 or less, nothing is sent and
                // the timeout path below throws.
                for (int i = 0; i < Retry; i++)
                {
                    // The same WriteInfo is reused on each attempt, so ResetSemaphone is called
                    // before each send.
                    writeInfo.ResetSemaphone();
                    _Device.Write(writeInfo);
                    // Each attempt waits up to 1000 ms. The wait is tied to the rack's
                    // cancellation token, so Dispose cuts short a pending wait.
                    writeInfo.AwaitResponse(1000, _CancellationTokenSource.Token);
                    // For example, with Retry at 10, a good reply on the third attempt stops after
                    // three sends.
                    if (!writeInfo.IsResponseMismatch() && writeInfo.ReadInfo != null)
                        break;
                }

                // The last attempt decides the outcome. No reply raises TimeoutException, and a
                // reply for another request raises ResponseMismatchException.
                if (writeInfo.ReadInfo == null)
                {
                    Log.Information("(Rack {localID}) Write Timeout", LocalRackID);
                    throw new TimeoutException();
                }
                else if (writeInfo.IsResponseMismatch())
                {
                    Log.Information("(Rack {localID}) Write Response Mismatch", LocalRackID);
                    throw new ResponseMismatchException();
                }

                // Now that any errors have been checked, offset the readpointer to that
                writeInfo.ReadInfo.ResetReadIndex();
                // Two bytes are skipped, so the converters start reading at the third byte of the
                // reply.
                writeInfo.ReadInfo.GetNextByte();
                writeInfo.ReadInfo.GetNextByte();

                // The caller reads from the ReadInfo held by the WriteInfo, with its read index
                // past the two skipped bytes.
                return writeInfo.ReadInfo;
            }
            finally
            {
                // Released even when a timeout or mismatch is thrown.
                _Semaphore.Release();
            }
        }

        /// <summary>
        /// This is the async form used by the polling loop. It waits at most 1000 ms for the
        /// command lock and throws if it cannot get it, so a long synchronous command cannot stall
        /// the loop forever. Unlike Write, it does not check Reconnecting.
        /// </summary>
        internal async Task<ReadInfo> WriteAsync(WriteInfo writeInfo, int retry = 10)
        {
            // After Dispose, the loop's reads get an empty reply at once.
            if (disposedValue)
                return new ReadInfo(Array.Empty<byte>(), 0);

            // WaitAsync with a timeout returns false instead of throwing when the lock is not free
            // in time.
            if (await _Semaphore.WaitAsync(1000))
            {
                try
                {
                    // Declared outside the loop so the timeout message can report how many
                    // attempts ran.
                    int i;
                    for (i = 0; i < retry; i++)
                    {
                        // Each attempt resets the reused WriteInfo before sending it again.
                        writeInfo.ResetSemaphone();
                        _Device.Write(writeInfo);
                        // The per-attempt wait uses the device's response timeout, set to 500 ms
                        // in the constructor, not the fixed 1000 ms that Write uses.
                        await writeInfo.AwaitResponseAsync((int)_Device.ResponseTimeoutMilliSeconds, _CancellationTokenSource.Token);
                        if (!writeInfo.IsResponseMismatch() && writeInfo.ReadInfo != null)
                            break;
                    }

                    if (writeInfo.ReadInfo == null)
                    {
                        Log.Information("(Rack {localID}) Write Timeout", LocalRackID);
                        // The message carries the loop counter. After all attempts fail it equals
                        // the retry count, for example "Retry: 10".
                        throw new TimeoutException($"Retry: {i}");
                    }
                    else if (writeInfo.IsResponseMismatch())
                    {
                        Log.Information("(Rack {localID}) Write Response Mismatch", LocalRackID);
                        throw new ResponseMismatchException();
                    }

                    // Now that any errors have been checked, offset the readpointer to that
                    writeInfo.ReadInfo.ResetReadIndex();
                    // The same two-byte skip as in Write, so converters see the same layout from
                    // both paths.
                    writeInfo.ReadInfo.GetNextByte();
                    writeInfo.ReadInfo.GetNextByte();

                    return writeInfo.ReadInfo;
                }
                finally
                {
                    _Semaphore.Release();
                }
            }
            else
            {
                Log.Information("(Rack {localID}) WriteAsync Timeout", LocalRackID);
                // The loop's catch logs this, and the pass ends.
                throw new TimeoutException("Could not acquire Semaphore");
            }
        }

        /// <summary>
        /// Sends a command that returns no data and treats any non-zero status byte as failure.
        /// After Dispose it returns without sending.
        /// </summary>
        internal void WriteSetCommand(WriteInfo writeInfo)
        {
            // Checked here as well as in Write, so a disposed rack sends nothing and returns
            // without throwing.
            if (disposedValue)
                return;

            // Timeouts and mismatches from Write pass through unchanged.
            ReadInfo readInfo = Write(writeInfo);

            // For example, status 0 returns normally and status 1 throws.
            if (readInfo.Status != 0)
            {
                throw new CommandFailedException();
            }
        }

        /// <summary>
        /// Used where the rack cannot answer. It holds the command lock only while the bytes are
        /// written and waits for no reply.
        /// </summary>
        private void WriteNoResponse(WriteInfo writeInfo)
        {
            // Waits with no time limit, like Write, but checks neither disposal nor reconnecting.
            _Semaphore.Wait();
            try
            {
                _Device.Write(writeInfo);
            }
            finally
            {
                _Semaphore.Release();
            }
        }

        /// <summary>
        /// This relies on the empty handler added in the constructor, because there is no null
        /// check here.
        /// </summary>
        private void NotifyDeviceSettingChanged(Device device, string setting)
        {
            // Invoked synchronously, so both sub-devices handle the change before the setter
            // returns.
            DeviceSettingChanged(this, new DeviceSettingChangedEventArgs(device, setting));
        }

        private void NotifySettingChanged(string setting)
        {
            // With no listeners, the null-conditional call raises nothing.
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(setting));
        }

        /// <summary>
        /// This is a shared list of racks found on the bus, created on the first call.
        /// </summary>
        private static List<Motion8Rack> _GlobalDevices;

        /// <summary>
        /// The list is static and shared by every caller. Calling with reenumerate disposes racks
        /// that a caller may still hold.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public static List<Motion8Rack> GetDevices(bool reenumerate = false)
        {
            // When re-enumerating, old racks are disposed first, which stops their polling loops
            // and closes their devices, before new ones are built.
            if (reenumerate && _GlobalDevices != null)
            {
                // Each old rack's Dispose cancels its loop and closes its link.
                foreach (var v in _GlobalDevices)
                {
                    v.Dispose();
                }
            }

            // A new list is built on the first call or when re-enumeration is asked for. Otherwise
            // every call returns the same instances.
            if (_GlobalDevices == null | reenumerate)
            {
                // Replaces the list, so the old racks are no longer in it.
                _GlobalDevices = new List<Motion8Rack>();

                // Builds one rack per USB device matching the vendor and product IDs, and each
                // rack starts its own polling loop.
                foreach (EsDevice device in EsDevice.GetDevices(MOTION_8_VID, MOTION_8_PID))
                {
                    _GlobalDevices.Add(new Motion8Rack(device));
                }
            }

            // Returns the shared list itself, not a copy.
            return _GlobalDevices;
        }

        /// <summary>
        /// Cancelling first stops the polling loop and aborts any reply wait. Errors from closing
        /// the device are ignored so the rack is still marked disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Cancel comes before closing the link, so the loop and any reply waits stop
                    // before the link goes away.
                    _CancellationTokenSource.Cancel();
                    try
                    {
                        ((IDisposable)_Device).Dispose();
                    }
                    catch
                    {
                    }
                }

                // Once this is set, Write and WriteAsync return empty replies and WriteSetCommand
                // returns at once.
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            // Tells the runtime that no finalization is needed for this object.
            GC.SuppressFinalize(this);
        }

        public override bool Equals(object obj)
        {
            // The as cast gives null for any other type, so those objects compare unequal.
            return Equals(obj as Motion8Rack);
        }

        /// <summary>
        /// Two racks are equal when their UIDs hold the same bytes in the same order. The UIDs are
        /// read from the hardware if not yet cached.
        /// </summary>
        public bool Equals(Motion8Rack other)
        {
            // This goes through the overloaded ==. For a non-null other it calls
            // other.Equals(null), which returns false at once, so no UID is read for this check.
            if (other == null)
                return false;

            // Both reads can send the UID command the first time each rack is compared.
            byte[] a = Uid;
            byte[] b = other.Uid;

            // UIDs of different lengths are unequal without comparing bytes.
            if (a.Length == b.Length)
            {
                for (int i = 0; i < a.Length; i++)
                {
                    // For example, 01 02 and 01 03 differ at index 1, which returns false.
                    if (a[i] != b[i])
                        return false;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// The hash is built from the same UID bytes as Equals, so equal racks hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            // Adding the bytes in order keeps the hash consistent with Equals, which also compares
            // in order.
            var hash = new HashCode();
            foreach (byte b in Uid)
            {
                hash.Add(b);
            }
            return hash.ToHashCode();
        }

        /// <summary>
        /// Two nulls compare equal. A null on the right is handled by Equals.
        /// </summary>
        public static bool operator ==(Motion8Rack lhs, Motion8Rack rhs)
        {
            // Check for null on left side.
            if (ReferenceEquals(lhs, null))
            {
                if (ReferenceEquals(rhs, null))
                {
                    // null == null = true.
                    return true;
                }

                // Only the left side is null.
                return false;
            }
            // Equals handles case of null on right side.
            return lhs.Equals(rhs);
        }

        public static bool operator !=(Motion8Rack lhs, Motion8Rack rhs)
        {
            // Defined as the negation of ==, so the two operators always agree.
            return !(lhs == rhs);
        }
    }
}
