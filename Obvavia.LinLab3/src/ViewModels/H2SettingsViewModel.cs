/*
 * Edits a heater device's type, description, temperature limits and PID gains. Settings are read
 * from the device once at construction. Apply writes back only the values that differ from the
 * device's cached settings, on a background task, and then re-reads them. _DeviceType and
 * _DeviceTypeSelectedIndex are kept in step by SetDeviceType and SetDeviceTypeSelectedIndex. After
 * loading, choosing another type resets every field to that type's defaults.
 */
using Material.Styles;
using ReactiveUI;
using Obvavia.Heater2;
using Obvavia.LinLab3.Converters;
using Obvavia.LinLab3.Util;
using System.Globalization;
using System.Threading.Tasks;

namespace Obvavia.LinLab3.ViewModels
{
    public class H2SettingsViewModel : SettingsViewModelBase
    {
        private Heater2Device _Heater2Device;
        private H2DeviceSettings _Settings;

        private string _Description;
        private double _MaximumHeaterTemperature;
        private double _MaximumTemperatureDifference;
        private double _PGain;
        private double _IGain;
        private double _DGain;
        private HeaterType _DeviceType;

        private int _DeviceTypeSelectedIndex;
        /// <summary>
        /// Position in this array is the value of DeviceTypeSelectedIndex, so reordering it changes
        /// which index means which type.
        /// </summary>
        private readonly StringValuePair<HeaterType>[] _DeviceTypeList;
        private readonly TypeDynamicResourceStringConverter _DeviceTypeStringConverter;

        /// <summary>
        /// Stays false while device values are loaded, so the type selection made during loading
        /// does not run Defaults and overwrite them.
        /// </summary>
        private bool _Loaded;

        public H2SettingsViewModel()
        {
            _Description = "";
            _DeviceTypeStringConverter = new TypeDynamicResourceStringConverter();

            _DeviceTypeList = [
                GetFromType(HeaterType.DualCoaxBluTacCoplanar),
                GetFromType(HeaterType.DualCoaxNonMagnetic),
                GetFromType(HeaterType.SingleCoaxCrossbar),
                GetFromType(HeaterType.TripleCoaxMagnetic),
                GetFromType(HeaterType.TripleCoaxNonMagnetic)];

            _Loaded = false;
        }

        public H2SettingsViewModel(Heater2Device heater): this()
        {
            _Heater2Device = heater;

            // Construction queries the device synchronously through LoadValuesFromDevice.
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
        /// GetSettings is called before reading Settings so the cache is current. Settings that are
        /// null leave the field defaults of 0 and an empty description. Fields are written
        /// directly, so no change notifications are raised apart from the type index.
        /// </summary>
        private void LoadValuesFromDevice()
        {
            if (_Heater2Device != null)
            {
                _Heater2Device.GetSettings();
                _Settings = _Heater2Device.Settings;

                if (_Settings.HeaterType != null)
                {
                    // _DeviceType is set before SetDeviceType, so the type-change branch there is
                    // skipped and only the selected index moves.
                    _DeviceType = (HeaterType)_Settings.HeaterType;

                    SetDeviceType(_DeviceType);
                }

                _Description = _Settings.Description != null ? _Settings.Description : "";

                if (_Settings.MaximumHeaterTemperature != null)
                    _MaximumHeaterTemperature = (double)_Settings.MaximumHeaterTemperature;

                if (_Settings.MaximumTemperatureDifference != null)
                    _MaximumTemperatureDifference = (double)_Settings.MaximumTemperatureDifference;

                if (_Settings.PidGains != null)
                {
                    _PGain = _Settings.PidGains.P;
                    _IGain = _Settings.PidGains.I;
                    _DGain = _Settings.PidGains.D;
                }

                _Loaded = true;
            }
        }

        /// <summary>
        /// Fire-and-forget on the thread pool, so Apply returns before any write completes. Each
        /// edited value is compared with the device's cached settings and sent only if it differs.
        /// The three gains are sent together when any one differs or none are stored. The final
        /// GetSettings refreshes the cache for the next comparison.
        /// </summary>
        public override void Apply()
        {
            Task.Run(() =>
            {
                if (_Heater2Device != null)
                {
                    if (_Heater2Device.Settings.HeaterType != DeviceType)
                        _Heater2Device.Type = DeviceType;

                    // A null stored description never equals the edited text, so it is always
                    // sent.
                    if (!Description.Equals(_Heater2Device.Settings.Description))
                        _Heater2Device.Description = Description;

                    if (_Heater2Device.Settings.MaximumHeaterTemperature != MaximumHeaterTemperature)
                        _Heater2Device.Interface.SetMaximumHeaterTemperature(MaximumHeaterTemperature);

                    if (_Heater2Device.Settings.MaximumTemperatureDifference != MaximumTemperatureDifference)
                        _Heater2Device.Interface.SetMaximumTemperatureDifference(MaximumTemperatureDifference);

                    if (_Heater2Device.Settings.PidGains == null ||
                        _Heater2Device.Settings.PidGains.P != PGain ||
                        _Heater2Device.Settings.PidGains.I != IGain ||
                        _Heater2Device.Settings.PidGains.D != DGain)
                        _Heater2Device.Interface.SetPIDGains(new H2PIDGains(PGain, IGain, DGain));

                    _Heater2Device.GetSettings();
                }

                return;
            });
        }

        /// <summary>
        /// Sets the description to the type's label, the limits to 65 and 40, and gains by type.
        /// The two dual types and the single crossbar type share 30, 0.07 and 5. Types not listed
        /// in the switch keep their current gains.
        /// </summary>
        public override void Defaults()
        {
            Description = GetTypeString(DeviceType);
            MaximumHeaterTemperature = 65;
            MaximumTemperatureDifference = 40;

            switch (DeviceType)
            {
                case HeaterType.DualCoaxBluTacCoplanar:
                case HeaterType.DualCoaxNonMagnetic:
                case HeaterType.SingleCoaxCrossbar:
                    PGain = 30;
                    IGain = 0.07;
                    DGain = 5;
                    break;

                case HeaterType.TripleCoaxMagnetic:
                    PGain = 8;
                    IGain = 0.07;
                    DGain = 5;
                    break;

                case HeaterType.TripleCoaxNonMagnetic:
                    PGain = 13;
                    IGain = 0.09;
                    DGain = 5;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Linear search; a type not in DeviceTypeList leaves both the index and _DeviceType
        /// unchanged.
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
        /// Unchanged or out-of-range indices are ignored. On a real type change, the description is
        /// replaced only if it still matches the old type's label, case-insensitively. Once loaded,
        /// Defaults then overwrites the description, limits and gains anyway.
        /// </summary>
        private void SetDeviceTypeSelectedIndex(int index)
        {
            if (_DeviceTypeSelectedIndex != index)
            {
                if (index < DeviceTypeList.Length && index >= 0)
                {
                    _DeviceTypeSelectedIndex = index;

                    this.RaisePropertyChanged(nameof(DeviceTypeSelectedIndex));

                    HeaterType type = DeviceTypeList[_DeviceTypeSelectedIndex].Value;

                    if (type != _DeviceType)
                    {
                        if (Description.ToLower().Equals(GetTypeString(_DeviceType).ToLower()))
                            Description = GetTypeString(type);

                        _DeviceType = type;

                        this.RaisePropertyChanged(nameof(DeviceType));
                    }

                    if (_Loaded)
                        Defaults();
                }
            }
        }

        private string GetTypeString(HeaterType type)
        {
            // Falls back to "-" when the converter returns null.
            return (string)_DeviceTypeStringConverter.Convert(type, typeof(string), null, CultureInfo.InvariantCulture) ?? "-";
        }

        private StringValuePair<HeaterType> GetFromType(HeaterType type)
        {
            return new(GetTypeString(type), type);
        }
    }
}
