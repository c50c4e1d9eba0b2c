using Obvavia.Motion2;
using Obvavia.Motion8;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;

namespace Obvavia.LinLab3
{
    /// <summary>
    /// An object for tracking and controlling follow master and follow following devices
    /// </summary>
    public static class FollowController
    {
        /// <summary>
        /// Devices connected to this server instance
        /// </summary>
        private static List<IFollow>? _Devices;

        /// <summary>
        /// The device that us the master (if any)
        /// </summary>
        private static IFollow? _Master;

        /// <summary>
        /// Timer for tracking master stage position and initiating follow pos commands
        /// </summary>
        private static System.Timers.Timer? _Timer;

        /// <summary>
        /// Lock object for preventing multiple move commands getting sent to followers
        /// </summary>
        private static object? _Lock;

        /// <summary>
        /// The last known position of the master device
        /// </summary>
        private static Xyz<int>? _LastMasterPosition;

        /// <summary>
        /// Whether zero should be automatically sent to other devices when following is enabled
        /// </summary>
        private static bool _AutoZero;

        /// <summary>
        /// Property for getting the list of devices known to this server instance
        /// </summary>
        public static List<IFollow>? Devices
        {
            get { return _Devices; }
        }

        /// <summary>
        /// Property for getting the master device if it is known
        /// </summary>
        public static IFollow? Master
        {
            get { return _Master; }
        }

        /// <summary>
        /// Initializes the follow system
        /// </summary>
        public static void Initialize()
        {
            // Every call to Initialize resets AutoZero to true, overriding any earlier setting.
            AutoZero = true;

            // Devices are collected and subscribed only once; later calls skip this block, so
            // devices added to the global lists afterwards are never tracked or given event
            // handlers.
            if (_Devices == null)
            {
                _Devices = new List<IFollow>();

                if (GlobalDevices.Motion8Devices != null)
                {
                    foreach (Motion8Device d in GlobalDevices.Motion8Devices)
                    {
                        _Devices.Add(d);
                        // Every device starts as a non-master; FindMaster below then promotes at
                        // most one.
                        d.FollowMaster = false;
                        d.SettingChanged += M8_SettingChanged;
                        d.AboutToEnableFollow += AboutToEnableFollow;
                    }
                }

                if (GlobalDevices.Motion2Devices != null)
                {
                    foreach (Motion2Device d in GlobalDevices.Motion2Devices)
                    {
                        _Devices.Add(d);
                        d.FollowMaster = false;
                        d.SettingChanged += M2_SettingChanged;
                        d.AboutToEnableFollow += AboutToEnableFollow;
                    }
                }
            }

            // Runs on every Initialize call, even when the device list already exists, so the
            // master is re-chosen from the current device types.
            FindMaster();

            if (_Timer == null)
            {
                // Polls the master every 250 ms. Elapsed fires on a thread-pool thread, so ticks
                // can overlap; the lock in Timer_Elapsed handles that.
                _Timer = new System.Timers.Timer() { Interval = 250 };
                _Timer.Elapsed += Timer_Elapsed;
                _Timer.Start();
            }

            // The lock is created after the timer starts. Until it exists, Timer_Elapsed skips its
            // work because it checks _Lock for null.
            if (_Lock == null)
                _Lock = new object();
        }

        /// <summary>
        /// Called when a device is about to enable its follow function
        /// </summary>
        /// <param name="sender">The object that sent the event</param>
        /// <param name="e">The arguments sent with the event</param>
        private static void AboutToEnableFollow(object? sender, EventArgs e)
        {
            IFollow? device = sender as IFollow;
            // Zeroing happens only when a master is known and AutoZero is on. The follower is
            // zeroed against the master's current follow position.
            IFollow? master = _Master;
            if (device != null && master != null && _AutoZero == true)
            {
                Serilog.Log.Information("FollowController  AutoZero: Device {Device}", device.LoggingDeviceName);

                device.FollowZero(master.GetFollowPosition());
            }
        }

        /// <summary>
        /// Property for set or getting if zero should be automatically sent to other devices when following is enabled
        /// </summary>
        public static bool AutoZero
        {
            get { return _AutoZero; }
            set { _AutoZero = value; }
        }

        /// <summary>
        /// Called when a Motion8Device setting is changed
        /// </summary>
        /// <param name="sender">The object that sent the event</param>
        /// <param name="e">The arguments sent with the event</param>
        private static void M8_SettingChanged(object? sender, SettingChangedEventArgs e)
        {
            // If the device type has changed then attempt to find the master
            if (e.Setting.Equals("DeviceType"))
                FindMaster();
        }

        /// <summary>
        /// Called when a Motion2Device setting is changed
        /// </summary>
        /// <param name="sender">The object that sent the event</param>
        /// <param name="e">The arguments sent with the event</param>
        private static void M2_SettingChanged(object? sender, SettingChangedEventArgs e)
        {
            // If the device type has changed then attempt to find the master
            if (e.Setting.Equals("DeviceType"))
                FindMaster();
        }

        /// <summary>
        /// Attempts to locate the master device
        /// </summary>
        public static void FindMaster()
        {
            // Look for a motion 8 stage. Reset them all to not be follow master
            // then find the first one that is a stage and use it as the master
            // Reset all the other devices to not be follow master
            if (GlobalDevices.Motion2Devices != null)
                foreach (Motion2Device d in GlobalDevices.Motion2Devices)
                    d.FollowMaster = false;

            if (GlobalDevices.Motion8Devices != null)
            {
                // Every Motion8 device is cleared first, so at most one keeps FollowMaster set
                // after the search.
                foreach (Motion8Device d in GlobalDevices.Motion8Devices)
                    d.FollowMaster = false;

                // The first stage in list order wins. Motion8 stages take priority over Motion2
                // stages, because finding one returns before the Motion2 lists are searched.
                foreach (Motion8Device d in GlobalDevices.Motion8Devices)
                {
                    if (d.DeviceType.IsStage())
                    {
                        _Master = d;
                        _Master.FollowMaster = true;
                        // The new master's follow offset is set at the moment it is chosen.
                        _Master.SetFollowOffset();
                        return;
                    }
                }
            }

            // If we are not able to find a stage device then look for a motion 2 stage
            // and use the first one that is a stage as the master (all were reset above)
            if (GlobalDevices.Motion2Devices != null)
            {
                foreach (Motion2Device d in GlobalDevices.Motion2Devices)
                {
                    // Motion2 devices with no device type are skipped and can never become master.
                    if (d.DeviceType != null)
                        if (d.DeviceType!.Value.IsStage())
                        {
                            _Master = d;
                            _Master.FollowMaster = true;
                            _Master.SetFollowOffset();
                            return;
                        }
                }
            }

            _Master = null;
        }

        /// <summary>
        /// Sends follow pos move commands to all of the follower devices
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">Arguments sent with the event</param>
        private static void Timer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            IFollow? master = _Master;
            // Only attempt a move if we can get the lock 
            if (_Lock != null && master != null && Monitor.TryEnter(_Lock))
                try
                {
                    // Get the grid position and compare it to the last position we looked at
                    Xyz<int> masterPosition = master.GetFollowPosition();

                    // If the position has not changed then skip sending a new command
                    if (!masterPosition.Equals(_LastMasterPosition))
                    {
                        // The position is recorded before the moves are sent, so if a FollowMove
                        // throws, the same position is not sent again on later ticks.
                        _LastMasterPosition = masterPosition;

                        // Loop through the follower devices
                        if (_Devices != null)
                        {
                            // Followers are the devices whose FollowMaster is false. Since it is
                            // checked on every tick, a change of master takes effect on the next
                            // poll.
                            foreach (IFollow d in _Devices)
                            {
                                // if device is not the master then attempt a move
                                if (!d.FollowMaster)
                                    d.FollowMove(masterPosition);
                            }
                        }
                    }
                }
                finally
                {
                    // Exit runs only when TryEnter succeeded, because the whole try/finally sits
                    // inside that if.
                    Monitor.Exit(_Lock);
                }
        }
    }
}
