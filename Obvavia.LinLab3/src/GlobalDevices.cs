/*
 * Keeps process-wide lists of the connected motion, heater and patch-pad hardware and drives their
 * firmware updates. FindAllMotion8 and FindAllLegacy scan for devices and sort each family into
 * working devices and devices whose firmware is off the required version. They fill the static
 * fields that the read-only properties copy out as arrays. StartUpdate runs once on a background
 * task: it counts the pending devices and flashes the legacy families, then backs up settings from
 * the out-of-date racks, flashes them through their bootloaders, rescans and writes the saved
 * settings back. Progress reaches callers through static events whose sender is null, and Dispose
 * releases the scanned devices while leaving the lists empty but allocated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Threading;
using System.Threading.Tasks;
using PrivoNex.USB;
using Obvavia.Heater2;
using Obvavia.Motion2;
using Obvavia.Motion8;
using Obvavia.Motion8.Backup;
using Obvavia.Motion8.Utils;
using Obvavia.PatchPadEvo;
using Obvavia.Update;
using Serilog;

namespace Obvavia.LinLab3
{
    /// <summary>
    /// All state is static, so every caller and the background update task read and replace the
    /// same fields.
    /// </summary>
    public static class GlobalDevices
    {
        #region Global Objects....

        #region Lists

        /// <summary>
        /// Racks from the last FindAllMotion8 whose firmware is at or above the minimum version;
        /// racks below it are left out here but still kept in _Motion8RackRequiresUpdate.
        /// </summary>
        static List<Motion8Rack> _Motion8Racks = null;
        /// <summary>
        /// Devices gathered from every rack in _Motion8Racks, in rack order.
        /// </summary>
        static List<Motion8Device> _Motion8Devices = null;
        /// <summary>
        /// Racks whose version differs from the expected one in either direction, so a rack can be
        /// in this list and in _Motion8Racks at the same time.
        /// </summary>
        static private List<Motion8Rack> _Motion8RackRequiresUpdate = null;
        /// <summary>
        /// Bootloader handles opened by Motion8FindBootloaders for flashing; Boot_ProgressChanged
        /// sums their progress.
        /// </summary>
        private static List<EsUsbBootLoader> _Bootloaders = null;
        static private List<Motion2Device> _Motion2Devices = null;
        /// <summary>
        /// Last Motion2 device whose type is Condenser, set by RefreshMotion2Condenser; null when
        /// there is none.
        /// </summary>
        static private Motion2Device _Condenser = null;
        static private List<Heater2Device> _Heater2Devices = null;
        static private List<PatchPadEvoDevice> _PatchPadEvoDevices = null; 
        /// <summary>
        /// True when no Motion2 device has a type other than Condenser, which includes an empty
        /// device list.
        /// </summary>
        private static bool _OnlyCondenser = false;
        /// <summary>
        /// Set by FindAllMotion8 when any rack's version differs from the expected one.
        /// </summary>
        private static bool _UnexpectedMotion8Version = false;
        /// <summary>
        /// Number of Motion8 bootloaders already present at scan time; each counts as a unit to
        /// update even though no rack object exists for it.
        /// </summary>
        private static int _Motion8BoothloaderFoundCount = 0;
        /// <summary>
        /// Settings captured from out-of-date racks before flashing, matched back to racks by UID
        /// after the rescan.
        /// </summary>
        private static List<SettingRack> _M8Backup = new List<SettingRack>();
        /// <summary>
        /// Legacy connections whose firmware is below the minimum; they stay referenced until the
        /// matching Dispose...Update stage closes them.
        /// </summary>
        static private List<IBasicConnection> _Motion2DevicesUpdate = null;
        static private List<IBasicConnection> _Heater2DevicesUpdate = null;
        static private List<IBasicConnection> _PatchPadEvoDevicesUpdate = null;
        static private List<IBasicConnection> _Motion2AccCanDevicesUpdate = null;
        /// <summary>
        /// Updaters are kept after their stage ends, so Boot_ProgressChanged keeps counting their
        /// progress in the overall sum.
        /// </summary>
        static private List<Update.Legacy.UpdateSTM32> _Motion2Updaters = null;
        static private List<Update.Legacy.UpdateAccCan> _Motion2AccCanUpdaters = null;
        static private List<Update.Legacy.UpdateSTM32> _Heater2Updaters = null;
        static private List<Update.Legacy.UpdateSTM32> _PatchPadEvoUpdaters = null;
        /// <summary>
        /// Null until an update stage records an error.
        /// </summary>
        static private List<string> _UpdateErrors = null;

        #endregion

        #region Constants

        /// <summary>
        /// Parsed by System.Version, so "0.11.18" compares as major 0, minor 11, build 18; a rack
        /// must match it exactly to avoid being flagged for update.
        /// </summary>
        const string ExpectedMotion8VersionString = "0.11.18";
        const string MinimumMotion8VersionString = "0.11.18";
        /// <summary>
        /// Passed to the legacy search, which decides which Motion2 and Heater2 units fall below
        /// these numbers.
        /// </summary>
        const double MinimumMotion2Version = 3.82;
        const double MinimumHeater2Version = 1.11;
        /// <summary>
        /// The AccCan string is parsed into a Version before the search; the PatchPadEvo string is
        /// passed on as text.
        /// </summary>
        const string MinimumAccCanVersionString = "1.30.0";
        const string MinimumPatchPadEvoVersionString = "0.1.36";

        #endregion

        #region Special Objects...

        /// <summary>
        /// These may not exist in the lists above
        /// </summary>
        public static event EventHandler<EventArgs> Motion2GlobalCondenserChanged;
        #endregion

        #endregion

        #region Device Discovery

        /// <summary>
        /// Rebuilds the Motion8 lists from a fresh scan. Each rack found gets a local ID in scan
        /// order, is logged, and is checked against the expected and minimum versions; the three
        /// static lists are replaced only at the end, so readers see the old lists until the scan
        /// finishes.
        /// </summary>
        public static void FindAllMotion8()
        {
            // Local rack IDs start at 0 and count every rack found, including racks later left out
            // for being below the minimum.
            ushort count = 0;

            // Cleared here so a flag from an earlier scan does not survive a scan in which every
            // rack matches.
            _UnexpectedMotion8Version = false;
            List<Motion8Device> newDevices = new List<Motion8Device>();
            List<Motion8Rack> Motion8Racks = new List<Motion8Rack>();
            List<Motion8Rack> newRequiresUpdate = new List<Motion8Rack>();

            // Bootloaders are only counted and logged at this point; each handle is disposed
            // straight away, and Motion8Update opens new ones when it flashes.
            List<EsUsbBootLoader> loaders = EsUsbBootLoader.GetDevices();
            _Motion8BoothloaderFoundCount = loaders.Count;
            foreach (EsUsbBootLoader loader in loaders)
            {
                Log.Information("M8 Bootloader:, UID: {UID}", loader.GetUIDString());
                loader.Dispose();
            }

            // First scan; the Version read below probes each rack, so one that fails to answer is
            // reset before a second scan.
            List<Motion8Rack> newRacks = Motion8Rack.GetDevices(true);
            bool failure = false;
            foreach (Motion8Rack rack in newRacks)
            {
                try
                {
                    // The string is discarded; the read is there only so that a failing rack
                    // throws here.
                    rack.Version.ToString();
                }
                catch (Exception ex)
                {
                    failure = true;
                    // Only the failing rack is reset, and the loop carries on so that every rack
                    // gets probed.
                    rack.Connection.ResetDevice();
                }
            }

            // Dispose releases the devices held from the previous scan, not the racks just found;
            // the rescan then replaces newRacks, with one-second pauses on each side.
            if (failure)
            {
                Log.Information("FindAllMotion8 Retry");
                Dispose();
                Thread.Sleep(1000);
                newRacks = Motion8Rack.GetDevices(false);
                Thread.Sleep(1000);
            }


            // With expected and minimum both at 0.11.18, a rack at 0.11.19 is flagged for update
            // but kept in the working list, while a rack at 0.11.17 is flagged and also left out
            // of the working list and the device list.
            foreach (Motion8Rack rack in newRacks)
            {
                // Handlers are attached to every rack, including the ones dropped for being too
                // old.
                rack.BobLimitModesChanged += Motion8_BobLimitModesChanged;
                rack.SetLocalRackID(count);
                count++;


                Version ver = rack.Version;
                Log.Information("M8 Rack: {ID}, UID: {UID}", rack.LocalRackID, rack.UidString);
                Log.Information("M8 Rack: {ID} Version: {Version}", rack.LocalRackID, ver);

                // Version's != compares by value, so any difference, older or newer, marks the
                // rack for update.
                if (ver != ExpectedMotion8Version)
                {
                    _UnexpectedMotion8Version = true;
                    newRequiresUpdate.Add(rack);

                    Log.Warning("M8 Rack: {ID} Version: {Version} is not the expected version: {ExpectedVersion}",
                        rack.LocalRackID, rack.Version, ExpectedMotion8Version);
                }

                // Only racks at or above the minimum reach the working list and contribute devices
                // and mapping logs.
                if (ver < MinimumMotion8Version)
                {
                    Log.Warning("M8 Rack: {ID} Version: {Version} is not the minimum supported version: {MinimumVersion}",
                        rack.LocalRackID, rack.Version, MinimumMotion8Version);
                }
                else
                {
                    Motion8Racks.Add(rack);
                    LoaderMainVersion lmv = rack.BobVersions;
                    Log.Information("M8 Rack: {ID} BOB Loader Version: {Version}", rack.LocalRackID, lmv.Loader);
                    Log.Information("M8 Rack: {ID} BOB Main Version: {Version}", rack.LocalRackID, lmv.Main);
                    Log.Information("M8 Rack: {ID} BOB HW Version: {Version}", rack.LocalRackID, lmv.HardwareRevision);

                    newDevices.AddRange(rack.Devices);

                    foreach (ChannelMap mapping in rack.Mapping)
                    {
                        Log.Information("M8 Rack: {ID}, Channel: {Ch}, Device: {Device}, Axis: {Axis}}", new object[] { rack.LocalRackID, mapping.Channel, mapping.Device, mapping.Axis });
                    }
                }


                // These settings and the reconnect handler are applied to all racks, whatever
                // their version.
                rack.UpdateInterval = 100;
                rack.UpdateStoredPoints = true;
                rack.Reconnected += Motion8_Reconnected;
            }

            // set or clear as appropriate 
            _Motion8Racks = Motion8Racks;
            // The rack, requires-update and device lists are assigned together, so all three come
            // from this one scan.
            _Motion8RackRequiresUpdate = newRequiresUpdate;
            _Motion8Devices = newDevices;
            foreach (Motion8Device dev in _Motion8Devices)
            {
                Log.Information("Motion 8 Device {@data}", dev.Settings);
            }

        }

        /// <summary>
        /// Runs one legacy search and stores, per family, the connections below the minimum
        /// version. A family's working list is replaced only when none of its devices need an
        /// update; otherwise the field keeps what it held before, which is null on first use.
        /// </summary>
        public static void FindAllLegacy()
        {
            Log.Information("Find all legacy");
            BasicConnectionSearch.Search();
            _Motion2DevicesUpdate = BasicConnectionSearch.GetMotion2DevicesThatNeedUpdating(MinimumMotion2Version);
            _Heater2DevicesUpdate = BasicConnectionSearch.GetHeater2DevicesThatNeedUpdating(MinimumHeater2Version);
            _PatchPadEvoDevicesUpdate = BasicConnectionSearch.GetPatchPadEvoDevicesThatNeedUpdating(MinimumPatchPadEvoVersionString);
            _Motion2AccCanDevicesUpdate = BasicConnectionSearch.GetMotion2DevicesThatAccCanNeedUpdating(new Version(MinimumAccCanVersionString));

            // Motion2 devices are checked for both the main firmware and the AccCan part, so both
            // update lists must be empty before the devices are taken on.
            if (_Motion2DevicesUpdate.Count == 0 && _Motion2AccCanDevicesUpdate.Count == 0)
            {
                _Motion2Devices = BasicConnectionSearch.Motion2Devices;
                foreach (Motion2Device motion2Device in _Motion2Devices)
                {
                    // A change of DeviceType on any Motion2 device reruns condenser detection
                    // through Motion2_SettingChanged.
                    motion2Device.SettingChanged += Motion2_SettingChanged;
                    Log.Information("M2 Device: {ID}, UID: {UID}", motion2Device.ConnectionName, motion2Device.UID);
                    Log.Information("M2 Device: {ID} Version: {Version}", motion2Device.ConnectionName, motion2Device.Version);
                    M2DeviceSettings settings = motion2Device.Settings;
                    Log.Information("M2 Device: {@data}", settings);
                }

                // Condenser state is refreshed only when the Motion2 list was replaced here.
                RefreshMotion2Condenser();
            }

            if (_Heater2DevicesUpdate.Count == 0)
            {
                _Heater2Devices = BasicConnectionSearch.Heater2Devices;
                foreach (Heater2Device heater2Device in _Heater2Devices)
                {
                    Log.Information("H2 Device: {ID}, UID: {UID}", heater2Device.ConnectionName, heater2Device.UID);
                    Log.Information("H2 Device: {ID} Version: {Version}", heater2Device.ConnectionName, heater2Device.Version);
                }
            }

            if (_PatchPadEvoDevicesUpdate.Count == 0)
            {
                _PatchPadEvoDevices = BasicConnectionSearch.PatchPadEvoDevice;
                foreach (PatchPadEvoDevice heater2Device in _PatchPadEvoDevices)
                {
                    Log.Information("PPE Device: {ID}, UID: {UID}", heater2Device.ConnectionName, heater2Device.UID);
                    Log.Information("PPE Device: {ID} Version: {Version}", heater2Device.ConnectionName, heater2Device.Version);
                }
            }

        }

        /// <summary>
        /// Only the DeviceType setting can change which device is the condenser, so every other
        /// setting is ignored.
        /// </summary>
        private static void Motion2_SettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (e.Setting.Equals("DeviceType"))
            {
                RefreshMotion2Condenser();
            }
        }

        /// <summary>
        /// Walks all Motion2 devices, keeping the last condenser and noting whether any other type
        /// exists. For example, devices typed Condenser, another type, then Condenser leave the
        /// third as the condenser and OnlyCondenser false; an empty list gives a null condenser and
        /// OnlyCondenser true.
        /// </summary>
        private static void RefreshMotion2Condenser()
        {
            Motion2Device newCondenser = null;
            bool onlyCondenser = true;
            // With no list yet, both _OnlyCondenser and _Condenser keep their old values.
            if (_Motion2Devices != null)
            {
                foreach (Motion2Device motion2Device in _Motion2Devices)
                {
                    switch (motion2Device.DeviceType)
                    {
                        case DeviceType.Condenser:
                            newCondenser = motion2Device;
                            // continue moves to the next device, so a condenser never clears
                            // onlyCondenser.
                            continue;

                        default:
                            onlyCondenser = false;
                            break;
                    }
                }


                _OnlyCondenser = onlyCondenser;
                // The event fires only when the condenser reference changes, with a null sender; a
                // refresh that finds the same device stays silent.
                if (_Condenser != newCondenser)
                {
                    _Condenser = newCondenser;
                    Motion2GlobalCondenserChanged?.Invoke(null, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Copies the objective change speed from the last slice-scope device to the last
        /// condenser. Nothing is written when either device is missing or the slice scope reports
        /// no speed.
        /// </summary>
        public static void CopyMotion2SliceScopeObjectiveSettingsToCondenser()
        {
            Motion2Device sliceScope = null;
            Motion2Device condenser = null;
            if (_Motion2Devices != null)
            {
                // find slice scope objective settings device (correct one will come last)
                foreach (Motion2Device motion2Device in _Motion2Devices)
                {
                    if (ExtensionMethods.IsSliceScope(motion2Device.DeviceType))
                    {
                        sliceScope = motion2Device;
                    }
                }


                // find the condenser
                foreach (Motion2Device motion2Device in _Motion2Devices)
                {
                    switch (motion2Device.DeviceType)
                    {
                        case DeviceType.Condenser:
                            condenser = motion2Device;
                            break;

                        default:
                            break;

                    }
                }

                // copy objective change speed if they both exist in this device
                if (sliceScope != null && condenser != null)
                {
                    // A null speed means the slice scope gave no value, and then nothing is sent
                    // to the condenser instead of a default.
                    double? speed = sliceScope.Interface.GetObjectiveChangeSpeed();
                    if (speed != null)
                    {
                        condenser.Interface.SetObjectiveChangeSpeed((double)speed);
                    }
                }
            }
        }


        /// <summary>
        /// Only logs the rack ID; the rack lists are not touched on reconnect.
        /// </summary>
        private static void Motion8_Reconnected(object sender, EventArgs e)
        {
            Motion8Rack? rack = sender as Motion8Rack;
            if (rack != null)
            {
                Log.Information("GB M8 Rack: {ID} Reconnected", rack.LocalRackID);
            }
        }

        /// <summary>
        /// Logs one line per channel, using the array index as the channel number.
        /// </summary>
        private static void Motion8_BobLimitModesChanged(object sender, BobLimitModeChangedEventArgs e)
        {
            Motion8Rack? rack = sender as Motion8Rack;
            if (rack != null)
            {
                for (int i = 0; i < e.BobLimitModes.Length; i++)
                {
                    Log.Information("M8 Rack: {ID}, Channel: {Channel}, Limit Mode: {Mode}", rack.LocalRackID, i, e.BobLimitModes[i]);
                }
            }
        }


        #endregion

        #region System Status

        /// <summary>
        /// True when at least one of the four families has a non-empty working list; null and empty
        /// lists both count as nothing found. Devices held only in the update lists do not count.
        /// </summary>
        public static bool HasFoundDevices
        {
            get
            {
                if (_Motion8Racks == null || _Motion8Racks.Count == 0)
                {
                    if (_Motion2Devices == null || _Motion2Devices.Count == 0)
                    {
                        if (_Heater2Devices == null || _Heater2Devices.Count == 0)
                        {
                            if (_PatchPadEvoDevices == null || _PatchPadEvoDevices.Count == 0)
                            {
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Checks only the working rack list, so racks that are all below the minimum leave this
        /// false.
        /// </summary>
        public static bool HasFoundMotion8
        {
            get
            {
                return (_Motion8Racks != null && _Motion8Racks.Count != 0);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Zero before the first scan rather than an error.
        /// </summary>
        public static int Motion8DeviceCount
        {
            get
            {
                if (_Motion8Devices == null)
                {
                    return 0;
                }
                return _Motion8Devices.Count;
            }
        }


        /// <summary>
        /// Each call returns a new array copy, so callers cannot change the list, but the rack
        /// objects are shared and are disposed by Dispose. Null before the first scan.
        /// </summary>
        public static Motion8Rack[]? Motion8Racks
        {
            get
            {
                if (_Motion8Racks == null)
                {
                    return null;
                }
                return _Motion8Racks.ToArray();
            }
        }


        public static Motion8Device[]? Motion8Devices
        {
            get
            {
                if (_Motion8Devices == null)
                {
                    return null;
                }
                return _Motion8Devices.ToArray();
            }
        }

        /// <summary>
        /// The Motion8 update code reads this several times; each read builds a new array from the
        /// same list.
        /// </summary>
        public static Motion8Rack[]? Motion8RackRequiresUpdate
        {
            get
            {
                if (_Motion8RackRequiresUpdate == null)
                {
                    return null;
                }
                return _Motion8RackRequiresUpdate.ToArray();
            }
        }


        public static Motion2Device[]? Motion2Devices
        {
            get
            {
                if (_Motion2Devices == null)
                {
                    return null;
                }
                return _Motion2Devices.ToArray();
            }
        }

        /// <summary>
        /// Null when no condenser was found; Motion2GlobalCondenserChanged signals when this
        /// reference changes.
        /// </summary>
        public static Motion2Device Condenser
        {
            get
            {
                return _Condenser;
            }
        }
        public static bool OnlyCondenser
        {
            get
            {
                return _OnlyCondenser;
            }
        }

        public static Heater2Device[]? Heater2Devices
        {
            get
            {
                if (_Heater2Devices == null)
                {
                    return null;
                }
                return _Heater2Devices.ToArray();
            }
        }


        public static PatchPadEvoDevice[]? PatchPadEvoDevices
        {
            get
            {
                if (_PatchPadEvoDevices == null)
                {
                    return null;
                }
                return _PatchPadEvoDevices.ToArray();
            }
        }


        /// <summary>
        /// Parsed on every read, so each access returns a new Version object; comparisons against
        /// it go by value.
        /// </summary>
        public static Version ExpectedMotion8Version
        {
            get
            {
                return new Version(ExpectedMotion8VersionString);
            }
        }

        public static Version MinimumMotion8Version
        {
            get
            {
                return new Version(MinimumMotion8VersionString);
            }
        }


        /// <summary>
        /// Bootloaders seen at scan time also make this true, even when every rack matches the
        /// expected version.
        /// </summary>
        public static bool HasUnexpectedMotion8Version
        {
            get
            {
                return _UnexpectedMotion8Version || _Motion8BoothloaderFoundCount > 0;
            }
        }

        /// <summary>
        /// False before FindAllLegacy runs, because the list is still null.
        /// </summary>
        public static bool HasUnexpectedMotion2Version
        {
            get
            {
                if (_Motion2DevicesUpdate == null)
                {
                    return false;
                }
                return _Motion2DevicesUpdate.Count > 0;
            }
        }

        public static bool HasUnexpectedMotion2AccCanbVersion
        {
            get
            {
                if (_Motion2AccCanDevicesUpdate == null)
                {
                    return false;
                }
                return _Motion2AccCanDevicesUpdate.Count > 0;
            }
        }

        public static bool HasUnexpectedHeater2Version
        {
            get
            {
                if (_Heater2DevicesUpdate == null) 
                {
                    return false;
                }
                return _Heater2DevicesUpdate.Count > 0;
            }
        }


        public static bool HasUnexpectedPatchPadEvoVersion
        {
            get
            {
                if (_PatchPadEvoDevicesUpdate == null)
                {
                    return false;
                }
                return _PatchPadEvoDevicesUpdate.Count > 0;
            }
        }

        /// <summary>
        /// True when any family has devices pending, or when a Motion8 bootloader was present at
        /// the last scan.
        /// </summary>
        public static bool UpdateRequired
        {
            get
            {
                return HasUnexpectedMotion8Version || HasUnexpectedMotion2Version ||
                    HasUnexpectedMotion2AccCanbVersion || HasUnexpectedHeater2Version ||
                    HasUnexpectedPatchPadEvoVersion;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy; it stays null until a stage records an error.
        /// </summary>
        public static List<string> UpdateErrors
        {
            get
            {
                return _UpdateErrors;
            }
        }

        #endregion

        #region Dispose


        /// <summary>
        /// Disposes the devices and empties the lists in place, leaving them non-null. Motion 8
        /// devices are cleared only when the rack list exists, because the devices belong to those
        /// racks. Racks that need an update are disposed too but stay in their list; the other
        /// update lists are not touched here.
        /// </summary>
        public static void Dispose()
        {
            Log.Information("Global Devices Dispose");
            if (_Motion8Racks != null)
            {
                foreach (Motion8Rack rack in _Motion8Racks)
                {
                    Log.Information("M8 Rack Dispose: {ID}, UID: {UID}", rack.LocalRackID, rack.UidString);
                    rack.Dispose();
                }

                // Clearing rather than nulling makes the properties return empty arrays after
                // Dispose instead of null.
                _Motion8Racks.Clear();
                if (_Motion8Devices != null)
                {
                    _Motion8Devices.Clear();
                }
            }
            // A rack above the minimum but off the expected version is in both lists, so it
            // reaches Dispose through both loops.
            if (_Motion8RackRequiresUpdate != null)
            {
                foreach (Motion8Rack rack in _Motion8RackRequiresUpdate)
                {
                    rack.Dispose();
                }
            }
            if (_Motion2Devices != null)
            {
                foreach (Motion2Device device in _Motion2Devices)
                {
                    Log.Information("M2 Device Dispose: {PORT}", device.ConnectionName);
                    device.Dispose();
                }

                _Motion2Devices.Clear();
            }
            if (_Heater2Devices != null)
            {
                foreach (Heater2Device device in _Heater2Devices)
                {
                    Log.Information("H2 Device Dispose: {PORT}", device.ConnectionName);
                    device.Dispose();
                }

                _Heater2Devices.Clear();
            }


            if (_PatchPadEvoDevices != null)
            {
                foreach (PatchPadEvoDevice device in _PatchPadEvoDevices)
                {
                    Log.Information("PPE Device Dispose: {PORT}", device.ConnectionName);
                    device.Dispose();
                }

                _PatchPadEvoDevices.Clear();
            }
        }

        #endregion

        #region Update

        /// <summary>
        /// Update events are raised from the background task with a null sender, not on the thread
        /// that called StartUpdate.
        /// </summary>
        public static event EventHandler<EventArgs> UpdateFindingLoaders;
        public static event EventHandler<EventArgs> UpdateStarted;
        /// <summary>
        /// ProgressChanged carries the sum of updater progress divided by the pending device count;
        /// FinalisingProgressChanged carries the Motion8 wrap-up phase, which ends at 0.98.
        /// </summary>
        public static event EventHandler<ProgressEventArgs> ProgressChanged;

        public static event EventHandler<ProgressEventArgs> FinalisingProgressChanged;
        public static event EventHandler<EventArgs> FinalisingUpdate;
        public static event EventHandler<EventArgs> UpdateComplete;
        /// <summary>
        /// _TotalProgress is the device count fixed at the start of StartUpdate and used as the
        /// divisor in Boot_ProgressChanged.
        /// </summary>
        private static double _CurrentProgress = 0, _TotalProgress = 0;
        /// <summary>
        /// Set once and never cleared in this class, so only the first StartUpdate call in the
        /// process starts a run.
        /// </summary>
        private static bool _UpdateStarted = false;

        /// <summary>
        /// Starts the whole update on a thread-pool task and returns at once; UpdateComplete marks
        /// the end.
        /// </summary>
        public static void StartUpdate()
        {
            if (!_UpdateStarted)
            {
                _UpdateStarted = true;
                Task.Run(() =>
                {
                    UpdateFindingLoaders?.Invoke(null, EventArgs.Empty);

                    Log.Information("Global Devices Start Update");
                    // Counted before any stage runs, because PatchPadEvoUpdate later replaces its
                    // list with loader connections. For example, 1 Motion8 bootloader, 2
                    // out-of-date racks and 1 heater give a total of 4.
                    _TotalProgress = NumberOfMotion8ToUpdate() + NumberOfMotion2ToUpdate() + NumberOfMotion2AccCanToUpdate() +
                        NumberOfHeater2ToUpdate() + NumberOfPatchPadEvoToUpdate();

                    // The AccCan parts go before the main Motion2 firmware, and the Motion2 ports
                    // are reset only after both have been done.
                    Motion2AccCanUpdate();
                    Motion2Update();
                    DisposeMotion2Update();

                    Heater2Update();
                    DisposeHeater2Update();

                    PatchPadEvoUpdate();
                    DisposePatchPadEvoUpdate();

                    // The backup must run while the out-of-date racks are still open, because
                    // Motion8Update switches them to bootloader mode and disposes them.
                    Motion8Backup();
                    Motion8Update();
                    // Legacy devices are rescanned after their update connections were closed, so
                    // the working lists hold fresh objects.
                    FindAllLegacy();
                    // Restore relies on the rack list rebuilt by the rescan inside Motion8Update.
                    Motion8Restore();


                    // On success UpdateComplete is raised here; when a stage throws, this line is
                    // skipped and the continuation raises it instead.
                    UpdateComplete?.Invoke(null, EventArgs.Empty);
                }).ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        Log.Error(t.Exception, "Global Devices Update failed");
                        _UpdateErrors ??= new List<string>();
                        // t.Exception is an AggregateException, so GetBaseException gives the
                        // inner message that is recorded.
                        _UpdateErrors.Add(t.Exception.GetBaseException().Message);
                        UpdateComplete?.Invoke(null, EventArgs.Empty);
                    }
                });
            }
        }

        /// <summary>
        /// Starts from an empty backup list on every call; a rack whose settings cannot be read is
        /// logged and skipped, and then has nothing written back.
        /// </summary>
        private static void Motion8Backup()
        {
            _M8Backup = new List<SettingRack>();
            if (Motion8RackRequiresUpdate != null)
            {
                foreach (Motion8Rack rack in Motion8RackRequiresUpdate)
                {
                    try
                    {
                        _M8Backup.Add(SettingRack.Get(rack));
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error backing up");
                    }
                }
            }
        }


        /// <summary>
        /// Matches by UID against the racks from the latest scan. The first backup with that UID is
        /// applied, and racks with no match are left as they are; racks below the minimum are not
        /// in Motion8Racks and get nothing.
        /// </summary>
        private static void Motion8Restore()
        {
            if (Motion8Racks != null)
            {
                foreach (Motion8Rack rack in Motion8Racks)
                {
                    string thisUid = rack.UidString;
                    foreach (SettingRack setting in _M8Backup)
                    {
                        if (thisUid == setting.UID)
                        {
                            setting.Set(rack);
                            break;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Flashes every out-of-date rack through its bootloader, then rescans and waits for the
        /// racks to report that their post-update work is done. Nothing happens when the embedded
        /// hex resource is missing. On any exception the stage records a generic error and rescans,
        /// so the global lists match the hardware.
        /// </summary>
        private static void Motion8Update()
        {
            if (!HasUnexpectedMotion8Version)
            {
                return;
            }

            Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
            Stream? file = thisExe.GetManifestResourceStream("Obvavia.LinLab3.Motion8.hex");
            if (file != null)
            {
                try
                {
                    HexFile hexFile = new HexFile(file);
                    // The logged CRC can be compared with the flash CRC that each bootloader
                    // reports after programming.
                    Log.Information("Global Devices M8 Hex File CRC: 0x{CRC:X8}", hexFile.ExpectedCRC(0x060000));

                    Log.Information("Global Devices Loaded Motion 8 code");
                    // Runs when racks need updating or when bootloaders were already present at
                    // scan time.
                    if ((Motion8RackRequiresUpdate != null && Motion8RackRequiresUpdate.Length > 0) || _Motion8BoothloaderFoundCount > 0)
                    {
                        // For example, 1 bootloader at scan time plus 2 out-of-date racks means
                        // that 3 bootloaders are waited for.
                        int expectedCount = _Motion8BoothloaderFoundCount;
                        if (Motion8RackRequiresUpdate != null)
                        {
                            expectedCount += Motion8RackRequiresUpdate.Length;
                            // Racks are switched one by one, then all global devices are released
                            // before the bootloaders are opened.
                            Motion8SwitchToBootloader();
                            Dispose();
                            Thread.Sleep(1000);
                        }


                        // A short count is recorded as an error but does not stop flashing; the
                        // bootloaders that were found are still programmed.
                        if (!Motion8FindBootloaders(expectedCount))
                        {
                            Log.Error("Global Devices Not all bootloaders found!!!");
                            _UpdateErrors = new List<string>();
                            _UpdateErrors.Add("Not all motion 8 bootloaders found");
                        }

                        if (_Bootloaders != null)
                        {
                            LogBootloaders();

                            // Let someone know an update is taking place
                            UpdateStarted?.Invoke(null, EventArgs.Empty);
                            // update each bobloader
                            foreach (EsUsbBootLoader boot in _Bootloaders)
                            {
                                try
                                {
                                    // Each loader is erased and programmed with the same hex data.
                                    // If a step throws, the finally still exits and disposes that
                                    // loader, but the exception leaves the loop, so later loaders
                                    // are not programmed.
                                    boot.ProgressChanged += Boot_ProgressChanged;
                                    boot.Erase();
                                    boot.ProgramHexFile(hexFile, 0x420000);
                                    uint? flashCRC = boot.GetFlashCRC();
                                    if (flashCRC != null)
                                    {
                                        Log.Information("Global Devices Bootloader New Flash CRC: 0x{CRC:X8}", flashCRC);
                                    }
                                    else
                                    {
                                        Log.Information("Global Devices Bootloader No New Flash CRC}");
                                    }

                                }
                                finally
                                {
                                    boot.ProgressChanged -= Boot_ProgressChanged;
                                    boot.ExitBoot();
                                    boot.Dispose();
                                }
                            }

                        }

                        // The five-second pause comes before FinalisingUpdate and the rescan that
                        // rebuilds the flags and rack list read below.
                        Thread.Sleep(5000);
                        FinalisingUpdate?.Invoke(null, EventArgs.Empty);
                        FindAllMotion8();
                        // wait for process to finish
                        if (Motion8Racks != null)
                        {
                            // find how many in progress
                            uint total = 0;
                            // First pass: sums the work total from every rack in one of the six
                            // listed startup states; racks in other states, or whose query throws,
                            // add nothing.
                            foreach (Motion8Rack rack in Motion8Racks)
                            {
                                try
                                {
                                    BobUpdateInfo updateInfo = rack.GetBobUpdateInfo();
                                    BobStartupState state = updateInfo.State;
                                    if (state == BobStartupState.FirstBoot || state == BobStartupState.ReasonFull || state == BobStartupState.ReasonInvalid ||
                                        state == BobStartupState.ReasonMix || state == BobStartupState.ReasonMM || state == BobStartupState.ReasonMode)
                                    {
                                        total += updateInfo.Total;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(ex, "Error while finalizing update (GetBobUpdateInfo)(1)");
                                }
                            }

                            // A zero total means no rack is in those states, so no finalising
                            // progress is sent.
                            if (total != 0)
                            {
                                bool waiting = true;
                                while (waiting)
                                {
                                    // count stays true only if no rack reports one of the six
                                    // states in this poll.
                                    bool count = true;
                                    uint remaining = 0;
                                    foreach (Motion8Rack rack in Motion8Racks)
                                    {
                                        try
                                        {
                                            BobUpdateInfo updateInfo = rack.GetBobUpdateInfo();
                                            BobStartupState state = updateInfo.State;
                                            if (state == BobStartupState.FirstBoot || state == BobStartupState.ReasonFull || state == BobStartupState.ReasonInvalid ||
                                                state == BobStartupState.ReasonMix || state == BobStartupState.ReasonMM || state == BobStartupState.ReasonMode)
                                            {
                                                remaining += updateInfo.Remaining;
                                                count = false;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Error(ex, "Error while finalizing update (GetBobUpdateInfo)(2)");
                                        }
                                    }

                                    // The poll repeats every 500 ms with no time limit until no
                                    // rack reports one of those states.
                                    if (count)
                                    {
                                        waiting = false;
                                    }
                                    else
                                    {
                                        // For example, a total of 200 with 50 remaining gives (200
                                        // - 50) / 200 * 0.8 = 0.6; this phase tops out at 0.8.
                                        FinalisingProgressChanged?.Invoke(null, new ProgressEventArgs((double)(total - remaining) / total * 0.8));
                                        Thread.Sleep(500);
                                    }
                                }

                                // pretend
                                for (int i = 0; i < 10; i++)
                                {
                                    Thread.Sleep(500);
                                    // Steps from 0.8 to 0.98 in 0.02 steps over five seconds.
                                    FinalisingProgressChanged?.Invoke(null, new ProgressEventArgs(0.8 + i * 0.02));
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Log.Error(ex, "Motion8Update error");
                    // Created only if missing, so errors from earlier stages are kept.
                    if (_UpdateErrors == null)
                    {
                        _UpdateErrors = new List<string>();
                    }
                    _UpdateErrors.Add("Motion 8 update failed");
                    try
                    {
                        // The rescan is wrapped so that a second failure is logged instead of
                        // ending the task.
                        FindAllMotion8();
                    }
                    catch (System.Exception scanEx)
                    {
                        Log.Error(scanEx, "Motion8Update rescan error");
                    }
                }
                finally
                {
                    // The resource stream is disposed on every path through the try.
                    file.Dispose();
                }

            }
        }


        /// <summary>
        /// Flashes each listed Motion2 connection in turn with the embedded hex file. Errors
        /// reported by an updater are logged only and not added to UpdateErrors; an exception from
        /// the hex parse or an updater leaves the loop and reaches the StartUpdate continuation.
        /// </summary>
        private static void Motion2Update()
        {
            Log.Information("Updating motion 2 devices");
            if (_Motion2DevicesUpdate == null)
            {
                Log.Information("No motion 2 devices to update");
            }
            else
            {
                Log.Information("{count} motion 2 devices to update", _Motion2DevicesUpdate.Count);
                Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                Stream? file = thisExe.GetManifestResourceStream("Obvavia.LinLab3.MotionII.hex");
                if (file != null)
                {
                    // A new updater list on each run; Boot_ProgressChanged reads it while the
                    // devices are worked through.
                    _Motion2Updaters = new List<Update.Legacy.UpdateSTM32>();
                    try
                    {
                        // UpdateStarted is raised only when there is work, though the hex file is
                        // still parsed for an empty list.
                        if (_Motion2DevicesUpdate.Count > 0)
                        {
                            // Let someone know an update is taking place
                            UpdateStarted?.Invoke(null, EventArgs.Empty);
                        }

                        HexFile hexFile = new HexFile(file);
                        // Update all the devices in list

                        foreach (IBasicConnection device in _Motion2DevicesUpdate)
                        {
                            Update.Legacy.UpdateSTM32 update = new Update.Legacy.UpdateSTM32();
                            _Motion2Updaters.Add(update);
                            update.ProgressChanged += Boot_ProgressChanged;
                            update.StartUpdate(device, hexFile, Update.Legacy.ProgramSettings.Obvavia());
                            if (update.Error != null)
                            {
                                Log.Information("STM32 Update Error: {error} Extra: {extra}", update.Error.Message, update.Error.Extra);
                            }
                            update.ProgressChanged -= Boot_ProgressChanged;

                            // Each connection is disposed after its attempt whatever update.Error
                            // holds; DisposeMotion2Update later closes and disposes the same
                            // objects again.
                            device.Dispose();
                        }
                    }
                    finally
                    {
                        file.Dispose();
                    }
                }
                else
                {
                    Log.Information("Cannot load motion 2 update file");
                }
            }
        }


        /// <summary>
        /// Same flow as Motion2Update, using the heater hex resource and the heater update list.
        /// </summary>
        private static void Heater2Update()
        {
            Log.Information("Updating heater 2 devices");
            if (_Heater2DevicesUpdate == null)
            {
                Log.Information("No heater 2 devices to update");
            }
            else
            {
                Log.Information("{count} heater 2 devices to update", _Heater2DevicesUpdate.Count);
                Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                Stream? file = thisExe.GetManifestResourceStream("Obvavia.LinLab3.HeaterII.hex");
                if (file != null)
                {
                    _Heater2Updaters = new List<Update.Legacy.UpdateSTM32>();
                    try
                    {
                        if (_Heater2DevicesUpdate.Count > 0)
                        {
                            // Let someone know an update is taking place
                            UpdateStarted?.Invoke(null, EventArgs.Empty);
                        }

                        HexFile hexFile = new HexFile(file);
                        // Update all the devices in list
                        foreach (IBasicConnection device in _Heater2DevicesUpdate)
                        {
                            Update.Legacy.UpdateSTM32 update = new Update.Legacy.UpdateSTM32();
                            _Heater2Updaters.Add(update);
                            update.ProgressChanged += Boot_ProgressChanged;
                            update.StartUpdate(device, hexFile, Update.Legacy.ProgramSettings.Obvavia());

                            if (update.Error != null)
                            {
                                Log.Information("STM32 Update Error: {error} Extra: {extra}", update.Error.Message, update.Error.Extra);
                            }
                            update.ProgressChanged -= Boot_ProgressChanged;

                            // The connection is disposed here and again in DisposeHeater2Update.
                            device.Dispose();
                        }
                    }
                    finally
                    {
                        file.Dispose();
                    }
                }
                else
                {
                    Log.Information("Cannot load motion 2 update file");
                }
            }
        }


        /// <summary>
        /// Sends each out-of-date unit a PROG command, then searches again for units in loader mode
        /// and flashes those. The hex data is first rewritten through GetCombinedLinesFile(32) into
        /// a file in the working directory and reloaded from there before programming.
        /// </summary>
        private static void PatchPadEvoUpdate()
        {
            Log.Information("Updating PatchPadEvo devices");
            // Unlike the other stages, an empty list also skips the whole stage, so no resource is
            // loaded.
            if (_PatchPadEvoDevicesUpdate == null || _PatchPadEvoDevicesUpdate.Count == 0)
            {
                Log.Information("No PatchPadEvo devices to update");
            }
            else
            {
                Log.Information("{count} PatchPatEvo devices to update", _PatchPadEvoDevicesUpdate.Count);
                Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                Stream? file = thisExe.GetManifestResourceStream("Obvavia.LinLab3.PatchPad_Evo.Hex");
                if (file != null)
                {
                    foreach (IBasicConnection conn in _PatchPadEvoDevicesUpdate)
                    {
                        // A unit that fails to take the command is logged, and the rest still get
                        // it.
                        try
                        {
                            conn.SendLineGetLine("PROG");
                            Thread.Sleep(100);
                            conn.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "PatchPadEvoUpdate Entering Prog Mode Failed");
                        }
                    }

                    Thread.Sleep(1000);
                    // The field is replaced with the loader connections, so
                    // DisposePatchPadEvoUpdate later closes these rather than the original units.
                    _PatchPadEvoDevicesUpdate = BasicConnectionSearch.GetPatchPadEvoLoaderDevices();

                    _PatchPadEvoUpdaters = new List<Update.Legacy.UpdateSTM32>();
                    try
                    {
                        if (_PatchPadEvoDevicesUpdate.Count > 0)
                        {
                            // Let someone know an update is taking place
                            UpdateStarted?.Invoke(null, EventArgs.Empty);
                        }

                        HexFile hexFile = new HexFile(file);

                        string[] patchPadFileLines = hexFile.GetCombinedLinesFile(32);
                        // A relative path, so the file lands in the process working directory; a
                        // failed delete is ignored, and WriteAllLines also replaces an existing
                        // file.
                        if (File.Exists("code256.hex"))
                        {
                            try
                            {
                                File.Delete("code256.hex");
                            }
                            catch (Exception ex) { }
                        }

                        File.WriteAllLines("code256.hex", patchPadFileLines);
                        // Reloading from the written file means programming uses the combined
                        // lines, not the resource as first parsed.
                        hexFile = new HexFile("code256.hex");
                        // Update all the devices in list
                        foreach (IBasicConnection device in _PatchPadEvoDevicesUpdate)
                        {
                            Update.Legacy.UpdateSTM32 update = new Update.Legacy.UpdateSTM32();
                            _PatchPadEvoUpdaters.Add(update);
                            update.ProgressChanged += Boot_ProgressChanged;
                            // Unlike the other STM32 updates, this one does not pass the Obvavia
                            // program settings.
                            update.StartUpdate(device, hexFile);

                            if (update.Error != null)
                            {
                                Log.Information("STM32 Update Error: {error} Extra: {extra}", update.Error.Message, update.Error.Extra);
                            }
                            update.ProgressChanged -= Boot_ProgressChanged;

                            // Each loader connection is disposed after its attempt and again in
                            // DisposePatchPadEvoUpdate.
                            device.Dispose();
                        }
                    }
                    finally
                    {
                        file.Dispose();
                    }
                }
                else
                {
                    Log.Information("Cannot load PatchPatEvo update file");
                }
            }
        }


        /// <summary>
        /// Flashes the AccCan part of each listed Motion2 connection with its own updater type.
        /// Connections are not disposed here; DisposeMotion2Update closes them after the main
        /// Motion2 stage.
        /// </summary>
        private static void Motion2AccCanUpdate()
        {
            Log.Information("Updating ACC CAN devices");
            if (_Motion2AccCanDevicesUpdate == null)
            {
                Log.Information("No ACC CAN devices to update");
            }
            else
            {
                Log.Information("{count} ACC CAN devices to update", _Motion2AccCanDevicesUpdate.Count);
                Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                Stream? file = thisExe.GetManifestResourceStream("Obvavia.LinLab3.AccCan.hex");
                if (file != null)
                {
                    _Motion2AccCanUpdaters = new List<Update.Legacy.UpdateAccCan>();
                    try
                    {
                        if (_Motion2AccCanDevicesUpdate.Count > 0)
                        {
                            // Let someone know an update is taking place
                            UpdateStarted?.Invoke(null, EventArgs.Empty);
                        }

                        HexFile hexFile = new HexFile(file);
                        // Update all the devices in list
                        foreach (IBasicConnection device in _Motion2AccCanDevicesUpdate)
                        {
                            Update.Legacy.UpdateAccCan update = new Update.Legacy.UpdateAccCan();
                            _Motion2AccCanUpdaters.Add(update);
                            update.ProgressChanged += Boot_ProgressChanged;
                            update.StartUpdate(device, hexFile);

                            if (update.Error != null)
                            {
                                Log.Information("AccCan Update Error: {error} Extra: {extra}", update.Error.Message, update.Error.Extra);
                            }
                            update.ProgressChanged -= Boot_ProgressChanged;
                        }
                    }
                    finally
                    {
                        file.Dispose();
                    }
                }
                else
                {
                    Log.Information("Cannot load AccCan update file");
                }
            }
        }


        /// <summary>
        /// When either Motion2 stage had a list, waits three seconds and sends two commands, in two
        /// passes, to every Motion2 port from the search. It then closes the update connections and
        /// waits another three seconds.
        /// </summary>
        private static void DisposeMotion2Update()
        {
            bool reset = false;
            Log.Information("Resetting motion 2 states");
            if (_Motion2AccCanDevicesUpdate != null || _Motion2DevicesUpdate != null)
            {
                Thread.Sleep(3000);
                List<IBasicConnection> motion2Ports = BasicConnectionSearch.Motion2Ports;
                // Every port gets the first command before any port gets the reset, so no port is
                // sent anything after its reset.
                foreach (IBasicConnection conn in motion2Ports)
                {
                    conn.TryOpen();
                    // Remote VER 0
                    conn.SendLine(string.Format("PPLVER 0"));
                }

                foreach (IBasicConnection conn in motion2Ports)
                {
                    // Remote Reset
                    conn.SendLine(string.Format("PPLRESET"));
                }

                reset = true;
            }

            if (_Motion2DevicesUpdate != null)
            {
                // Close and then Dispose run on every listed connection, including the ones the
                // update stage already disposed.
                foreach (IBasicConnection conn in _Motion2DevicesUpdate)
                {
                    Log.Information("M2 dispose {port}", conn.ConnectionName);
                    conn.Close();
                    conn.Dispose();
                }
            }

            if (_Motion2AccCanDevicesUpdate != null)
            {             
                foreach (IBasicConnection conn in _Motion2AccCanDevicesUpdate)
                {
                    Log.Information("M2 ACC CAN dispose {port}", conn.ConnectionName);
                    conn.Close();
                    conn.Dispose();
                }
            }

           

            if (reset)
            {
                Thread.Sleep(3000);
            }
        }


        /// <summary>
        /// Closes and disposes each heater update connection after Heater2Update.
        /// </summary>
        private static void DisposeHeater2Update()
        {
            bool reset = false;
            Log.Information("Resetting heater 2 states");

            if (_Heater2DevicesUpdate != null)
            {
                foreach (IBasicConnection conn in _Heater2DevicesUpdate)
                {
                    Log.Information("H2 dispose {port}", conn.ConnectionName);
                    conn.Close();
                    conn.Dispose();
                }
            }

            if (reset)
            {
                Thread.Sleep(3000);
            }
        }



        /// <summary>
        /// Works on the loader connections PatchPadEvoUpdate stored in the field, or on the
        /// original list when that stage never searched for loaders.
        /// </summary>
        private static void DisposePatchPadEvoUpdate()
        {
            bool reset = false;
            Log.Information("Resetting PatchPadEvo states");

            if (_PatchPadEvoDevicesUpdate != null)
            {
                foreach (IBasicConnection conn in _PatchPadEvoDevicesUpdate)
                {
                    Log.Information("PPE dispose {port}", conn.ConnectionName);
                    conn.Close();
                    conn.Dispose();
                }
            }

            if (reset)
            {
                Thread.Sleep(3000);
            }
        }


        /// <summary>
        /// Shared by every updater and bootloader. It ignores e and recomputes the sum of Progress
        /// over everything held so far, so finished stages keep counting; if each reports 1 when
        /// done, a total of 4 with two finished updaters and a bootloader at 0.5 sends (1 + 1 +
        /// 0.5) / 4 = 0.625.
        /// </summary>
        private static void Boot_ProgressChanged(object sender, ProgressEventArgs e)
        {
            double sum = 0;
            if (_Bootloaders != null)
            {
                foreach (EsUsbBootLoader loader in _Bootloaders)
                {
                    sum += loader.Progress;
                }
            }

            if (_Motion2Updaters != null)
            {
                foreach (Update.Legacy.UpdateSTM32 update in _Motion2Updaters)
                {
                    sum += update.Progress;
                }
            }

            if (_Motion2AccCanUpdaters != null)
            {
                foreach (Update.Legacy.UpdateAccCan update in _Motion2AccCanUpdaters)
                {
                    sum += update.Progress;
                }
            }

            if (_Heater2Updaters != null)
            {
                foreach (Update.Legacy.UpdateSTM32 update in _Heater2Updaters)
                {
                    sum += update.Progress;
                }
            }

            if (_PatchPadEvoUpdaters != null)
            {
                foreach (Update.Legacy.UpdateSTM32 update in _PatchPadEvoUpdaters)
                {
                    sum += update.Progress;
                }
            }

            _CurrentProgress = sum;
            ProgressChanged?.Invoke(null, new ProgressEventArgs(_CurrentProgress/_TotalProgress));
        }


        /// <summary>
        /// Logs version, UID and current flash CRC for each open bootloader before flashing, with a
        /// separate line for each value it could not read.
        /// </summary>
        private static void LogBootloaders()
        {
            if (_Bootloaders != null)
            {
                foreach (EsUsbBootLoader boot in _Bootloaders)
                {
                    Version? ver = boot.GetVersion();
                    if (ver != null)
                    {
                        Log.Information("Global Devices Bootloader Found. Version {Major}.{Minor}.{Build}", ver.Major, ver.Minor, ver.Build);
                    }
                    else
                    {
                        Log.Information("Global Devices Bootloader Found. No Version reported");
                    }

                    string? uid = boot.GetUIDString();
                    if (uid != null)
                    {
                        Log.Information("Global Devices Bootloader UID: {UID}", uid);
                    }
                    else
                    {
                        Log.Information("Global Devices Bootloader No UID");
                    }
                    uint? flashCRC = boot.GetFlashCRC();
                    if (flashCRC != null)
                    {
                        Log.Information("Global Devices Bootloader Current Flash CRC: 0x{CRC:X8}", flashCRC);
                    }
                    else
                    {
                        Log.Information("Global Devices Bootloader No Current Flash CRC}");
                    }
                }
            }
        }




        /// <summary>
        /// Sends each out-of-date rack the bootloader command, then resets its connection, with
        /// pauses of 100 ms and one second. A rack that throws is logged, the rest are still
        /// switched, and Dispose at the end releases every global device.
        /// </summary>
        private static void Motion8SwitchToBootloader()
        {
            // switch each one from running mode to bootloader mode
            if (Motion8RackRequiresUpdate != null)
            {
                foreach (Motion8Rack rack in Motion8RackRequiresUpdate)
                {
                    try
                    {
                        Log.Information("Global Devices Enter Boot M8 Rack: {ID}", rack.LocalRackID);
                        rack.Bootloader();
                        Thread.Sleep(100);
                        rack.Connection.ResetDevice();
                        Thread.Sleep(1000);


                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Motion8SwitchToBootloader");
                    }

                }
                Dispose();
            }
        }


        /// <summary>
        /// Polls the USB ID count once a second for up to 30 seconds. It then opens bootloader
        /// handles up to 5 times, 5 seconds apart. Handles from a short attempt are released,
        /// except on the last try, whose list is kept open for flashing.
        /// </summary>
        private static bool Motion8FindBootloaders(int expectedCount)
        {
            // Reset so that the result reflects only this call.
            _Bootloaders = null;
            Log.Information("Global Devices Wait for Bootloaders");
            // give 30 seconds for all to be bootloaded
            for (int i = 0; i < 30; i++)
            {
                // Exits as soon as the device count reaches expectedCount, so this wait lasts up
                // to about 30 seconds.
                if (EsDevice.GetDeviceCount(0x3592, 0x83F2) >= expectedCount)
                {
                    break;
                }
                Thread.Sleep(1000);
            }



            Log.Information("Global Devices Bootloader count: {0}", EsDevice.GetDeviceCount(0x3592, 0x83F2));
            for (int i = 0; i < 5; i++)
            {
                Log.Information("Global Devices Searching for M8 bootloaders attempt:{ATTEMPT}", i);
                // The five-second pause comes before each attempt, the first included, so this
                // phase takes at least five seconds.
                Thread.Sleep(5000);
                _Bootloaders = EsUsbBootLoader.GetDevices();
                // For example, expecting 3 and finding 2 disposes those 2 and tries again; on the
                // fifth attempt the 2 found are kept open and the method returns false.
                if (_Bootloaders.Count >= expectedCount || i == 4)
                {
                    break;
                }
                foreach (EsUsbBootLoader dev in _Bootloaders)
                {
                    dev.Dispose();
                }

            }

            if (_Bootloaders == null)
            {
                return false;
            }
            return (_Bootloaders.Count >= expectedCount);

        }


        /// <summary>
        /// Bootloaders present at scan time plus racks flagged for update, the same sum
        /// Motion8Update uses as expectedCount.
        /// </summary>
        private static int NumberOfMotion8ToUpdate()
        {
            int sum = _Motion8BoothloaderFoundCount;
            if (Motion8RackRequiresUpdate != null)
            {
                sum += Motion8RackRequiresUpdate.Length;
            }
            return sum;
        }

        /// <summary>
        /// Zero when FindAllLegacy has not run.
        /// </summary>
        private static int NumberOfMotion2ToUpdate()
        {
            int sum = 0;
            if (_Motion2DevicesUpdate != null)
            {
                sum += _Motion2DevicesUpdate.Count;
            }
            return sum;
        }

        private static int NumberOfMotion2AccCanToUpdate()
        {
            int sum = 0;
            if (_Motion2AccCanDevicesUpdate != null)
            {
                sum += _Motion2AccCanDevicesUpdate.Count;
            }
            return sum;
        }


        private static int NumberOfHeater2ToUpdate()
        {
            int sum = 0;
            if (_Heater2DevicesUpdate != null)
            {
                sum += _Heater2DevicesUpdate.Count;
            }
            return sum;
        }


        /// <summary>
        /// Read before PatchPadEvoUpdate replaces the list, so this counts the original out-of-date
        /// units, not the loaders found later.
        /// </summary>
        private static int NumberOfPatchPadEvoToUpdate()
        {
            int sum = 0;
            if (_PatchPadEvoDevicesUpdate != null)
            {
                sum += _PatchPadEvoDevicesUpdate.Count;
            }
            return sum;
        }


        #endregion
    }
}
