/*
 * Presents a Patch Pad Evo device's wheel settings and dark and light theme settings as ReactiveUI
 * properties for editing, then writes them back to the device. The device constructor first builds
 * the wheel-action and LED-mode lists, then copies the device settings into the backing fields,
 * then turns the device's wheel action and LED modes into list indices. Most edits stay in the
 * view model until Apply copies them into the held settings object and calls TheemeSave. Defaults
 * overwrites both the properties and the held settings and saves at once. Both return without
 * effect unless loading found the settings object and all three of its parts.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Styling;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia;
using ReactiveUI;
using Obvavia.LinLab3.Util;
using Obvavia.PatchPadEvo;
using System;
using Avalonia;
using System.Globalization;
using Obvavia.LinLab3.Converters;

namespace Obvavia.LinLab3.ViewModels
{
    public class PpeSettingsViewModel : SettingsViewModelBase
    {
        #region Private

        /// <summary>
        /// Null when the parameterless constructor is used; _Loaded then stays false, so Apply and
        /// Defaults do nothing.
        /// </summary>
        private PatchPadEvoDevice? _PpeDevice;
        /// <summary>
        /// Settings object read from the device on load; Apply and Defaults modify it and assign it
        /// back to the device before saving.
        /// </summary>
        private PatchPadEvoSettings? _Settings;
        private PatchPadEvoTheme? _ThemeDark;
        private PatchPadEvoTheme? _ThemeLight;
        /// <summary>
        /// Read only by the constructor's index lookup; Apply and Defaults write through
        /// _Settings.WheelSettings instead.
        /// </summary>
        private PatchPadEvoWheelSettings? _WheelSettings;
        /// <summary>
        /// Kept in step with WheelActionSelectedIndex by SetWheelActionSelectedIndex; Apply does
        /// not read it and takes the action from the list entry at the selected index.
        /// </summary>
        private PatchPadEvoWheelAction _WheelAction;
        /// <summary>
        /// Stays 0 (Action_None) when the device's action is not in the list, because the setter
        /// ignores the -1 from FindIndex.
        /// </summary>
        private int _WheelActionSelectedIndex = 0;
        private readonly StringValuePair<PatchPadEvoWheelAction>[] _WheelActionList;

        /// <summary>
        /// Held as int for binding; Apply and Defaults narrow it to ushort when writing to the
        /// wheel settings.
        /// </summary>
        private int _WheelDisableTime = 0;

        /// <summary>
        /// These initial indices are 1 (Dull) and 2 (Bright) in _LedModeList. They remain in
        /// effect when the device value is not found in the list.
        /// </summary>
        private int _LedModeSelectedIndexDark = 1;
        private int _LedModeSelectedIndexLight = 2;
        private readonly StringValuePair<PatchPadEvoLEDMode>[] _LedModeList;

        private uint _Dark_Brightness;
        private uint _Light_Brightness;
        private bool _Dark_SoundOn;
        private bool _Light_SoundOn;
        private bool _Dark_GridLinesOn;
        private bool _Light_GridLinesOn;
        /// <summary>
        /// Filled on load only; Apply takes LED modes from the selected indices, not from this
        /// field.
        /// </summary>
        private PatchPadEvoLEDMode _Dark_LedMode;
        private PatchPadEvoLEDMode _Light_LedMode;

        /// <summary>
        /// Turns both wheel-action and LED-mode enum values into display text for the two lists.
        /// </summary>
        private TypeDynamicResourceStringConverter _ChannelChangeActionStringConverter = new TypeDynamicResourceStringConverter();

        /// <summary>
        /// Set only when load found the settings and all three parts; Apply and Defaults check it
        /// first.
        /// </summary>
        private bool _Loaded = false;
        /// <summary>
        /// Stays "Patch Pad" when no device is given.
        /// </summary>
        private string _Description = "Patch Pad";
        #endregion


        #region Constructors

        /// <summary>
        /// Builds only the display lists, so a view model made this way has no device.
        /// </summary>
        public PpeSettingsViewModel()
            : base()
        {
            // The order here defines WheelActionSelectedIndex. Index 0 must stay Action_None
            // because Defaults selects index 0.
            _WheelActionList =
            [
                GetFromWheelAction(PatchPadEvoWheelAction.Action_None),
                GetFromWheelAction(PatchPadEvoWheelAction.Action_Enable),
                GetFromWheelAction(PatchPadEvoWheelAction.Action_Disable),
            ];

            // Entry order fixes the LED indices: Off 0, Dull 1, Bright 2, pulsed Dull 3, pulsed
            // Bright 4, Bright then Dull 5.
            _LedModeList =
            [
                GetFromLedMode(PatchPadEvoLEDMode.PPE_LEDs_Off),
                GetFromLedMode(PatchPadEvoLEDMode.PPE_LEDs_Dull),
                GetFromLedMode(PatchPadEvoLEDMode.PPE_LEDs_Bright),
                GetFromLedMode(PatchPadEvoLEDMode.PPE_LEDs_pulsed_Dull),
                GetFromLedMode(PatchPadEvoLEDMode.PPE_LEDs_pulsed_Bright),
                GetFromLedMode(PatchPadEvoLEDMode.PPE_LEDs_Bright_then_Dull)
            ];
        }

        public PpeSettingsViewModel(PatchPadEvoDevice ppe)
            : this()
        {
            _PpeDevice = ppe;

            // Must run before the lookups below, which read _WheelSettings, _ThemeDark and
            // _ThemeLight assigned here.
            LoadValuesFromDevice();

            // FindIndex returns -1 when nothing matches, including when load stopped early and the
            // field is null, since comparing with a null value is false. The setter ignores -1, so
            // the initial index stays. A found index also sets WheelAction from the matching
            // entry.
            WheelActionSelectedIndex = Array.FindIndex(_WheelActionList, (item) => { return item.Value == _WheelSettings?.wheelAction; });
            // A found index also writes that same LED mode back into _ThemeDark and raises
            // ThemeDark.
            LedModeSelectedIndexDark = Array.FindIndex(_LedModeList, (item) => { return item.Value == _ThemeDark?.LED_Mode; });
            LedModeSelectedIndexLight = Array.FindIndex(_LedModeList, (item) => { return item.Value == _ThemeLight?.LED_Mode; });

            _Description = "Patch Pad Evo";
        }

        #endregion

        #region Properties
        public StringValuePair<PatchPadEvoWheelAction>[] WheelActionList
        {
            get { return _WheelActionList; }
        }

        public StringValuePair<PatchPadEvoLEDMode>[] LedModeList
        {
            get { return _LedModeList; }
        }

        public string Description
        {
            get { return _Description; }
            set { this.RaiseAndSetIfChanged(ref _Description, value); }
        }

        public PatchPadEvoTheme? ThemeDark
        {
            get { return _ThemeDark; }
            set { this.RaiseAndSetIfChanged(ref _ThemeDark, value); }
        }

        public PatchPadEvoTheme? ThemeLight
        {
            get { return _ThemeLight; }
            set { this.RaiseAndSetIfChanged(ref _ThemeLight, value); }
        }

        public uint Dark_Brightness
        {
            get { return _Dark_Brightness; }
            set { this.RaiseAndSetIfChanged(ref _Dark_Brightness, value); }
        }
        /// <summary>
        /// Goes through SetLedModeSelectedIndexDark, which drops out-of-range values and updates
        /// the dark theme's LED mode.
        /// </summary>
        public int LedModeSelectedIndexDark
        {
            get { return _LedModeSelectedIndexDark; }
            set { SetLedModeSelectedIndexDark(value); }
        }
        public bool Dark_SoundOn
        {
            get { return _Dark_SoundOn; }
            set { this.RaiseAndSetIfChanged(ref _Dark_SoundOn, value); }
        }
        public bool Dark_GridLinesOn
        {
            get { return _Dark_GridLinesOn; }
            set { this.RaiseAndSetIfChanged(ref _Dark_GridLinesOn, value); }
        }
        public PatchPadEvoLEDMode Dark_LedMode
        {
            get { return _Dark_LedMode; }
            set { this.RaiseAndSetIfChanged(ref _Dark_LedMode, value); }
        }

        public uint Light_Brightness
        {
            get { return _Light_Brightness; }
            set { this.RaiseAndSetIfChanged(ref _Light_Brightness, value); }
        }
        public int LedModeSelectedIndexLight
        {
            get { return _LedModeSelectedIndexLight; }
            set { SetLedModeSelectedIndexLight(value); }
        }
        public bool Light_SoundOn
        {
            get { return _Light_SoundOn; }
            set { this.RaiseAndSetIfChanged(ref _Light_SoundOn, value); }
        }
        public bool Light_GridLinesOn
        {
            get { return _Light_GridLinesOn; }
            set { this.RaiseAndSetIfChanged(ref _Light_GridLinesOn, value); }
        }
        public PatchPadEvoLEDMode Light_LedMode
        {
            get { return _Light_LedMode; }
            set { this.RaiseAndSetIfChanged(ref _Light_LedMode, value); }
        }

        /// <summary>
        /// Goes through SetWheelActionSelectedIndex, which drops out-of-range values and also
        /// updates WheelAction.
        /// </summary>
        public int WheelActionSelectedIndex
        {
            get { return _WheelActionSelectedIndex; }
            set { SetWheelActionSelectedIndex(value); }
        }

        public PatchPadEvoWheelAction WheelAction
        {
            get { return _WheelAction; }
            set { this.RaiseAndSetIfChanged(ref _WheelAction, value); }
        }

        public int WheelDisableTime
        {
            get { return _WheelDisableTime; }
            set { this.RaiseAndSetIfChanged(ref _WheelDisableTime, value); }
        }

        #endregion



        /// <summary>
        /// Copies the device's settings into the properties, stopping at the first missing object.
        /// After an early stop, _Loaded stays false, although _Settings may already be set.
        /// </summary>
        private void LoadValuesFromDevice()
        {
            if (_PpeDevice == null)
            {
                return;
            }

            _Settings = _PpeDevice.Settings;
            if (_Settings == null)
            {
                return;
            }
            if (_Settings.ThemeDark == null)
            {
                return;
            }
            if (_Settings.ThemeLight == null)
            {
                return;
            }
            if (_Settings.WheelSettings == null)
            {
                return;
            }

            _ThemeDark = _Settings.ThemeDark;
            _ThemeLight = _Settings.ThemeLight;
            _WheelSettings = _Settings.WheelSettings;

            // Assigning through the properties raises change notifications, so bound controls show
            // the loaded values.
            WheelAction = _Settings.WheelSettings.wheelAction;
            WheelDisableTime = _Settings.WheelSettings._disable_after_time;

            Dark_Brightness = _Settings.ThemeDark.Brightness;
            Dark_SoundOn = _Settings.ThemeDark.SoundOn;
            Dark_GridLinesOn = _Settings.ThemeDark.GridLinesOn;
            Dark_LedMode = _Settings.ThemeDark.LED_Mode;

            Light_Brightness = _Settings.ThemeLight.Brightness;
            Light_SoundOn = _Settings.ThemeLight.SoundOn;
            Light_GridLinesOn = _Settings.ThemeLight.GridLinesOn;
            Light_LedMode = _Settings.ThemeLight.LED_Mode;

            // Reached only after every null check above has passed.
            _Loaded = true;
        }

        /// <summary>
        /// Writes the edited values into the held settings object, assigns it to the device and
        /// saves. It rechecks the same objects as load and returns silently if any is missing.
        /// </summary>
        public override void Apply()
        {
            if (!_Loaded)
            {
                return;
            }
            if (_PpeDevice == null)
            {
                return;
            }
            if (_Settings == null)
            {
                return;
            }
            if (_Settings.ThemeDark == null)
            {
                return;
            }
            if (_Settings.ThemeLight == null)
            {
                return;
            }
            if (_Settings.WheelSettings == null)
            {
                return;
            }

            // Wheel settings
            _Settings.WheelSettings.wheelAction = _WheelActionList[WheelActionSelectedIndex].Value;
            // In the default unchecked context the cast keeps the low 16 bits, so 70000 is stored
            // as 4464 and -1 as 65535.
            _Settings.WheelSettings._disable_after_time = (ushort)WheelDisableTime;

            // Theme settings
            _Settings.ThemeDark.LED_Mode = _LedModeList[LedModeSelectedIndexDark].Value;
            // Brightness, sound and grid lines come from the properties, while the LED mode above
            // comes from the selected index.
            _Settings.ThemeDark.Brightness = Dark_Brightness;
            _Settings.ThemeDark.SoundOn = Dark_SoundOn;
            _Settings.ThemeDark.GridLinesOn = Dark_GridLinesOn;

            _Settings.ThemeLight.LED_Mode = _LedModeList[LedModeSelectedIndexLight].Value;
            _Settings.ThemeLight.Brightness = Light_Brightness;
            _Settings.ThemeLight.SoundOn = Light_SoundOn;
            _Settings.ThemeLight.GridLinesOn = Light_GridLinesOn;

            _PpeDevice.Settings = _Settings;
            _PpeDevice.TheemeSave();
        }

        /// <summary>
        /// Resets the wheel and both themes, including colours that have no property here, and
        /// saves immediately without waiting for Apply.
        /// </summary>
        public override void Defaults()
        {
            if (!_Loaded)
            {
                return;
            }
            if (_PpeDevice == null)
            {
                return;
            }
            if (_Settings == null)
            {
                return;
            }
            if (_Settings.ThemeDark == null)
            {
                return;
            }
            if (_Settings.ThemeLight == null)
            {
                return;
            }
            if (_Settings.WheelSettings == null)
            {
                return;
            }

            // Wheel Settings
            WheelAction = PatchPadEvoWheelAction.Action_None;
            // Same narrowing to ushort as in Apply; 0 stays 0.
            WheelDisableTime = 0;
            // Index 0 is Action_None in _WheelActionList. This call also sets _WheelAction from
            // that entry, so it must agree with the value assigned above.
            SetWheelActionSelectedIndex(0);
            // WheelAction now holds Action_None, taken from list index 0.
            _Settings.WheelSettings.wheelAction = WheelAction;
            _Settings.WheelSettings._disable_after_time = (ushort)WheelDisableTime;

            // Theme settings
            Dark_Brightness = 0;
            // Dark brightness resets to 0; light brightness is set to 0xff (255) below.
            _Settings.ThemeDark.Brightness = Dark_Brightness;
            // Both themes default to pulsed Dull; the selected indices are moved to match at the
            // end.
            _Settings.ThemeDark.LED_Mode = PatchPadEvoLEDMode.PPE_LEDs_pulsed_Dull;
            Dark_SoundOn = true;
            Dark_GridLinesOn = true;
            _Settings.ThemeDark.GridLinesOn = Dark_GridLinesOn;
            _Settings.ThemeDark.SoundOn = Dark_SoundOn;

            // FromArgb with three arguments gives fully opaque colours (alpha 255).
            _Settings.ThemeDark.TitleText = System.Drawing.Color.FromArgb(0, 255, 0);
            _Settings.ThemeDark.DROText = System.Drawing.Color.FromArgb(0, 255, 0);
            _Settings.ThemeDark.DROLockText = System.Drawing.Color.FromArgb(0, 255, 0);
            _Settings.ThemeDark.PositionIndicators = System.Drawing.Color.FromArgb(0x40, 0x40, 0x40);
            _Settings.ThemeDark.LockBoxBackground = System.Drawing.Color.FromArgb(0x3f, 0, 0);
            _Settings.ThemeDark.LimitActive = System.Drawing.Color.FromArgb(255, 0, 0);
            _Settings.ThemeDark.LimitInactive = System.Drawing.Color.FromArgb(0, 128, 0);
            _Settings.ThemeDark.Background = System.Drawing.Color.FromArgb(0, 0, 0);

            Light_Brightness = 0xff;
            _Settings.ThemeLight.Brightness = Light_Brightness;
            // Same LED default as the dark theme.
            _Settings.ThemeLight.LED_Mode = PatchPadEvoLEDMode.PPE_LEDs_pulsed_Dull;
            Light_SoundOn = true;
            _Settings.ThemeLight.SoundOn = Light_SoundOn;
            Light_GridLinesOn = true;
            _Settings.ThemeLight.GridLinesOn = Light_GridLinesOn;

            // Light theme colours, again fully opaque through the three-argument FromArgb.
            _Settings.ThemeLight.TitleText = System.Drawing.Color.FromArgb(0, 0, 0);
            _Settings.ThemeLight.DROText = System.Drawing.Color.FromArgb(0, 0, 0);
            _Settings.ThemeLight.DROLockText = System.Drawing.Color.FromArgb(0x80, 0x80, 0x80);
            _Settings.ThemeLight.PositionIndicators = System.Drawing.Color.FromArgb(0x80, 0x80, 0x80);
            _Settings.ThemeLight.LockBoxBackground = System.Drawing.Color.FromArgb(0xf0, 0xf0, 0xf0);
            _Settings.ThemeLight.LimitActive = System.Drawing.Color.FromArgb(255, 0, 0);
            _Settings.ThemeLight.LimitInactive = System.Drawing.Color.FromArgb(0, 128, 0);
            _Settings.ThemeLight.Background = System.Drawing.Color.FromArgb(255, 255, 255);

            // The lists show the default LED modes, so a later Apply keeps them.
            LedModeSelectedIndexDark = Array.FindIndex(_LedModeList, (item) => { return item.Value == _Settings.ThemeDark.LED_Mode; });
            // Finds index 3 for pulsed Dull. The setter then writes that mode into _ThemeLight and
            // raises ThemeLight.
            LedModeSelectedIndexLight = Array.FindIndex(_LedModeList, (item) => { return item.Value == _Settings.ThemeLight.LED_Mode; });

            // Saves at once, so the defaults reach the device without a separate Apply.
            _PpeDevice.Settings = _Settings;
            _PpeDevice.TheemeSave();
        }

        /// <summary>
        /// Ignores indexes outside the list, such as -1 from a failed FindIndex. Otherwise it
        /// notifies both properties, so controls bound to either stay in step.
        /// </summary>
        private void SetWheelActionSelectedIndex(int index)
        {
            if (index < _WheelActionList.Length && index >= 0)
            {
                _WheelActionSelectedIndex = index;
                this.RaisePropertyChanged(nameof(WheelActionSelectedIndex));

                // Uses the field itself, so WheelAction changes without a second range check.
                _WheelAction = _WheelActionList[_WheelActionSelectedIndex].Value;
                this.RaisePropertyChanged(nameof(WheelAction));
            }
        }

        /// <summary>
        /// Same range check as the wheel setter; a valid index also writes its LED mode into the
        /// dark theme object read at load.
        /// </summary>
        private void SetLedModeSelectedIndexDark(int index)
        {
            if (index < _LedModeList.Length && index >= 0)
            {
                _LedModeSelectedIndexDark = index;
                this.RaisePropertyChanged(nameof(LedModeSelectedIndexDark));

                var led_mode = _LedModeList[_LedModeSelectedIndexDark].Value;
                if (_ThemeDark != null)
                {
                    _ThemeDark.LED_Mode = led_mode;
                    // RaisePropertyChanged is used because the ThemeDark reference does not
                    // change, so RaiseAndSetIfChanged would not notify.
                    this.RaisePropertyChanged(nameof(ThemeDark));
                }
            }
        }

        /// <summary>
        /// Light-theme counterpart of SetLedModeSelectedIndexDark, writing into _ThemeLight and
        /// raising ThemeLight.
        /// </summary>
        private void SetLedModeSelectedIndexLight(int index)
        {
            if (index < _LedModeList.Length && index >= 0)
            {
                _LedModeSelectedIndexLight = index;
                this.RaisePropertyChanged(nameof(LedModeSelectedIndexLight));

                var led_mode = _LedModeList[_LedModeSelectedIndexLight].Value;
                if (_ThemeLight != null)
                {
                    _ThemeLight.LED_Mode = led_mode;
                    this.RaisePropertyChanged(nameof(ThemeLight));
                }
            }
        }

        /// <summary>
        /// Asks the converter for text with the invariant culture; a null result becomes "-".
        /// </summary>
        public string GetTypeString(PatchPadEvoWheelAction type)
        {
            return (string?)_ChannelChangeActionStringConverter.Convert(
                type, typeof(string), null!, CultureInfo.InvariantCulture) ?? "-";
        }

        private StringValuePair<PatchPadEvoWheelAction> GetFromWheelAction(PatchPadEvoWheelAction type)
        {
            // Pairs the converted text with the enum value, so a list entry shows the text and
            // Apply reads the value.
            return new StringValuePair<PatchPadEvoWheelAction>(GetTypeString(type), type);
        }

        private StringValuePair<PatchPadEvoLEDMode> GetFromLedMode(PatchPadEvoLEDMode type)
        {
            // Same conversion as GetTypeString, written out for the LED-mode enum, with the same
            // "-" fallback.
            return new StringValuePair<PatchPadEvoLEDMode>(
                (string?)_ChannelChangeActionStringConverter.Convert(
                type, typeof(string), null!, CultureInfo.InvariantCulture) ?? "-", type);
        }
    }
}
