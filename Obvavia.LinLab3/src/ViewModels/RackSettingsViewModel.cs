/*
 * Holds the rack-level settings shown in the GUI: the eight channel-to-device/axis mappings, the
 * auto-configuration switch and the logo brightness. These are loaded from a Motion8Rack when one
 * is given and written back by Apply. Child device view-models register through SetDeviceViewModel
 * and report type and description changes through the ChildDevice… methods. A type change reruns
 * the automatic mapping (only while Auto is on) and then rechecks whether each device's used axes
 * are all mapped. Every mapping change goes through the array overload of ApplyChannelMap, which
 * updates the eight channel view-models and recounts how many channels each device holds, driving
 * the DeviceNRequiresXChannels flags. Without a rack, loading and Apply do nothing and LocalRackID
 * reports 255.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Media;
using MsBox.Avalonia.Enums;
using ReactiveUI;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;

namespace Obvavia.LinLab3.ViewModels
{
    /// <summary>
    /// This viewmodel contains settings that control the state of the rack, i.e. settings that are
    /// controlled by the rack, rather than by one of the two connected devices.
    /// </summary>
    public class RackSettingsViewModel : SettingsViewModelBase
    {
        /// <summary>
        /// Null when only the parameterless constructor runs; every use of it (LocalRackID,
        /// LoadValuesFromRack, Apply) checks for that first.
        /// </summary>
        private readonly Motion8Rack _Motion8Rack;
        /// <summary>
        /// Always eight entries in Channel1..Channel8 order, so index i is the view-model for the
        /// i-th channel, which Apply relies on when it turns i back into a BobChannel.
        /// </summary>
        private readonly List<ChannelMapSettingsViewModel> _ChannelMaps;

        //We use private variables for all of these because we want to handle raising the property changed events ourselves
        private bool _Auto;
        /// <summary>
        /// Starts at 255 in the constructor and is set back to 255 by Defaults.
        /// </summary>
        private byte _LogoBrightness;
        private DeviceType _Device1Type;
        /// <summary>
        /// The MOC flags only alter the channel count and layout for an MC200B; they are reset to
        /// false on load and set only by ChildDeviceTypeChanged.
        /// </summary>
        private bool _Device1HasMOC;
        private DeviceType _Device2Type;
        private bool _Device2HasMOC;
        /// <summary>
        /// One slot per Device enum member, indexed by (int)device; a slot stays null until its
        /// child calls SetDeviceViewModel.
        /// </summary>
        private DeviceSettingsViewModel[] _DeviceViewModels;
        /// <summary>
        /// Invoked after every description change so the owner can re-read TabHeader.
        /// </summary>
        private Action? _TabHeaderRefresh;

        /// <summary>
        /// Number of the eight channels currently assigned to Device1 (any axis, None included),
        /// recomputed by ApplyChannelMap; this is not the value GetChannelCountRequired returns.
        /// </summary>
        private int _Device1RequiredChannels;
        private int _Device2RequiredChannels;
        
        /// <summary>
        /// Cached child descriptions, exposed through Device1Description and Device2Description and
        /// updated by ChildDeviceDescriptionChanged.
        /// </summary>
        private string _Device1Description;
        private string _Device2Description;

        /// <summary>
        /// Builds the detached state: empty descriptions, eight channel view-models, Auto on, full
        /// brightness and empty device slots, with the rack field left null.
        /// </summary>
        public RackSettingsViewModel()
        {
            _Device1Description = "";
            _Device2Description = "";
            
            //We design the GUI to update with the topdown channel order as seen from the rack
            _ChannelMaps = new List<ChannelMapSettingsViewModel>()
            {
                new ChannelMapSettingsViewModel(BobChannel.Channel1), new ChannelMapSettingsViewModel(BobChannel.Channel2), new ChannelMapSettingsViewModel(BobChannel.Channel3),
                new ChannelMapSettingsViewModel(BobChannel.Channel4), new ChannelMapSettingsViewModel(BobChannel.Channel5), new ChannelMapSettingsViewModel(BobChannel.Channel6),
                new ChannelMapSettingsViewModel(BobChannel.Channel7), new ChannelMapSettingsViewModel(BobChannel.Channel8),
            };

            // Set through the field, so the Auto setter's RecalculateAutoConfig does not run while
            // the device types are still unset.
            _Auto = true;
            _LogoBrightness = 255;

            // Sized by the number of names in the Device enum, so each member whose int value is
            // below that count has a slot.
            _DeviceViewModels = new DeviceSettingsViewModel[Enum.GetNames(typeof(Motion8.Device)).Length];
        }

        /// <summary>
        /// Creates a new <see cref="RackSettingsViewModel"/> based off of a <see cref="Motion8Rack"/>
        /// loads the current values from the <see cref="Motion8Rack"/>.
        /// </summary>
        /// <param name="rack">The <see cref="Motion8Rack"/> to load values from</param>
        public RackSettingsViewModel(Motion8Rack rack) : this()
        {
            // The rack must be assigned before LoadValuesFromRack, which returns without changes
            // while the field is null.
            _Motion8Rack = rack;
            LoadValuesFromRack();
        }

        /// <summary>
        /// The <see cref="ChannelMapSettingsViewModel"/>'s for this <see cref="RackSettingsViewModel"/>
        /// </summary>
        public List<ChannelMapSettingsViewModel> ChannelMaps { get => _ChannelMaps; }

        /// <summary>
        /// The LocalRackID configured in the <see cref="Motion8Rack"/> 
        /// </summary>
        public ushort LocalRackID => _Motion8Rack?.LocalRackID ?? 255;

        /// <summary>
        /// The mapping configured for HB0
        /// </summary>
        public ChannelMapSettingsViewModel Channel1 => _ChannelMaps[0];

        /// <summary>
        /// The mapping configured for HB1
        /// </summary>
        public ChannelMapSettingsViewModel Channel2 => _ChannelMaps[1];

        /// <summary>
        /// The mapping configured for HB2
        /// </summary>
        public ChannelMapSettingsViewModel Channel3 => _ChannelMaps[2];

        /// <summary>
        /// The mapping configured for HB3
        /// </summary>
        public ChannelMapSettingsViewModel Channel4 => _ChannelMaps[3];
        
        /// <summary>
        /// The mapping configured for HB4
        /// </summary>
        public ChannelMapSettingsViewModel Channel5 => _ChannelMaps[4];

        /// <summary>
        /// The mapping configured for HB5
        /// </summary>
        public ChannelMapSettingsViewModel Channel6 => _ChannelMaps[5];

        /// <summary>
        /// The mapping configured for HB6
        /// </summary>
        public ChannelMapSettingsViewModel Channel7 => _ChannelMaps[6];

        /// <summary>
        /// The mapping configured for HB7
        /// </summary>
        public ChannelMapSettingsViewModel Channel8 => _ChannelMaps[7];

        /// <summary>
        /// Joins the descriptions of registered device view-models, skipping null slots; a " | "
        /// follows each entry except one at the last index. Example: a two-slot array with "Left"
        /// and "Right" registered gives "Left | Right".
        /// </summary>
        public string TabHeader
        {
            get
            {
                var builder = new System.Text.StringBuilder();
                for (int i = 0; i < _DeviceViewModels.Length; i++)
                {
                    if (_DeviceViewModels[i] != default)
                    {
                        builder.Append(_DeviceViewModels[i].Description);
                        if (i + 1 != _DeviceViewModels.Length)
                        {
                            builder.Append(" | ");
                        }
                    }
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// The setter runs RecalculateAutoConfig even when the value did not change, so assigning
        /// true replaces the current mapping with the calculated one, while assigning false leaves
        /// the mapping as it is.
        /// </summary>
        public bool Auto
        {
            get => _Auto;
            set
            {
                this.RaiseAndSetIfChanged(ref _Auto, value);
                RecalculateAutoConfig();
            }
        }

        public byte LogoBrightness
        {
            get => _LogoBrightness;
            set
            {
                this.RaiseAndSetIfChanged(ref _LogoBrightness, value);
            }
        }

        /// <summary>
        /// Axis of the first channel as text; the list always has eight entries, so First does not
        /// throw.
        /// </summary>
        public string Debug => ChannelMaps.First().Axis.ToString();

        /// <summary>
        /// Set by the owner; may stay null, in which case description changes refresh nothing.
        /// </summary>
        public Action? TabHeaderRefresh { get => _TabHeaderRefresh; set => _TabHeaderRefresh = value; }

        /// <summary>
        /// True only when exactly 3 channels are mapped to Device1; a count outside 3–5 makes all
        /// three Device1 flags false.
        /// </summary>
        public bool Device1Requires3Channels => _Device1RequiredChannels == 3;

        public bool Device1Requires4Channels => _Device1RequiredChannels == 4;

        public bool Device1Requires5Channels => _Device1RequiredChannels == 5;
        
        /// <summary>
        /// Same rule for Device2. Example: MC200BM on Device1 and MC121 on Device2 in auto mode
        /// leave Device2 with three channels, so only Device2Requires3Channels is true.
        /// </summary>
        public bool Device2Requires3Channels => _Device2RequiredChannels == 3;

        public bool Device2Requires4Channels => _Device2RequiredChannels == 4;

        public bool Device2Requires5Channels => _Device2RequiredChannels == 5;
        
        public string Device1Description => _Device1Description;

        public string Device2Description => _Device2Description;

        /// <summary>
        /// Called from the child <see cref="DeviceSettingsViewModel"/> view-models to register themselves with the parent
        /// </summary>
        /// <param name="device">The device that the <see cref="DeviceSettingsViewModel"/> is controlling</param>
        /// <param name="viewModel">A reference to the diveice <see cref="DeviceSettingsViewModel"/></param>
        public void SetDeviceViewModel(Device device,  DeviceSettingsViewModel viewModel)
        {
            // There is no range check, so the enum's int value must fit the array; a second
            // registration for the same device replaces the first.
            _DeviceViewModels[(int)device] = viewModel;
        }

        /// <summary>
        /// Only Device1 and Device2 update a cached description and raise its change event; any
        /// other value changes nothing, but the header refresh below still runs.
        /// </summary>
        public void ChildDeviceDescriptionChanged(Device device, string description)
        {
            if (device == Device.Device1)
            {
                _Device1Description = description;
                this.RaisePropertyChanged(nameof(Device1Description));    
            }
            else if (device == Device.Device2)
            {
                _Device2Description = description;
                this.RaisePropertyChanged(nameof(Device2Description));    
            }
            
            TabHeaderRefresh?.Invoke();
        }

        /// <summary>
        /// Only Device1 and Device2 store the new type and MOC flag; other values are ignored, yet
        /// the recalculation and axis check still run.
        /// </summary>
        public void ChildDeviceTypeChanged(Motion8.Device device, DeviceType type, bool hasMOC = false)
        {
            switch (device)
            {
                case Device.Device1:
                    _Device1Type = type;
                    _Device1HasMOC = hasMOC;
                    break;
                case Device.Device2:
                    _Device2Type =  type;
                    _Device2HasMOC = hasMOC;
                    break;
                default:
                    break;
            }
            
            // The mapping is rebuilt first so that the axis check below sees the new assignment;
            // with Auto off this call changes nothing.
            RecalculateAutoConfig();
            
            AllAxesConfigures();
        }

        /// <summary>
        /// Load the current settings from the rack, and store their values
        /// </summary>
        private void LoadValuesFromRack()
        {
            // With no rack the view-model keeps its constructor defaults.
            if (_Motion8Rack != default)
            {
                // The rack's stored mapping is applied first; if Auto is loaded as true, its
                // setter below replaces these entries with the calculated layout.
                ChannelMap[] map = _Motion8Rack.Mapping;
                ApplyChannelMap(map);

                // Devices[0] and Devices[1] are taken as Device1 and Device2.
                _Device1Type = _Motion8Rack.Devices[0].DeviceType;
                _Device2Type = _Motion8Rack.Devices[1].DeviceType;
                // The rack does not supply MOC state, so both flags start false and an MC200B is
                // laid out with four channels until a child reports otherwise.
                _Device1HasMOC = false;
                _Device2HasMOC = false;
                // Assigned through the property, which raises the change event and runs
                // RecalculateAutoConfig with the types just loaded; that is why it comes after the
                // type assignments.
                Auto = _Motion8Rack.GetAutoConfig();
                LogoBrightness = _Motion8Rack.GetLogoBrightness();
                // Descriptions are assigned to the fields directly, so no change notification is
                // raised for them here.
                _Device1Description = _Motion8Rack.Devices[0].Description;
                _Device2Description = _Motion8Rack.Devices[1].Description;
            }
        }

        /// <summary>
        /// Apply the settings stored on this <see cref="RackSettingsViewModel"/> object
        /// </summary>
        public override void Apply()
        {
            // Does nothing without a rack; otherwise it writes map, auto flag and brightness in
            // that order, then asks each device to refresh its map once the new map is on the
            // rack.
            if (_Motion8Rack != default)
            {
                ChannelMap[] map = new ChannelMap[8];
                for (int i = 0; i < 8; i++)
                {
                    // The cast from i to BobChannel relies on BobChannel values 0–7 following the
                    // same top-down order as _ChannelMaps.
                    map[i] = new ChannelMap((BobChannel)(byte)i, _ChannelMaps[i].Device, _ChannelMaps[i].Axis);
                }
                
                _Motion8Rack.SetMap(map);
                _Motion8Rack.SetAutoConfig(Auto);
                _Motion8Rack.SetLogoBrightness(LogoBrightness);

                foreach (Motion8Device device in _Motion8Rack.Devices)
                {
                    device.RefreshMap();
                }
            }
        }

        /// <summary>
        /// Only the brightness is reset; Auto and the channel mappings keep their current values.
        /// </summary>
        public override void Defaults()
        {
            LogoBrightness = 255;
        }

        /// <summary>
        /// Calculates how many channels need to be configured to operate the specified device
        /// </summary>
        /// <param name="type">The <see cref="DeviceType"/></param>
        /// <param name="hasMOC">Whether or not the MC200B has an attached MOC</param>
        /// <returns>The number of channels</returns>
        private int GetChannelCountRequired(DeviceType type, bool hasMOC = false)
        {
            // Returns 4 for every type except MC325 and MC200BM (5) and an MC200B with MOC (5);
            // unlisted types fall to the default 4, so the result is always 4 or 5.
            switch (type)
            {
                case DeviceType.MC121:
                    return 4;
                case DeviceType.MC121A:
                    return 4;
                case DeviceType.MC120A:
                    return 4;
                case DeviceType.MP285:
                    return 4;
                case DeviceType.Gemini:
                    return 4;
                case DeviceType.LMT200A:
                    return 4;
                case DeviceType.LMT220:
                    return 4;
                case DeviceType.LMT286:
                    return 4;
                case DeviceType.ROE200:
                    return 4;
                case DeviceType.Mini25:
                    return 4;
                case DeviceType.MC265:
                    return 4;
                case DeviceType.MC325:
                    return 5;
                case DeviceType.ROE222:
                    return 4;
                case DeviceType.MC289:
                    return 4;
                case DeviceType.Mini35:
                    return 4;
                case DeviceType.SutterMP285:
                    return 4;
                case DeviceType.MC200B:
                    // Example: an MC200B with MOC gives 4 + 1 = 5, without MOC 4 + 0 = 4.
                    return 4 + (hasMOC ? 1 : 0);
                case DeviceType.MC2000B:
                    return 4;
                case DeviceType.MC325B:
                    return 4;
                case DeviceType.MC200BM:
                    return 5;
                default:
                    return 4;
            }
        }

        /// <summary>
        /// Recalculates the automatically configured channel mappings and then applies them
        /// </summary>
        private void RecalculateAutoConfig()
        {
            // While Auto is off, the user-set mapping is left untouched.
            if (Auto)
            {
                ChannelMap[] map = CalculatedAutoConfig(_Device1Type, _Device1HasMOC, _Device2Type, _Device2HasMOC);
                ApplyChannelMap(map);
            }
        }

        /// <summary>
        /// Calculate an automatic configuration based on the input devices
        /// </summary>
        /// <param name="device1Type">The <see cref="DeviceType"/> on <see cref="Device.Device1"/></param>
        /// <param name="device1HasMOC">Whether or not the MC200B on <see cref="Device.Device1"/> has an MOC attached</param>
        /// <param name="device2Type">The <see cref="DeviceType"/> on <see cref="Device.Device2"/></param>
        /// <param name="device2HasMOC">Whether or not the MC200B on <see cref="Device.Device2"/> has an MOC attached</param>
        /// <returns>A list of <see cref="ChannelMap"/>s</returns>
        private ChannelMap[] CalculatedAutoConfig(DeviceType device1Type, bool device1HasMOC, DeviceType device2Type, bool device2HasMOC)
        {
            // Each count is 4 or 5, so a total of 8 means both need exactly four and the two
            // layouts below fit without overlap, while 9 or 10 means one device needs the fifth
            // channel the other would use.
            int device1Channels = GetChannelCountRequired(device1Type, device1HasMOC);
            int device2Channels = GetChannelCountRequired(device2Type, device2HasMOC);
            
            int totalChannels = device1Channels + device2Channels;
            bool device1ThenDevice2 = true;
            bool device2ThenDevice1 = true;
            
            // Base layout: channels 1–4 belong to Device1 and 5–8 to Device2, all with Axis.None;
            // the branches below overwrite entries of it.
            ChannelMap[] newConfig = new[]
            {
                new ChannelMap(BobChannel.Channel1, Motion8.Device.Device1, Motion8.Axis.None),
                new ChannelMap(BobChannel.Channel2, Motion8.Device.Device1, Motion8.Axis.None),
                new ChannelMap(BobChannel.Channel3, Motion8.Device.Device1, Motion8.Axis.None),
                new ChannelMap(BobChannel.Channel4, Motion8.Device.Device1, Motion8.Axis.None),
                new ChannelMap(BobChannel.Channel5, Motion8.Device.Device2, Motion8.Axis.None),
                new ChannelMap(BobChannel.Channel6, Motion8.Device.Device2, Motion8.Axis.None),
                new ChannelMap(BobChannel.Channel7, Motion8.Device.Device2, Motion8.Axis.None),
                new ChannelMap(BobChannel.Channel8, Motion8.Device.Device2, Motion8.Axis.None),
            };
            
            // Example: MC200BM (5) plus MC121 (4) is 9, Device1 needs more, so only Device1's
            // layout runs and Channel6–8 stay Device2/None. A tie such as MC325 plus MC200BM (10)
            // skips both layouts, leaving all eight channels at None.
            if (totalChannels > 8)
            {
                if (device1Channels == device2Channels)
                {
                    //Cannot auto configure
                    device1ThenDevice2 = false;
                    device2ThenDevice1 = false;
                }
                else if (device1Channels > device2Channels)
                {
                    device1ThenDevice2 = true;
                    device2ThenDevice1 = false;
                }
                else
                {
                    device1ThenDevice2 = false;
                    device2ThenDevice1 = true;
                }
            }
            
            // Device1 layouts fill indexes 0–3 (Channel1–4); five-channel layouts also take index
            // 4 (Channel5), below its own block.
            if (device1ThenDevice2)
            {
                switch (device1Type)
                {
                    case DeviceType.MC121:
                    case DeviceType.MC121A:
                    case DeviceType.MC120A:
                    case DeviceType.ROE222:
                    case DeviceType.LMT200A:
                    // In C# the position of the default label among the cases does not matter; any
                    // type not listed in another case of this switch uses this layout.
                    default:
                        newConfig[0] = new ChannelMap(BobChannel.Channel1, Motion8.Device.Device1, Motion8.Axis.None);
                        newConfig[1] = new ChannelMap(BobChannel.Channel2, Motion8.Device.Device1, Motion8.Axis.Z);
                        newConfig[2] = new ChannelMap(BobChannel.Channel3, Motion8.Device.Device1, Motion8.Axis.Y);
                        newConfig[3] = new ChannelMap(BobChannel.Channel4, Motion8.Device.Device1, Motion8.Axis.X);
                        break;
                    case DeviceType.Gemini:
                    case DeviceType.Mini25:
                    case DeviceType.Mini35:
                    case DeviceType.SutterMP285:
                    case DeviceType.MC325B: //We need an NX3 or later to activate the BOB's MOC mode with a MC325B or MC200B
                    case DeviceType.MP285:
                    case DeviceType.LMT220:
                        newConfig[0] = new ChannelMap(BobChannel.Channel1, Motion8.Device.Device1, Motion8.Axis.A);
                        newConfig[1] = new ChannelMap(BobChannel.Channel2, Motion8.Device.Device1, Motion8.Axis.Z);
                        newConfig[2] = new ChannelMap(BobChannel.Channel3, Motion8.Device.Device1, Motion8.Axis.Y);
                        newConfig[3] = new ChannelMap(BobChannel.Channel4, Motion8.Device.Device1, Motion8.Axis.X);
                        break;
                    case DeviceType.LMT286:
                    case DeviceType.MC265:
                    case DeviceType.MC289:
                        newConfig[0] = new ChannelMap(BobChannel.Channel1, Motion8.Device.Device1, Motion8.Axis.None);
                        newConfig[1] = new ChannelMap(BobChannel.Channel2, Motion8.Device.Device1, Motion8.Axis.Z);
                        newConfig[2] = new ChannelMap(BobChannel.Channel3, Motion8.Device.Device1, Motion8.Axis.Y);
                        newConfig[3] = new ChannelMap(BobChannel.Channel4, Motion8.Device.Device1, Motion8.Axis.X);
                        break;
                    case DeviceType.MC200B:
                        newConfig[0] = new ChannelMap(BobChannel.Channel1, Motion8.Device.Device1, Motion8.Axis.C);
                        newConfig[1] = new ChannelMap(BobChannel.Channel2, Motion8.Device.Device1, Motion8.Axis.Z);
                        newConfig[2] = new ChannelMap(BobChannel.Channel3, Motion8.Device.Device1, Motion8.Axis.Y);
                        newConfig[3] = new ChannelMap(BobChannel.Channel4, Motion8.Device.Device1, Motion8.Axis.X);
                        // Only with a MOC does the MC200B take Channel5 for the O axis; otherwise
                        // Channel5 keeps the base Device2/None entry.
                        if (device1HasMOC)
                        {
                            newConfig[4] = new ChannelMap(BobChannel.Channel5, Motion8.Device.Device1, Motion8.Axis.O);
                        }
                        break;
                    case DeviceType.MC2000B:
                        newConfig[0] = new ChannelMap(BobChannel.Channel1, Motion8.Device.Device1, Motion8.Axis.Z);
                        newConfig[1] = new ChannelMap(BobChannel.Channel2, Motion8.Device.Device1, Motion8.Axis.A);
                        newConfig[2] = new ChannelMap(BobChannel.Channel3, Motion8.Device.Device1, Motion8.Axis.Y);
                        newConfig[3] = new ChannelMap(BobChannel.Channel4, Motion8.Device.Device1, Motion8.Axis.X);
                        break;
                    case DeviceType.MC200BM:
                    case DeviceType.MC325:
                        newConfig[0] = new ChannelMap(BobChannel.Channel1, Motion8.Device.Device1, Motion8.Axis.F);
                        newConfig[1] = new ChannelMap(BobChannel.Channel2, Motion8.Device.Device1, Motion8.Axis.Z);
                        newConfig[2] = new ChannelMap(BobChannel.Channel3, Motion8.Device.Device1, Motion8.Axis.Y);
                        newConfig[3] = new ChannelMap(BobChannel.Channel4, Motion8.Device.Device1, Motion8.Axis.X);
                        newConfig[4] = new ChannelMap(BobChannel.Channel5, Motion8.Device.Device1, Motion8.Axis.O);
                        break;
                }
            }

            // Device2 layouts fill indexes 4–7 (Channel5–8); five-channel layouts extend upward
            // into index 3 (Channel4) so the device's block stays contiguous.
            if (device2ThenDevice1)
            {
                switch (device2Type)
                {
                    case DeviceType.MC121:
                    case DeviceType.MC121A:
                    case DeviceType.MC120A:
                    case DeviceType.ROE222:
                    case DeviceType.LMT200A:
                    // As with the Device0 default, HR4 is left unmapped.
                    default:
                        newConfig[4] = new ChannelMap(BobChannel.Channel5, Motion8.Device.Device2, Motion8.Axis.None);
                        newConfig[5] = new ChannelMap(BobChannel.Channel6, Motion8.Device.Device2, Motion8.Axis.Z);
                        newConfig[6] = new ChannelMap(BobChannel.Channel7, Motion8.Device.Device2, Motion8.Axis.Y);
                        newConfig[7] = new ChannelMap(BobChannel.Channel8, Motion8.Device.Device2, Motion8.Axis.X);
                        break;
                    case DeviceType.Gemini:
                    case DeviceType.Mini25:
                    case DeviceType.Mini35:
                    case DeviceType.SutterMP285:
                    case DeviceType.MP285:
                    case DeviceType.LMT220:
                    case DeviceType.MC325B:
                        newConfig[4] = new ChannelMap(BobChannel.Channel5, Motion8.Device.Device2, Motion8.Axis.A);
                        newConfig[5] = new ChannelMap(BobChannel.Channel6, Motion8.Device.Device2, Motion8.Axis.Z);
                        newConfig[6] = new ChannelMap(BobChannel.Channel7, Motion8.Device.Device2, Motion8.Axis.Y);
                        newConfig[7] = new ChannelMap(BobChannel.Channel8, Motion8.Device.Device2, Motion8.Axis.X);
                        break;
                    case DeviceType.MC289:
                    case DeviceType.LMT286:
                    case DeviceType.MC265:
                        newConfig[4] = new ChannelMap(BobChannel.Channel5, Motion8.Device.Device2, Motion8.Axis.None);
                        newConfig[5] = new ChannelMap(BobChannel.Channel6, Motion8.Device.Device2, Motion8.Axis.Z);
                        newConfig[6] = new ChannelMap(BobChannel.Channel7, Motion8.Device.Device2, Motion8.Axis.Y);
                        newConfig[7] = new ChannelMap(BobChannel.Channel8, Motion8.Device.Device2, Motion8.Axis.X);
                        break;
                    case DeviceType.MC200B:
                        newConfig[4] = new ChannelMap(BobChannel.Channel5, Motion8.Device.Device2, Motion8.Axis.C);
                        newConfig[5] = new ChannelMap(BobChannel.Channel6, Motion8.Device.Device2, Motion8.Axis.Z);
                        newConfig[6] = new ChannelMap(BobChannel.Channel7, Motion8.Device.Device2, Motion8.Axis.Y);
                        newConfig[7] = new ChannelMap(BobChannel.Channel8, Motion8.Device.Device2, Motion8.Axis.X);
                        if (device2HasMOC)
                        {
                            // Device2 reaches five channels here only when the total exceeds 8 and
                            // Device2 needs more, so the Device1 branch has not run and index 3 is
                            // not written twice.
                            newConfig[3] = new ChannelMap(BobChannel.Channel4, Motion8.Device.Device2, Motion8.Axis.O);
                        }
                        break;
                    case DeviceType.MC2000B:
                        newConfig[4] = new ChannelMap(BobChannel.Channel5, Motion8.Device.Device2, Motion8.Axis.Z);
                        newConfig[5] = new ChannelMap(BobChannel.Channel6, Motion8.Device.Device2, Motion8.Axis.A);
                        newConfig[6] = new ChannelMap(BobChannel.Channel7, Motion8.Device.Device2, Motion8.Axis.Y);
                        newConfig[7] = new ChannelMap(BobChannel.Channel8, Motion8.Device.Device2, Motion8.Axis.X);
                        break;
                    case DeviceType.MC325:
                    case DeviceType.MC200BM:
                        // As with the MC200B case, this five-channel layout runs only when
                        // Device1's layout was skipped, so taking Channel4 does not overwrite a
                        // Device1 entry.
                        newConfig[3] = new ChannelMap(BobChannel.Channel4, Motion8.Device.Device2, Motion8.Axis.F);
                        newConfig[4] = new ChannelMap(BobChannel.Channel5, Motion8.Device.Device2, Motion8.Axis.O);
                        newConfig[5] = new ChannelMap(BobChannel.Channel6, Motion8.Device.Device2, Motion8.Axis.Z);
                        newConfig[6] = new ChannelMap(BobChannel.Channel7, Motion8.Device.Device2, Motion8.Axis.Y);
                        newConfig[7] = new ChannelMap(BobChannel.Channel8, Motion8.Device.Device2, Motion8.Axis.X);
                        break;
                }
            }

            return newConfig;
        }

        /// <summary>
        /// Arrays whose length is not 8 are ignored entirely, with no changes and no events. Each
        /// entry is routed by its own Channel value, not its position. The per-device counts are
        /// then stored and the six DeviceNRequires flags raised; for the MC200BM plus MC121 example
        /// that gives Device1 five channels and Device2 three.
        /// </summary>
        private void ApplyChannelMap(ChannelMap[] map)
        {
            int device1Count = 0;
            int device2Count = 0;
            if (map.Length != 8)
            {
                return;
            }
            
            foreach (ChannelMap cmap in map)
            {
                if (cmap.Device == Device.Device1)
                {
                    device1Count++;
                }
                else if (cmap.Device == Device.Device2)
                {
                    device2Count++;
                }
                
                // Resolves to the single-entry overload below, which updates the matching channel
                // view-model.
                ApplyChannelMap(cmap);
            }

            _Device1RequiredChannels = device1Count;
            _Device2RequiredChannels = device2Count;
            this.RaisePropertyChanged(nameof(Device1Requires3Channels));
            this.RaisePropertyChanged(nameof(Device1Requires4Channels));
            this.RaisePropertyChanged(nameof(Device1Requires5Channels));
            this.RaisePropertyChanged(nameof(Device2Requires3Channels));
            this.RaisePropertyChanged(nameof(Device2Requires4Channels));
            this.RaisePropertyChanged(nameof(Device2Requires5Channels));
        }
        
        /// <summary>
        /// A Channel value outside Channel1–Channel8 falls to the default case and changes nothing.
        /// </summary>
        private void ApplyChannelMap(ChannelMap map)
        {
            switch (map.Channel)
            {
                case BobChannel.Channel1:
                    Channel1.Device = map.Device;
                    Channel1.Axis = map.Axis;
                    break;
                case BobChannel.Channel2:
                    Channel2.Device = map.Device;
                    Channel2.Axis = map.Axis;
                    break;
                case BobChannel.Channel3:
                    Channel3.Device = map.Device;
                    Channel3.Axis = map.Axis;
                    break;
                case BobChannel.Channel4:
                    Channel4.Device = map.Device;
                    Channel4.Axis = map.Axis;
                    break;
                case BobChannel.Channel5:
                    Channel5.Device = map.Device;
                    Channel5.Axis = map.Axis;
                    break;
                case BobChannel.Channel6:
                    Channel6.Device = map.Device;
                    Channel6.Axis = map.Axis;
                    break;
                case BobChannel.Channel7:
                    Channel7.Device = map.Device;
                    Channel7.Axis = map.Axis;
                    break;
                case BobChannel.Channel8:
                    Channel8.Device = map.Device;
                    Channel8.Axis = map.Axis;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// False on a length mismatch or at the first pair that differs under ChannelMap's !=
        /// operator; two empty arrays compare equal.
        /// </summary>
        private bool ChannelMapsEqual(ChannelMap[] first, ChannelMap[] second)
        {
            if (first.Length != second.Length)
            {
                return false;
            }
            
            for (int i = 0; i < first.Length; i++)
            {
                if (first[i] != second[i])
                {
                    return false;
                }
            }
            
            return true;
        }

        // This function checks if all axes are available, so that the 'configuration' message is hidden
        private void AllAxesConfigures()
        {
            // Builds one AxisFlags mask per device by OR-ing the flag of every axis mapped to it;
            // device0range holds Device1's axes and device1range Device2's.
            var device0range = AxisFlags.None;
            var device1range = AxisFlags.None;
            foreach (var chanmap in _ChannelMaps)
            {
                if (chanmap.Device == Device.Device1)
                    device0range |= chanmap.Axis.ToAxisFlag();
                else if (chanmap.Device == Device.Device2)
                    device1range |= chanmap.Axis.ToAxisFlag();
            }
            // Slots 0 and 1 are compared with the Device1 and Device2 masks respectively, and a
            // slot not yet registered is skipped.
            var device1 = _DeviceViewModels[0];
            var device2 = _DeviceViewModels[1];
            if (device1 != null)
                device1.AllAxesConfigured = device1.AxesUsed == device0range;
            if (device2 != null)
                device2.AllAxesConfigured = device2.AxesUsed == device1range;
        }
    }
}
