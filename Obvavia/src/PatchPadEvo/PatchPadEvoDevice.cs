/*
 * Wraps one PatchPad Evo connection as an observable device object. The constructor reads the
 * identity, version and magnet data once through PatchPadEvoInterface, then a 250 ms timer polls
 * the wheel and button state and reports connection changes. Settings are loaded from the device
 * lazily and cached in _Settings. The property setters compare against that cache, push each
 * change to the device, and then raise both SettingChanged and PropertyChanged under the
 * property's name. All device I/O goes through the single _Interface, which the device disposes
 * along with the connection it was given.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Timers;

namespace Obvavia.PatchPadEvo
{
    public class PatchPadEvoDevice : INotifyPropertyChanged
    {
        private const int TEXT_MAX = 40;   // 6 words by 40 characters

        private readonly PatchPadEvoInterface _Interface;
                       
        /// <summary>
        /// _Volatile holds the current wheel info and button states
        /// </summary>
        private PatchPadEvoVolatileInfo _Volatile;

        private readonly System.Timers.Timer _Timer;
        /// <summary>
        /// Read once at construction and never refreshed, so the AGC and Magnitude properties show
        /// start-up values.
        /// </summary>
        private PatchPadEvomagnet_info _MagnetInfo;
        private string _Uid;
        /// <summary>
        /// Starts false, so the first tick that finds the connection alive raises
        /// ConnectionStateChanged with true.
        /// </summary>
        private bool _Connected;

        /// <summary>
        /// Null until Settings or GetPPESettings is first used; the WheelSettings, ThemeLight and
        /// ThemeDark setters do nothing while it is null.
        /// </summary>
        private PatchPadEvoSettings? _Settings;

        /// <summary>
        /// Event that gets thrown after the Update method is called
        /// </summary>
        public event EventHandler<PatchPadEvoVolatileInfoEventArgs> NewVolatileData;
        /// <summary>
        /// Even that is thrown when a setting of the device gets changed
        /// </summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        private string _Version = "0.0.0";
        private string _LoaderVersion = "0.0.0";
        private string _Description = "PatchPad Evo";

        public PatchPadEvoDevice(DeviceConnection connection, bool startTick = false)
        {
            _Interface = new PatchPadEvoInterface(connection);

            // Runs before the timer exists, so every start-up query completes before any tick can
            // hit the connection.
            ReadDataFromDevice();
            _Timer = new System.Timers.Timer
            {
                Interval = 250.0
            };
            _Timer.Elapsed += Update_Timer_Elapsed;

            // set the tick flag
            if (startTick) { _Timer.Start(); }
        } // End ctor (PatchPadEvoDevice)

        public string ConnectionName => _Interface.Connection.ConnectionName;

        public string LoggingDeviceName => ConnectionName;

        public string Version => _Version;

        public string LoaderVersion => _LoaderVersion;

        /// <summary>
        /// String that we can put unique information about this device on
        /// </summary>
        public string Description
        {
            get => _Description;
            set
            {
                // Only a real change reaches the device; setting null updates the cached value and
                // raises the events but sends nothing. The start value is local and is not read
                // from the device.
                if (_Description != value)
                {
                    _Description = value;
                    if (value != null)
                    {
                        _Interface.SetDescription(value);
                    }
                    NotifySettingChanged();
                }
            }
        }
        /// <summary>
        /// The zero fallbacks only matter if ReadDataFromDevice was skipped, because it substitutes
        /// an all-zero PatchPadEvomagnet_info when the device gives no answer.
        /// </summary>
        public ushort AGC_X { get { if (_MagnetInfo != null) return _MagnetInfo.Wheel_AGC_X; else return 0; } }
        public ushort AGC_Y { get { if (_MagnetInfo != null) return _MagnetInfo.Wheel_AGC_Y; else return 0; } }
        public ushort AGC_Z { get { if (_MagnetInfo != null) return _MagnetInfo.Wheel_AGC_Z; else return 0; } }
        public ushort Magnitude_X { get { if (_MagnetInfo != null) return _MagnetInfo.Wheel_Magnitude_X; else return 0; } }
        public ushort Magnitude_Y { get { if (_MagnetInfo != null) return _MagnetInfo.Wheel_Magnitude_Y; else return 0; } }
        public ushort Magnitude_Z { get { if (_MagnetInfo != null) return _MagnetInfo.Wheel_Magnitude_Z; else return 0; } }

        public PatchPadEvoWheelSettings WheelSettings
        {
            get
            {
                if (_Settings != null)
                    return _Settings.WheelSettings;
                else return null;
            }
            set
            {
                // This is reference inequality, so editing the current instance in place and
                // assigning it back sends nothing. That matters because GetWheelSettings hands
                // back one shared instance.
                if ((_Settings != null) && (_Settings.WheelSettings != value))
                {
                    _Settings.WheelSettings = value;
                    if (value != null)
                    {
                        _Interface.SetWheelSettings(value);
                    }
                    NotifySettingChanged();
                }
            }
        }
        public PatchPadEvoTheme ThemeLight
        {
            get
            {
                if (_Settings != null)
                    return _Settings?.ThemeLight;
                else return null;
            }
            set
            {
                if ((_Settings != null) && (_Settings.ThemeLight != value))
                {
                    // A null assignment is turned into the built-in light theme, which is both
                    // cached and sent. The dark setter below does the same with the dark defaults.
                    _Settings.ThemeLight = value ?? new PatchPadEvoTheme(false);
                    _Interface.SetTheme(false, _Settings.ThemeLight);
                    NotifySettingChanged();
                }
            }
        }
        public PatchPadEvoTheme ThemeDark
        {
            get
            {
                if(_Settings != null)
                    return _Settings?.ThemeDark;
                else return null;
            }
            set
            {
                if ((_Settings != null) && (_Settings.ThemeDark != value))
                {                    
                    _Settings.ThemeDark = value ?? new PatchPadEvoTheme(true);
                    _Interface.SetTheme(true, _Settings.ThemeDark);
                    NotifySettingChanged();
                }
            }
        }
        /// <summary>
        /// Sends SAVE; the cached _Settings themes are not touched.
        /// </summary>
        public void TheemeSave()
        {
            _Interface.SaveThemes();
        }
        public void TheemeDefaults()
        {
            // Sends DEFAULT, but the cached themes keep their old values until GetPPESettings or a
            // null Settings assignment forces a re-read.
            _Interface.SetThemesToDefault();
        }

        public PatchPadEvoInterface Interface => _Interface;

        public PatchPadEvoVolatileInfo VolatileInfo => _Volatile;

        public string UID => _Uid;
        public void UpDate()
        {
            // Passes through to SetProgMode, which sends PROG whatever the flag.
            Interface.SetProgMode(true);
        }

        /// <summary>
        /// Counts ticks whose poll or NewVolatileData handler threw; nothing in this class resets
        /// it.
        /// </summary>
        internal int TickErrorCount { get; set; }

        /// <summary>
        /// Starts the tick event if it has not already started 
        /// </summary>
        public void StartTick()
        {
            if (!_Timer.Enabled)
                _Timer.Start();
        }


        public void Dispose()
        {
            // Stopping before disposing keeps a pending Elapsed from starting another poll.
            // _Interface.Dispose then disposes the DeviceConnection passed to the constructor, so
            // the caller must not reuse it.
            _Timer.Stop();
            _Timer.Dispose();
            _Interface.Dispose();
        }



        /// <summary>
        /// timer event for updating the DRO/Wheel position info 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Update_Timer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer auto-restarts by default and fires on pool threads. Stopping it here keeps
            // a slow device round-trip from overlapping the next tick; it is restarted at the end.
            _Timer.Stop();

            try
            {
                // All handlers run on the timer's thread, so UI listeners must marshal to their
                // own thread.
                _Volatile = _Interface.GetVolatileInfo();

                if (_Volatile != null)
                {
                    NewVolatileData?.Invoke(this, new PatchPadEvoVolatileInfoEventArgs(_Volatile));
                }
            }
            catch (Exception)
            {
                // Swallowing the error keeps polling alive; the connection state below is still
                // evaluated.
                TickErrorCount++;
            }

            // The link is judged by the connection's timeout count alone. For example, a count of
            // 4 counts as connected and 5 as disconnected.
            var connected = _Interface.Connection.TimeoutCount < 5;

            // The event fires only on a transition, not on every tick.
            if (connected != _Connected)
            {
                _Connected = connected;
                ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(_Connected));
            } // End if

            _Timer.Start();
        } // End Update_Timer_Elapsed

        private void ReadDataFromDevice()
        {
            
            if (Interface != null)
                _Uid = Interface.GetUID();
            if (Interface != null)
                _Version = Interface.GetVersion() ?? "0.0.0";
            if (Interface != null)
                _LoaderVersion = Interface.GetloaderVersion() ?? "0.0.0";
            if(Interface != null)
                _MagnetInfo = Interface.GetMagnetInfo() ?? new PatchPadEvomagnet_info();
            if (Interface != null)
                _Volatile = Interface.GetVolatileInfo();
        } // End ReadDataFromDevice

        /// <summary>
        /// Get/Set settings object
        /// </summary>
        public PatchPadEvoSettings Settings
        {
            get
            {
                if (_Settings == null)
                {
                    // The first read costs five device queries: WHEELS plus THEME and THEME1 for
                    // each of light and dark.
                    _Settings = GetPPESettings();
                }
                return _Settings;
            }
            set
            {
                // Each non-null part is pushed on its own. A null part is stored as null without
                // touching the device, and the change events fire even when nothing differs.
                if (value != null)
                {
                    if (value.Description != null)
                    {
                        _Interface.SetDescription(value.Description);
                    }
                    if (value.WheelSettings != null)
                    {
                        _Interface.SetWheelSettings(value.WheelSettings);
                    }
                    if (value.ThemeLight != null)
                    {
                        _Interface.SetTheme(false, value.ThemeLight);
                    }
                    if (value.ThemeDark != null)
                    {
                        _Interface.SetTheme(true, value.ThemeDark);
                    }
                }
                // Assigning null clears the cache, so the next get reloads from the device.
                _Settings = value;
                NotifySettingChanged();
            } // End set
        } // End _Settings

        public PatchPadEvoSettings GetPPESettings()
        {
            // Description is left null because it is not queried here, unlike the separate
            // Description property.
            PatchPadEvoSettings settings = new PatchPadEvoSettings
            {
                WheelSettings = _Interface.GetWheelSettings(),
                ThemeLight = _Interface.GetTheme(false),
                ThemeDark = _Interface.GetTheme(true)
            };
            // Overwrites any cached settings, so unsaved local edits held only in _Settings are
            // replaced by what the device reports.
            _Settings = settings;
            return settings;
        }

        /// <summary>
        /// Fires off stting chagned events 
        /// </summary>
        /// <param name="setting"></param>
        private void NotifySettingChanged([CallerMemberName] string? setting = null)
        {
            // CallerMemberName supplies the calling property's name; for example, the ThemeDark
            // setter raises both events with "ThemeDark".
            if (setting is not null)
            {
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(setting));
                OnPropertyChanged(setting);
            } // End if
        } // End NotifySettingChanged

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

    }
}
