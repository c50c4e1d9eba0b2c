/*
 * Edits a heater device's stored settings (type, description, temperature limits, PID gains) for a
 * settings window. Constructing with a device reads its settings into fields. The UI then edits
 * those through notifying properties, and the type is chosen by index into five label/type pairs.
 * Once loading has finished, any type change resets the limits and gains to that type's defaults.
 * Apply sends only the values that differ from the device's cached settings, on a background task,
 * and then re-reads them.
 */
using System;
using System.Threading.Tasks;
using ReactiveUI;
using Obvavia.Heater2;
using Obvavia.LinLab3.Converters;
using Obvavia.LinLab3.Util;

namespace Obvavia.LinLab3.ViewModels
{
    public class H2SettingsViewModel : SettingsViewModelBase
    {
        private Heater2Device? _Heater2Device;
        private H2DeviceSettings _Settings;
        private string _Description;
        private double _MaximumHeaterTemperature;
        private double _MaximumTemperatureDifference;
        private double _PGain;
        private double _IGain;
        private double _DGain;
        private ushort _MaxCurrent;
        private HeaterType _DeviceType;
        private int _DeviceTypeSelectedIndex;
        private StringValuePair<HeaterType>[] _DeviceTypeList;
        private string? _Message;
        private TypeDynamicResourceStringConverter _DeviceTypeStringConverter;
        /// <summary>
        /// False until device values have been loaded. While false, type changes do not run
        /// Defaults, so loading a device's type cannot overwrite its stored gains.
        /// </summary>
        private bool _Loaded;

        public H2SettingsViewModel()
            : base()
        {
            _Description = "";
            _DeviceTypeStringConverter = new TypeDynamicResourceStringConverter();
            // The order fixes the index mapping used by DeviceTypeSelectedIndex: 0 is H2025
            // through 4 is Tri_Heater.
            _DeviceTypeList = new[]
            {
                GetFromType(HeaterType.H2025),
                GetFromType(HeaterType.H2250),
                GetFromType(HeaterType.H2500),
                GetFromType(HeaterType.MicroP5),
                GetFromType(HeaterType.Tri_Heater),
            };
            _Loaded = false;
        }
        public H2SettingsViewModel(Heater2Device heater)
            : this()
        {
            _Heater2Device = heater;
            LoadValuesFromDevice();
        }
        public StringValuePair<HeaterType>[] DeviceTypeList => _DeviceTypeList;
        public int DeviceTypeSelectedIndex
        {
            get => _DeviceTypeSelectedIndex;
            set => SetDeviceTypeSelectedIndex(value);
        }
        public HeaterType DeviceType
        {
            get => _DeviceType;
            set => SetDeviceType(value);
        }
        public string Description
        {
            get => _Description;
            set => this.RaiseAndSetIfChanged(ref _Description, value);
        }
        public double MaximumHeaterTemperature
        {
            get => _MaximumHeaterTemperature;
            set => this.RaiseAndSetIfChanged(ref _MaximumHeaterTemperature, value);
        }
        public double MaximumTemperatureDifference
        {
            get => _MaximumTemperatureDifference;
            set => this.RaiseAndSetIfChanged(ref _MaximumTemperatureDifference, value);
        }
        public double PGain
        {
            get => _PGain;
            set => this.RaiseAndSetIfChanged(ref _PGain, value);
        }
        public double IGain
        {
            get => _IGain;
            set => this.RaiseAndSetIfChanged(ref _IGain, value);
        }
        public double DGain
        {
            get => _DGain;
            set => this.RaiseAndSetIfChanged(ref _DGain, value);
        }

        /// <summary>
        /// GetSettings runs before Settings is read so the cache is current. Fields are written
        /// directly without notifications, and any value the device leaves null keeps its previous
        /// value (zero on a new instance). _DeviceType is assigned before SetDeviceType, so that
        /// call only moves the index and leaves the description untouched.
        /// </summary>
        private void LoadValuesFromDevice()
        {
            if (_Heater2Device != null)
            {
                _Heater2Device.GetSettings();
                _Settings = _Heater2Device.Settings;
                if (_Settings.HeaterType.HasValue)
                {
                    _DeviceType = _Settings.HeaterType.Value;
                    SetDeviceType(_DeviceType);
                }
                if (_Settings.Description == null)
                {
                    _Description = "";
                }
                else
                {
                    _Description = _Settings.Description;
                }
                if (_Settings.MaximumHeaterTemperature.HasValue)
                {
                    _MaximumHeaterTemperature = _Settings.MaximumHeaterTemperature.Value;
                }
                if (_Settings.MaximumTemperatureDifference.HasValue)
                {
                    _MaximumTemperatureDifference = _Settings.MaximumTemperatureDifference.Value;
                }
                if (_Settings.PidGains != null)
                {
                    _PGain = _Settings.PidGains.P;
                    _IGain = _Settings.PidGains.I;
                    _DGain = _Settings.PidGains.D;
                }
                // Set only when a device exists, so a view model built without one never applies
                // defaults on type change.
                _Loaded = true;
            }
        }
        /// <summary>
        /// Fire-and-forget: the caller returns before anything is sent, and any exception stays
        /// inside the discarded task. Comparing nullable cached values with plain doubles treats a
        /// missing cached value as different, so it is written. Likewise Equals with a null cached
        /// description returns false and writes the description.
        /// </summary>
        public override void Apply()
        {
            _ = Task.Run(() =>
            {
                if (_Heater2Device != null)
                {
                    if (_Heater2Device.Settings.HeaterType != DeviceType)
                    {
                        _Heater2Device.Type = DeviceType;
                    }
                    if (!Description.Equals(_Heater2Device.Settings.Description))
                    {
                        _Heater2Device.Description = Description;
                    }
                    if (_Heater2Device.Settings.MaximumHeaterTemperature != MaximumHeaterTemperature)
                    {
                        _Heater2Device.Interface.SetMaximumHeaterTemperature(MaximumHeaterTemperature);
                    }
                    if (_Heater2Device.Settings.MaximumTemperatureDifference != MaximumTemperatureDifference)
                    {
                        _Heater2Device.Interface.SetMaximumTemperatureDifference(MaximumTemperatureDifference);
                    }
                    if (_Heater2Device.Settings.PidGains == null || _Heater2Device.Settings.PidGains.P != PGain || _Heater2Device.Settings.PidGains.I != IGain || _Heater2Device.Settings.PidGains.D != DGain)
                    {
                        _Heater2Device.Interface.SetPIDGains(new H2PIDGains(PGain, IGain, DGain));
                    }
                    // Refreshes the device's cached settings so later comparisons use the values
                    // just written.
                    _Heater2Device.GetSettings();
                }
            });
        }
        /// <summary>
        /// Goes through the property setters, so every change is notified. Types outside the switch
        /// keep their current gains but still get the type label and the 65 and 40 limits.
        /// </summary>
        public override void Defaults()
        {
            Description = GetTypeString(DeviceType);
            MaximumHeaterTemperature = 65;
            MaximumTemperatureDifference = 40;
            switch (DeviceType)
            {
            case HeaterType.H2025:
            case HeaterType.H2250:
            case HeaterType.H2500:
                PGain = 30;
                IGain = 0.07;
                DGain = 5;
                break;
            case HeaterType.MicroP5:
                PGain = 8;
                IGain = 0.07;
                DGain = 5;
                break;
            case HeaterType.Tri_Heater:
                PGain = 13;
                IGain = 0.09;
                DGain = 5;
                break;
            }
        }
        /// <summary>
        /// Selects the list entry holding the type. A type not in the list changes nothing.
        /// </summary>
        private void SetDeviceType(HeaterType type)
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
        /// Ignores the current index and out-of-range values such as -1 from a cleared selection.
        /// </summary>
        private void SetDeviceTypeSelectedIndex(int index)
        {
            if (_DeviceTypeSelectedIndex != index && index < DeviceTypeList.Length && index >= 0)
            {
                _DeviceTypeSelectedIndex = index;
                this.RaisePropertyChanged(nameof(DeviceTypeSelectedIndex));
                HeaterType value = DeviceTypeList[_DeviceTypeSelectedIndex].Value;
                if (value != _DeviceType)
                {
                    // A description equal, ignoring case, to the old type's label follows the type
                    // change, so custom descriptions are kept. Once _Loaded is true, Defaults also
                    // sets Description to the new label.
                    if (Description.ToLower().Equals(GetTypeString(_DeviceType).ToLower()))
                    {
                        Description = GetTypeString(value);
                    }
                    _DeviceType = value;
                    this.RaisePropertyChanged(nameof(DeviceType));
                }
                if (_Loaded)
                {
                    Defaults();
                }
            }
        }
        private string GetTypeString(HeaterType type)
        {
            // Returns "-" when the converter's result is not a string.
            return _DeviceTypeStringConverter.Convert(type, typeof(string), null, System.Globalization.CultureInfo.InvariantCulture) as string ?? "-";
        }
        private StringValuePair<HeaterType> GetFromType(HeaterType type)
        {
            return new StringValuePair<HeaterType>(GetTypeString(type), type);
        }
    }
}
