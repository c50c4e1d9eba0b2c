/*
 * Finds the connected motion and heater controllers, keeps them in shared static lists, and
 * reflashes any whose firmware version is off. FindAllMotion8 and FindAllLegacy fill both the
 * lists of usable devices and the lists of devices needing an update; the public properties expose
 * copies of these and flags derived from them. StartUpdate runs every update pass on a background
 * task, then resets the reflashed connections and searches again. All updaters report into
 * Boot_ProgressChanged, which sums their progress against a total taken from the update lists when
 * the run starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PrivoNex.USB;
using Obvavia.Heater2;
using Obvavia.Motion2;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;
using Obvavia.Update;
using Obvavia.Update.Legacy;
using Serilog;
using Timer = System.Timers.Timer;

namespace Obvavia.LinLab3;

/// <summary>
/// All state is static, so there is one device registry per process, and every method reads and
/// replaces the same fields.
/// </summary>
public static class GlobalDevices
{
    /// <summary>
    /// Holds only racks whose firmware is at least the minimum version; older racks are logged and
    /// may be queued for update, but are never stored here.
    /// </summary>
    private static List<Motion8Rack>? _Motion8Racks = null;
    private static List<Motion8Device>? _Motion8Devices = null;
    /// <summary>
    /// Racks whose version differs from the expected one in either direction, so newer firmware is
    /// queued too; Motion8Update switches exactly these into bootloader mode.
    /// </summary>
    private static List<Motion8Rack>? _Motion8RackRequiresUpdate = null;
    /// <summary>
    /// Set only during a Motion8 update; Boot_ProgressChanged sums its devices' progress alongside
    /// the legacy updaters.
    /// </summary>
    private static List<EsUsbBootLoader>? _Bootloaders = null;
    private static List<Motion2Device>? _Motion2Devices = null;
    private static Motion2Device? _Condenser = null;
    private static List<Heater2Device>? _Heater2Devices = null;
    /// <summary>
    /// Stays true for an empty device list, because RefreshMotion2Condenser starts from true and
    /// only a non-condenser device clears it.
    /// </summary>
    private static bool _OnlyCondenser = false;
    /// <summary>
    /// These three lists stay null until FindAllLegacy runs, and are non-null (possibly empty)
    /// after it; the HasUnexpected flags and the update passes tell those two states apart.
    /// </summary>
    private static List<IBasicConnection>? _Motion2DevicesUpdate = null;
    private static List<IBasicConnection>? _Heater2DevicesUpdate = null;
    private static List<IBasicConnection>? _Motion2AccCanDevicesUpdate = null;
    /// <summary>
    /// Updaters are kept after each device finishes so that Boot_ProgressChanged can keep adding
    /// their final progress to the running sum.
    /// </summary>
    private static List<UpdateSTM32>? _Motion2Updaters = null;
    private static List<UpdateAccCan>? _Motion2AccCanUpdaters = null;
    private static List<UpdateSTM32>? _Heater2Updaters = null;
    /// <summary>
    /// A rack must match the expected version exactly to skip an update, and must be at or above
    /// the minimum to be stored as usable.
    /// </summary>
    private static string ExpectedMotion8VersionString = "0.10.4";
    private static string MinimumMotion8VersionString = "0.10.2";
    private static Double MinimumMotion2Version = 3.82;
    private static Double MinimumHeater2Version = 1.11;
    private static string MinimumAccCanVersionString = "1.30.0";
    private static bool _UnexpectedMotion8Version = false;
    /// <summary>
    /// Number of Motion8 devices already in bootloader mode at discovery; these are counted as
    /// needing an update even when every rack matches.
    /// </summary>
    private static int _Motion8BoothloaderFoundCount = 0;
    private static List<string>? _UpdateErrors;
    /// <summary>
    /// Progress is summed per device, so the total is a device count rather than a fraction.
    /// </summary>
    private static double _CurrentProgress = 0.0;
    private static double _TotalProgress = 0.0;
    /// <summary>
    /// Set before the background task starts, so a second StartUpdate call made while one is
    /// running does nothing.
    /// </summary>
    private static bool _UpdateStarted;

    public static event EventHandler<EventArgs>? Motion2GlobalCondenserChanged;

    /// <summary>
    /// True when any of the three device families has at least one entry; lists that are null and
    /// lists that are empty are treated alike.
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
                        return false;
                    }
                }
            }

            return true;
        }
    }

    public static bool HasFoundMotion8 => _Motion8Racks != null && _Motion8Racks.Count != 0;
    public static int Motion8DeviceCount => _Motion8Devices?.Count ?? 0;

    /// <summary>
    /// Each access copies the list into a new array, so callers cannot change the stored lists, and
    /// repeated reads allocate each time.
    /// </summary>
    public static Motion8Rack[]? Motion8Racks => _Motion8Racks?.ToArray();

    public static Motion8Device[]? Motion8Devices => _Motion8Devices?.ToArray();
    
    public static Motion8Rack[]? Motion8RackRequiresUpdate => _Motion8RackRequiresUpdate?.ToArray();

    public static Motion2Device[]? Motion2Devices => _Motion2Devices?.ToArray();
    public static Motion2Device? Condenser => _Condenser;

    public static bool OnlyCondenser => _OnlyCondenser;

    public static Heater2Device[]? Heater2Devices => _Heater2Devices?.ToArray();

    /// <summary>
    /// Parsed on every access, so comparisons elsewhere build a new Version object each time.
    /// </summary>
    public static Version ExpectedMotion8Version => new(ExpectedMotion8VersionString);
    public static Version MinimumMotion8Version => new(MinimumMotion8VersionString);
    /// <summary>
    /// Also true when a rack was found already in bootloader mode, even if every running rack
    /// reports the expected version.
    /// </summary>
    public static bool HasUnexpectedMotion8Version => _UnexpectedMotion8Version || _Motion8BoothloaderFoundCount > 0;
    /// <summary>
    /// Reads false before FindAllLegacy has run, because the list is still null then.
    /// </summary>
    public static bool HasUnexpectedMotion2Version => _Motion2DevicesUpdate == null? false : _Motion2DevicesUpdate.Count > 0;
    public static bool HasUnexpectedMotion2AccCanbVersion => _Motion2AccCanDevicesUpdate == null? false : _Motion2AccCanDevicesUpdate.Count > 0;
    public static bool HasUnexpectedHeater2Version => _Heater2DevicesUpdate == null? false : _Heater2DevicesUpdate.Count > 0;

    public static bool UpdateRequired => HasUnexpectedMotion8Version || HasUnexpectedMotion2Version || HasUnexpectedMotion2AccCanbVersion || HasUnexpectedHeater2Version;

    public static List<string>? UpdateErrors => _UpdateErrors;

    /// <summary>
    /// Rebuilds all three Motion8 lists from a fresh scan and replaces the old lists rather than
    /// merging into them.
    /// </summary>
    public static void FindAllMotion8()
    {
        // Local IDs are handed out in scan order from zero, e.g. three racks get 0, 1 and 2; each
        // call numbers the racks again.
        ushort currentID = 0;

        _UnexpectedMotion8Version = false;
        List<Motion8Device> foundDevices = new();
        List<Motion8Rack> foundRacks = new();
        List<Motion8Rack> updateRequiredRacks = new();
        // Bootloader devices are only counted and logged here and then released;
        // Motion8FindBootloaders opens them again when an update runs.
        List<EsUsbBootLoader> foundBootDevices = EsUsbBootLoader.GetDevices();
        _Motion8BoothloaderFoundCount = foundBootDevices.Count;
        foreach (var device in foundBootDevices)
        {
            Log.Information("M8 Bootloader:, UID: {UID}", device.GetUIDString());
            device.Dispose();
        }

        // The first scan passes true and the rescan after a reset passes false.
        var racks = Motion8Rack.GetDevices(true);

        bool retry = false;
        // Reading Version acts as a probe; a rack that throws is reset, and then the whole scan is
        // repeated once.
        foreach (var rack in racks)
        {
            try
            {
                _ = rack.Version.ToString();
            }
            catch (Exception)
            {
                retry = true;
                rack.Connection.ResetDevice();
            }
        }

        // Dispose releases the racks kept from an earlier call, not the ones just scanned; the
        // sleeps give the reset racks time to come back before and after the rescan.
        if (retry)
        {
            Log.Information("FindAllMotion8 Retry");
            // wait for devices to change state
            Dispose();
            Thread.Sleep(1000);
            racks = Motion8Rack.GetDevices(false);
            Thread.Sleep(1000);
        }

        // There is only one retry, and this loop reads Version again without a try, so an
        // exception here ends the call.
        foreach (var rack in racks)
        {
            // Handlers are attached to every scanned rack, including racks below the minimum that
            // are not stored.
            rack.BobLimitModesChanged += Motion8_BobLimitModesChanged;
            
            rack.SetLocalRackID(currentID++);
            var version = rack.Version;
            Log.Information("M8 Rack: {ID}, UID: {UID}", rack.LocalRackID, rack.UidString);
            Log.Information("M8 Rack: {ID} Version: {Version}", rack.LocalRackID, version);
            // Any difference counts: "0.10.5" and "0.10.3" both differ from "0.10.4", so both
            // racks are queued for update.
            if (version != ExpectedMotion8Version)
            {
                _UnexpectedMotion8Version = true;
                updateRequiredRacks.Add(rack);
                Log.Warning(
                    "M8 Rack: {ID} Version: {Version} is not the expected version: {ExpectedVersion}",
                    rack.LocalRackID, rack.Version, ExpectedMotion8Version);
            }

            // E.g. a rack at 0.10.1 is below 0.10.2, so it is left out of the usable racks and its
            // devices are skipped; it is still queued above, since 0.10.1 differs from 0.10.4.
            if (version < MinimumMotion8Version)
            {
                Log.Warning(
                    "M8 Rack: {ID} Version: {Version} is not the minimum supported version: {MinimumVersion}",
                    rack.LocalRackID, rack.Version, MinimumMotion8Version);
            }
            else
            {
                foundRacks.Add(rack);
                var bobVersions = rack.BobVersions;
                Log.Information("M8 Rack: {ID} BOB Loader Version: {Version}", rack.LocalRackID,
                    bobVersions.Loader);
                Log.Information("M8 Rack: {ID} BOB Main Version: {Version}", rack.LocalRackID,
                    bobVersions.Main);
                Log.Information("M8 Rack: {ID} BOB HW Version: {Version}", rack.LocalRackID,
                    bobVersions.HardwareRevision);
                foundDevices.AddRange(rack.Devices);
                foreach (var map in rack.Mapping)
                {
                    Log.Information(
                        "M8 Rack: {ID}, Channel: {Ch}, Device: {Device}, Axis: {Axis}}",
                        rack.LocalRackID, map.Channel,
                        map.Device, map.Axis);
                }
            }

            // These settings are applied to every rack, whatever its version.
            rack.UpdateInterval = 100;
            rack.UpdateStoredPoints = true;
            rack.Reconnected += Motion8_Reconnected;
        }

        // The old lists are replaced, not disposed; racks from an earlier scan are released only
        // through Dispose.
        _Motion8Racks = foundRacks;
        _Motion8RackRequiresUpdate = updateRequiredRacks;
        _Motion8Devices = foundDevices;

        foreach (var m8 in _Motion8Devices)
        {
            Log.Information("Motion 8 Device {@data}", m8.Settings);
        }
    }

    /// <summary>
    /// Replaces the legacy device lists only for families that need no update, so a pending update
    /// leaves the previous device list (null on the first run) in place.
    /// </summary>
    public static void FindAllLegacy()
    {
        Log.Information("Find all legacy");
        // Search must run first, because the query calls below read its results.
        BasicConnectionSearch.Search();

        _Motion2DevicesUpdate = BasicConnectionSearch.GetMotion2DevicesThatNeedUpdating(MinimumMotion2Version);
        _Heater2DevicesUpdate = BasicConnectionSearch.GetHeater2DevicesThatNeedUpdating(MinimumHeater2Version);
        _Motion2AccCanDevicesUpdate =
            BasicConnectionSearch.GetMotion2DevicesThatAccCanNeedUpdating(new Version(MinimumAccCanVersionString));

        // Motion2 devices are published only when neither the main firmware nor the ACC CAN
        // firmware needs updating.
        if (_Motion2DevicesUpdate.Count == 0 && _Motion2AccCanDevicesUpdate.Count == 0)
        {
            _Motion2Devices = BasicConnectionSearch.Motion2Devices;
            foreach (var m2 in _Motion2Devices)
            {
                // Subscribed so that a change of device type on any Motion2 device recomputes the
                // condenser role.
                m2.SettingChanged += Motion2_SettingChanged;
                Log.Information("M2 Device: {ID}, UID: {UID}", m2.ConnectionName, m2.UID);
                Log.Information("M2 Device: {ID} Version: {Version}", m2.ConnectionName, m2.Version);
                var settings = m2.Settings;
                Log.Information("M2 Device: {@data}", settings);
            }
            RefreshMotion2Condenser();
        }

        if (_Heater2DevicesUpdate.Count == 0)
        {
            _Heater2Devices = BasicConnectionSearch.Heater2Devices;
            foreach (var h2 in _Heater2Devices)
            {
                Log.Information("H2 Device: {ID}, UID: {UID}", h2.ConnectionName, h2.UID);
                Log.Information("H2 Device: {ID} Version: {Version}", h2.ConnectionName, h2.Version);
            }
        }
    }

    /// <summary>
    /// The setting is matched by its name string, so only a change to the setting called DeviceType
    /// triggers a refresh.
    /// </summary>
    private static void Motion2_SettingChanged(object? sender, SettingChangedEventArgs e)
    {
        if (e.Setting.Equals(nameof(DeviceType)))
        {
            RefreshMotion2Condenser();
        }
    }

    /// <summary>
    /// Picks the condenser from the current Motion2 list; with several condensers the last one in
    /// list order wins. When the list is null, both the condenser and the only-condenser flag keep
    /// their old values.
    /// </summary>
    private static void RefreshMotion2Condenser()
    {
        Motion2Device? NewCondeser = null;
        bool Only = true;
        if (_Motion2Devices != null)
        {
            foreach (Motion2Device m2 in _Motion2Devices)
            {
                if (m2.DeviceType == DeviceType.Condenser10x)
                {
                    NewCondeser = m2;
                }
                else
                {
                    Only = false;
                }
            }

            _OnlyCondenser = Only;

            // The change event fires only when the condenser reference itself changes, with a null
            // sender; rescanning to the same object raises nothing.
            if (_Condenser != NewCondeser)
            {
                _Condenser = NewCondeser;
                Motion2GlobalCondenserChanged?.Invoke(null, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Copies the objective change speed from the last slice-scope device in the list to the last
    /// condenser; nothing happens if either device is missing or the read speed is null.
    /// </summary>
    public static void CopyMotion2SliceScopeObjectiveSettingsToCondenser()
    {
        Motion2Device? SliceScopeDevice = null;
        Motion2Device? CondenserDevice = null;
        
        if (_Motion2Devices != null)
        {
            foreach (Motion2Device m2 in _Motion2Devices)
            {
                if (m2.DeviceType.IsSliceScope())
                {
                    SliceScopeDevice = m2;
                }
            }
            foreach (Motion2Device m2 in _Motion2Devices)
            {
                if (m2.DeviceType == DeviceType.Condenser10x)
                {
                    CondenserDevice = m2;
                }
            }
        }

        if (SliceScopeDevice != null && CondenserDevice != null)
        {
            var objSpeed = SliceScopeDevice.Interface.GetObjectiveChangeSpeed();
            if (objSpeed != null)
            {
                CondenserDevice.Interface.SetObjectiveChangeSpeed((double)objSpeed);
            }
        }
    }

    private static void Motion8_Reconnected(object sender, EventArgs e)
    {
        if (sender is Motion8Rack rack)
        {
            Log.Information("GB M8 Rack: {ID} Reconnected", rack.LocalRackID);
        }
    }

    /// <summary>
    /// Logs one line per channel, using the array index as the channel number.
    /// </summary>
    private static void Motion8_BobLimitModesChanged(object sender, BobLimitModeChangedEventArgs e)
    {
        if (sender is Motion8Rack rack)
        {
            for (int i = 0; i < e.BobLimitModes.Length; i++)
                Log.Information(
                    "M8 Rack: {ID}, Channel: {Channel}, Limit Mode: {Mode}", 
                    rack.LocalRackID, i, e.BobLimitModes[i]);
        }
    }

    /// <summary>
    /// Releases only the Motion8 racks; Motion2 and Heater2 devices and the rack update list are
    /// not touched. The lists are cleared in place, so HasFoundMotion8 reads false afterwards.
    /// </summary>
    public static void Dispose()
    {
        Log.Information("Global Devices Dispose");

        if (_Motion8Racks != null)
        {
            foreach (var rack in _Motion8Racks)
            {
                Log.Information("M8 Rack Dispose: {ID}, UID: {UID}", rack.LocalRackID, rack.UidString);
                rack.Dispose();
            }

            _Motion8Racks.Clear();

            // Devices are cleared only when the rack list exists, because they are reached through
            // the racks just disposed.
            _Motion8Devices?.Clear();
        }
    }

    /// <summary>
    /// All update events are raised from the background task with a null sender.
    /// </summary>
    public static event EventHandler<EventArgs>? UpdateFindingLoaders;
    public static event EventHandler<EventArgs>? UpdateStarted;
    public static event EventHandler<ProgressEventArgs>? ProgressChanged;
    public static event EventHandler<ProgressEventArgs>? FinalisingProgressChanged;
    public static event EventHandler<EventArgs>? FinalisingUpdate;
    public static event EventHandler<EventArgs>? UpdateComplete;

    public static void StartUpdate()
    {
        // This flag is cleared only when an update fails, so otherwise only the first call in the
        // process starts an update and later calls do nothing.
        if (_UpdateStarted == false)
        {
            _UpdateStarted = true;
            // The ACC CAN and Motion2 passes both finish before DisposeMotion2Update resets the
            // Motion2 ports. FindAllLegacy runs last so that the update lists and device lists
            // reflect the new firmware.
            Task.Run(() =>
            {
                Log.Information("Global Devices Start Update");
                // Fixed once at the start as a device count, e.g. 2 racks plus 1 Motion2 board
                // gives 3, and later progress sums are divided by 3.
                _TotalProgress = NumberOfMotion8ToUpdate() + NumberOfMotion2ToUpdate() + NumberOfMotion2AccCanToUpdate() + NumberOfHeater2ToUpdate();
                Motion2AccCanUpdate();
                Motion2Update();
                DisposeMotion2Update();
                Heater2Update();
                DisposeHeater2Update();
                Motion8Update();
                FindAllLegacy();
                UpdateComplete?.Invoke(null, EventArgs.Empty);
            }).ContinueWith(t =>
            {
                // A fault anywhere in the chain stops the remaining steps. Its base message is
                // appended to the errors, the started flag is cleared so StartUpdate can run
                // again, and UpdateComplete is still raised. On success, UpdateComplete is raised
                // inside the task instead.
                if (t.Exception != null)
                {
                    Log.Error(t.Exception, "Global Devices Update failed");
                    _UpdateErrors ??= new List<string>();
                    _UpdateErrors.Add(t.Exception.GetBaseException().Message);
                    _UpdateStarted = false;
                    UpdateComplete?.Invoke(null, EventArgs.Empty);
                }
            });
        }
    }
    
    /// <summary>
    /// Erases and programs every Motion8 device reachable in bootloader mode, restarts them,
    /// rescans, and then reports the boards' own copy progress as a finalising phase.
    /// </summary>
    private static void Motion8Update()
    {
        if (HasUnexpectedMotion8Version == false)
        {
            // nothing to do
            return;
        }
        // The firmware is an embedded resource; if it is missing, the method returns without
        // logging or recording an error.
        Stream? stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Obvavia.LinLab3.Motion8.hex");
        if (stream != null)
        {
            using (stream)
            {
                var hex = new HexFile(stream);
                // The logged CRC can be compared with the flash CRCs that LogBootloaders logs
                // before programming and that are logged after it.
                Log.Information("Global Devices M8 Hex File CRC: 0x{CRC:X8}", hex.ExpectedCRC(0x60000));

                Log.Information("Global Devices Loaded Motion 8 code");

                UpdateFindingLoaders?.Invoke(null, EventArgs.Empty);
                // && binds tighter than ||, so this reads as "some rack is queued, or a bootloader
                // was already present".
                if (Motion8RackRequiresUpdate != null && Motion8RackRequiresUpdate.Length > 0 || _Motion8BoothloaderFoundCount > 0)
                {
                    // device - bootloader
                    // Foreach device enter bootloader
                    // dispose devices
                    // wait

                    int expectedBootloaderCount = _Motion8BoothloaderFoundCount;
                    // The queue is non-null after any FindAllMotion8 call, so this branch runs
                    // even when it is empty. E.g. 1 device already in bootloader plus 2 queued
                    // racks gives an expected count of 3.
                    if (Motion8RackRequiresUpdate != null)
                    {
                        expectedBootloaderCount += Motion8RackRequiresUpdate.Length;
                        // The switch already disposes the racks, so the Dispose that follows finds
                        // an empty list; the sleep lets the devices reattach in bootloader mode.
                        Motion8SwitchToBootloader();
                        Dispose();
                        Thread.Sleep(1000);
                    }

                    // find devices in bootloader
                    if (Motion8FindBootloaders(expectedBootloaderCount) == false)
                    {
                        // A shortfall replaces any earlier errors with this one, but programming
                        // still goes ahead on whatever bootloaders were found.
                        Log.Error("Global Devices Not all bootloaders found!!!");
                        _UpdateErrors = new List<string>();
                        _UpdateErrors.Add("Not all motion 8 bootloaders found");
                    }

                    // Non-null after Motion8FindBootloaders, which always assigns the list at
                    // least once.
                    if (_Bootloaders != null)
                    {
                        LogBootloaders();
                        UpdateStarted?.Invoke(null, EventArgs.Empty);
                        // Each device is erased, programmed and read back for its CRC. The finally
                        // block unsubscribes, exits boot and disposes the device even when a step
                        // throws; the exception then skips the remaining devices and ends the
                        // task.
                        foreach (var device in _Bootloaders)
                        {
                            try
                            {
                                device.ProgressChanged += Boot_ProgressChanged;
                                device.Erase();
                                device.ProgramHexFile(hex, 0x420000);
                                var crc = device.GetFlashCRC();
                                if (crc != null)
                                {
                                    Log.Information("Global Devices Bootloader New Flash CRC: 0x{CRC:X8}",
                                        crc);
                                }
                                else
                                {
                                    Log.Information("Global Devices Bootloader No New Flash CRC}");
                                }
                            }
                            finally
                            {
                                device.ProgressChanged -= Boot_ProgressChanged;
                                device.ExitBoot();
                                device.Dispose();
                            }
                        }
                    }
                    // A fixed wait for the devices to restart into their new firmware before the
                    // rescan.
                    Thread.Sleep(5000);
                    
                    FinalisingUpdate?.Invoke(null, EventArgs.Empty);
                    
                    // find M8 devices
                    FindAllMotion8();

                    // FindAllMotion8 has just run, so this is non-null; it can still be empty if
                    // no rack came back.
                    if (Motion8Racks != null)
                    {
                        // find how many bytes are being written
                        uint total = 0;
                        // Sums the bytes to copy across racks in the loaded-copy or error states;
                        // racks in any other state add nothing.
                        foreach (var rck in Motion8Racks)
                        {
                            var info = rck.GetBobUpdateInfo();

                            var state = info.State;
                            if (state is BobStartupState.UartLoadedCopy or BobStartupState.SpiLoadedCopy
                                or BobStartupState.Error0 or BobStartupState.Error1 or BobStartupState.Error2 or
                                BobStartupState.Error3)
                            {
                                total += info.Total;
                            }
                        }

                        // When no rack is copying, the finalising phase is skipped and no
                        // finalising progress is sent.
                        if (total != 0)
                        {
                            bool busy = true;
                            // Polls every 500 ms, with no upper bound, until no rack is left in a
                            // copy or error state.
                            while (busy)
                            {
                                bool isFinished = true;
                                uint remaining = 0;

                                foreach (var rck in Motion8Racks)
                                {
                                    var info = rck.GetBobUpdateInfo();
                                    var state = info.State;

                                    if (state is BobStartupState.UartLoadedCopy or BobStartupState.SpiLoadedCopy
                                        or BobStartupState.Error0 or BobStartupState.Error1 or BobStartupState.Error2
                                        or BobStartupState.Error3)
                                    {
                                        remaining += info.Remaining;

                                        isFinished = false;
                                    }
                                }

                                if (isFinished)
                                {
                                    busy = false;
                                }
                                else
                                {
                                    // Copying fills the first 80%: e.g. total 1000 and remaining
                                    // 250 gives 750 / 1000 × 0.8 = 0.6.
                                    FinalisingProgressChanged?.Invoke(null,
                                        new ProgressEventArgs((double)(total - remaining) / total * 0.8));
                                    Thread.Sleep(500);
                                }
                            }
                            
                            // wait for devices to reboot
                            // send progress for last 20%
                            for (int i = 0; i < 10; i++)
                            {
                                // Ten 500 ms steps give the devices 5 s to restart, reporting
                                // 0.80, 0.82 up to 0.98; 1.0 is never sent from here.
                                Thread.Sleep(500);
                                FinalisingProgressChanged?.Invoke(null, new ProgressEventArgs(0.8 + (i * 0.02)));
                            }
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Flashes each Motion2 board queued by FindAllLegacy. A per-device failure is only logged and
    /// does not stop the loop, nor is it added to UpdateErrors.
    /// </summary>
    private static void Motion2Update()
    {
        Log.Information("Updating motion 2 devices");
        // Null means no search has run; an empty list still loads the resource and creates an
        // empty updater list.
        if (_Motion2DevicesUpdate == null)
        {
            Log.Information("No motion 2 devices to update");
            return;
        }
        Log.Information("{count} motion 2 devices to update", _Motion2DevicesUpdate.Count);
        Stream? stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Obvavia.LinLab3.MotionII.hex");
        if (stream != null)
        {
            // A new list replaces any from an earlier run, so progress sums only count this run's
            // updaters.
            _Motion2Updaters = new List<UpdateSTM32>();
            using (stream)
            {
                if (_Motion2DevicesUpdate.Count > 0)
                {
                    // UpdateStarted fires only when at least one board is queued.
                    UpdateStarted?.Invoke(null, EventArgs.Empty);
                }

                var hex = new HexFile(stream);

                foreach (var device in _Motion2DevicesUpdate)
                {
                    var updater = new UpdateSTM32();
                    _Motion2Updaters.Add(updater);
                    updater.ProgressChanged += Boot_ProgressChanged;
                    updater.StartUpdate(device, hex, ProgramSettings.Obvavia());
                    if (updater.Error != null)
                    {
                        Log.Information("STM32 Update Error: {error} Extra: {extra}", updater.Error.Message,
                            updater.Error.Extra);
                    }

                    updater.ProgressChanged -= Boot_ProgressChanged;
                    ((IDisposable)device).Dispose();
                }
            }
        }
        else
        {
            Log.Information("Cannot load motion 2 update file");
        }
    }
    
    /// <summary>
    /// Works the same way as Motion2Update, for the queued heater boards and using the heater
    /// firmware resource.
    /// </summary>
    private static void Heater2Update()
    {
        Log.Information("Updating heater 2 devices");
        if (_Heater2DevicesUpdate == null)
        {
            Log.Information("No heater 2 devices to update");
            return;
        }
        Log.Information("{count} heater 2 devices to update", _Heater2DevicesUpdate.Count);
        Stream? stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Obvavia.LinLab3.HeaterII.hex");
        if (stream != null)
        {
            // Replaced per run for the same reason as the Motion2 updater list, so the progress
            // sum only covers this run.
            _Heater2Updaters = new List<UpdateSTM32>();
            using (stream)
            {
                if (_Heater2DevicesUpdate.Count > 0)
                {
                    UpdateStarted?.Invoke(null, EventArgs.Empty);
                }

                var hex = new HexFile(stream);

                foreach (var device in _Heater2DevicesUpdate)
                {
                    var updater = new UpdateSTM32();
                    _Heater2Updaters.Add(updater);
                    updater.ProgressChanged += Boot_ProgressChanged;
                    updater.StartUpdate(device, hex, ProgramSettings.Obvavia());
                    if (updater.Error != null)
                    {
                        Log.Information("STM32 Update Error: {error} Extra: {extra}", updater.Error.Message,
                            updater.Error.Extra);
                    }

                    updater.ProgressChanged -= Boot_ProgressChanged;
                    ((IDisposable)device).Dispose();
                }
            }
        }
        else
        {
            Log.Information("Cannot load motion 2 update file");
        }
    }
    
    /// <summary>
    /// Flashes the ACC CAN firmware on each queued Motion2 board. These connections are left open
    /// here; DisposeMotion2Update closes and disposes them.
    /// </summary>
    private static void Motion2AccCanUpdate()
    {
        Log.Information("Updating ACC CAN devices");
        if (_Motion2AccCanDevicesUpdate == null)
        {
            Log.Information("No ACC CAN devices to update");
            return;
        }
        Log.Information("{count} ACC CAN devices to update", _Motion2AccCanDevicesUpdate.Count);
        Stream? stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Obvavia.LinLab3.AccCan.hex");
        if (stream != null)
        {
            // Kept so that Boot_ProgressChanged can include these updaters in the progress sum.
            _Motion2AccCanUpdaters = new List<UpdateAccCan>();
            using (stream)
            {
                if (_Motion2AccCanDevicesUpdate.Count > 0)
                {
                    UpdateStarted?.Invoke(null, EventArgs.Empty);
                }

                var hex = new HexFile(stream);

                foreach (var device in _Motion2AccCanDevicesUpdate)
                {
                    var updater = new UpdateAccCan();
                    _Motion2AccCanUpdaters.Add(updater);
                    updater.ProgressChanged += Boot_ProgressChanged;
                    updater.StartUpdate(device, hex);
                    if (updater.Error != null)
                    {
                        Log.Information("AccCan Update Error: {error} Extra: {extra}", updater.Error.Message, updater.Error.Extra);
                    }

                    updater.ProgressChanged -= Boot_ProgressChanged;
                }
            }
        }
        else
        {
            Log.Information("Cannot load AccCan update file");
        }
    }
    
    // motion 2 state is an issue for user app without this.
    private static void DisposeMotion2Update()
    {
        // After FindAllLegacy both lists are non-null, even when empty, so the port reset runs on
        // every update once a search has happened.
        bool didPPLRESET = false;
        Log.Information("Resetting motion 2 states");
        if (_Motion2AccCanDevicesUpdate != null || _Motion2DevicesUpdate != null)
        {
            Thread.Sleep(3000); // give time for ports to attach up otherwise ACC CAN devices do not get in correct state.
            var Ports = BasicConnectionSearch.Motion2Ports;
            // The commands go to every Motion2 port the search found, not only the updated ones.
            // Every port gets the first command before any port is sent the reset.
            foreach (var port in Ports)
            {
                port.TryOpen();
                port.SendLine("PPLVER 0");
            }
            foreach (var port in Ports)
            {
                port.SendLine("PPLRESET");
            }
            didPPLRESET = true;
        }

        // Closes and releases the updated Motion2 connections, so the rescan in StartUpdate opens
        // them again.
        if (_Motion2DevicesUpdate != null)
        {
            foreach (var device in _Motion2DevicesUpdate)
            {
                Log.Information("M2 dispose {port}", device.ConnectionName);
                device.Close();
                ((IDisposable)device).Dispose();
            }
        }
            
        if (_Motion2AccCanDevicesUpdate != null)
        {
            foreach (var device in _Motion2AccCanDevicesUpdate)
            {
                Log.Information("M2 ACC CAN dispose {port}", device.ConnectionName);
                device.Close();
                ((IDisposable)device).Dispose();
            }
        }
        
        // Runs only when the reset commands were sent above.
        if (didPPLRESET)
        {
            // allow reattach to complete with busy boards
            Thread.Sleep(3000);
        }
    }
    
    private static void DisposeHeater2Update()
    {
        bool didPPLRESET = false;
        Log.Information("Resetting heater 2 states");

        // Closes and releases each heater connection that was queued for update, so the rescan
        // opens it again.
        if (_Heater2DevicesUpdate != null)
        {
            foreach (var device in _Heater2DevicesUpdate)
            {
                Log.Information("H2 dispose {port}", device.ConnectionName);
                device.Close();
                ((IDisposable)device).Dispose();
            }
        }
        
        if (didPPLRESET)
        {
            // allow reattach to complete with busy boards
            Thread.Sleep(3000);
        }
    }

    /// <summary>
    /// Ignores its arguments and sums the Progress of every bootloader and updater kept from the
    /// current run, then divides by the device total. E.g. two finished boards at 1.0 and one at
    /// 0.5, with a total of 3, report 2.5 / 3 ≈ 0.83.
    /// </summary>
    private static void Boot_ProgressChanged(object? sender, ProgressEventArgs e)
    {
        double rawProgress = 0.0;
        if (_Bootloaders != null)
        {
            foreach (var device in _Bootloaders)
            {
                rawProgress += device.Progress;
            }
        }

        if (_Motion2Updaters != null)
        {
            foreach (var device in _Motion2Updaters)
            {
                rawProgress += device.Progress;
            }
        }
        
        if (_Motion2AccCanUpdaters != null)
        {
            foreach (var device in _Motion2AccCanUpdaters)
            {
                rawProgress += device.Progress;
            }
        }
        
        if (_Heater2Updaters != null)
        {
            foreach (var device in _Heater2Updaters)
            {
                rawProgress += device.Progress;
            }
        }

        _CurrentProgress = rawProgress;
        
        ProgressChanged?.Invoke(null, new ProgressEventArgs(_CurrentProgress / _TotalProgress));
        
    }

    /// <summary>
    /// Logs the bootloader version, UID and current flash CRC of each device before it is
    /// programmed; a null reply is logged as absent rather than skipped.
    /// </summary>
    private static void LogBootloaders()
    {
        if (_Bootloaders != null)
        {
            foreach (var device in _Bootloaders)
            {
                var version = device.GetVersion();
                if (version != null)
                {
                    Log.Information("Global Devices Bootloader Found. Version {Major}.{Minor}.{Build}",
                        version.Major, version.Minor, version.Build);
                }
                else
                {
                    Log.Information("Global Devices Bootloader Found. No Version reported");
                }

                var uid = device.GetUIDString();
                if (uid != null)
                {
                    Log.Information("Global Devices Bootloader UID: {UID}", uid);
                }
                else
                {
                    Log.Information("Global Devices Bootloader No UID");
                }

                var crc = device.GetFlashCRC();
                if (crc != null)
                {
                    Log.Information("Global Devices Bootloader Current Flash CRC: 0x{CRC:X8}",
                        crc);
                }
                else
                {
                    Log.Information("Global Devices Bootloader No Current Flash CRC}");
                }
            }
        }
    }

    /// <summary>
    /// Sends each queued rack into bootloader mode with 1 s between racks, then releases the stored
    /// racks.
    /// </summary>
    private static void Motion8SwitchToBootloader()
    {
        if (Motion8RackRequiresUpdate != null)
        {
            // rack - bootloader
            foreach (var rck in Motion8RackRequiresUpdate)
            {
                Log.Information("Global Devices Enter Boot M8 Rack: {ID}", rck.LocalRackID);
                rck.Bootloader();
                Thread.Sleep(1000);
            }
            Dispose();
        }
    }

    /// <summary>
    /// Waits for the expected number of bootloader devices, then opens them. The first phase polls
    /// the USB device count for the two fixed id values once a second for up to 30 s. The second
    /// phase makes up to five attempts, each after a 5 s wait.
    /// </summary>
    private static bool Motion8FindBootloaders(int expectedCount)
    {
        // Cleared first so that handles from an earlier run are not reused if the search fails.
        _Bootloaders = null;
        // wait for devices to change state and reattach to find port for bootloader
        Log.Information("Global Devices Wait for Bootloaders");
        for (int j = 0; j < 30; j++)
        {
            if (EsDevice.GetDeviceCount((ushort)13714, (ushort)33778) >= expectedCount)
            {
                break;
            }

            Thread.Sleep(1000);
        }

        Log.Information("Global Devices Bootloader count: {0}",
            EsDevice.GetDeviceCount((ushort)13714, (ushort)33778));
        for (int i = 0; i < 5; i++)
        {
            Log.Information("Global Devices Searching for M8 bootloaders attempt:{ATTEMPT}", i);
            Thread.Sleep(5000);
            _Bootloaders = EsUsbBootLoader.GetDevices();
            // The fifth attempt is kept whatever it finds; earlier short attempts are released
            // before retrying. E.g. expecting 3 and finding 2 every time keeps the last 2 and
            // returns false.
            if (_Bootloaders.Count >= expectedCount || i == 4)
            {
                break;
            }

            foreach (var device in _Bootloaders)
            {
                device.Dispose();
            }
        }

        if (_Bootloaders == null)
        {
            return false;
        }
        else
        {
            return _Bootloaders.Count >= expectedCount;
        }
    }
    
    private static int NumberOfMotion8ToUpdate()
    {
        // Devices already in bootloader mode plus queued racks, e.g. 1 + 2 = 3; this is the same
        // count Motion8Update expects to find.
        int Total = _Motion8BoothloaderFoundCount;
        if (Motion8RackRequiresUpdate != null)
        {
            Total += Motion8RackRequiresUpdate.Length;
        }
        return Total;
    }
    
    private static int NumberOfMotion2ToUpdate()
    {
        // Each count reads 0 before FindAllLegacy has run, because its list is still null.
        int Total = 0;
        if (_Motion2DevicesUpdate != null)
        {
            Total += _Motion2DevicesUpdate.Count;
        }
        return Total;
    }

    private static int NumberOfMotion2AccCanToUpdate()
    {
        int Total = 0;
        if (_Motion2AccCanDevicesUpdate != null)
        {
            Total += _Motion2AccCanDevicesUpdate.Count;
        }
        return Total;
    }

    private static int NumberOfHeater2ToUpdate()
    {
        int Total = 0;
        if (_Heater2DevicesUpdate != null)
        {
            Total += _Heater2DevicesUpdate.Count;
        }
        return Total;
    }
}
