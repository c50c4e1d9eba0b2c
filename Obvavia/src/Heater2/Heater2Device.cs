using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Timers;

namespace Obvavia.Heater2
{
	/// <summary>
	/// Represents a Heater 2 device.
	/// </summary>
	/// <seealso cref="Heater2Interface"/>
	public class Heater2Device : INotifyPropertyChanged, IDisposable
	{
		/// <summary>
		/// Matches the 40-character limit in Heater2Interface.SetDescription, so longer text is cut
		/// instead of rejected. More than six words still throws there.
		/// </summary>
		private const int TEXT_MAX = 40;

		private readonly Heater2Interface _Interface;
		private H2VolatileInfo? _Volatile;
		private readonly System.Timers.Timer _Timer;
		private double _Version;
		private HeaterType? _Type;
		private string? _Description;
		private string? _Uid;
		private bool _Connected;
		private H2DeviceSettings? _Settings;

		/// <summary>
		/// Raised when new data is available from the Heater.
		/// </summary>
		/// <seealso cref="H2VolatileInfo"/>
		public event EventHandler<H2VolatileInfoEventArgs>? NewVolatileData;
		/// <summary>
		/// Raised when the value for a setting in the <see cref="Heater2Device"/> class is changed.
		/// </summary>
		/// <seealso cref="SettingChangedEventArgs"/>
		public event EventHandler<SettingChangedEventArgs>? SettingChanged;

		/// <summary>
		/// Initializes a new instance of the <see cref="Heater2Device"/> class.
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="startTick"></param>
		public Heater2Device(DeviceConnection connection, bool startTick = true)
		{
			_Interface = new Heater2Interface(connection);
			_Description = "";
			ReadDataFromDevice();
			// The handler stops the timer while it polls and restarts it afterwards, so the 50 ms
			// counts from the end of one poll to the start of the next.
			_Timer = new System.Timers.Timer
			{
				Interval = 50
			};
			_Timer.Elapsed += Update_Timer_Elapsed;
			if (startTick)
				_Timer.Start();
		}

		#region Getters

		public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;

		/// <summary>
		/// The name of the underlying connection
		/// </summary>
		public string ConnectionName => _Interface.Connection.ConnectionName;

		/// <summary>
		/// The name to use when logging messages to the device.
		/// </summary>
		public string LoggingDeviceName => ConnectionName;

		/// <summary>
		/// Get the device firmware version number.
		/// </summary>
		public double Version => _Version;
		/// <summary>
		/// Gets a value indicating the object that communicates with the device.
		/// </summary>
		/// <seealso cref="Heater2Interface"/>
		public Heater2Interface Interface => _Interface;
		/// <summary>
		/// Gets a value indicating the most recent device volatile information.
		/// 
		/// To acquire this information the <see cref="Heater2Device"/> class must request
		/// this information, this value must be requested in a separate thread. Acquire new 
		/// events by polling this value or use the NewVolatileData event.
		/// </summary>
		/// <seealso cref="H2VolatileInfo"/>
		public H2VolatileInfo? VolatileInfo => _Volatile;

		/// <summary>
		/// Gets a 96 bit unique identifier used to identify different hardware
		/// in CAN networks.
		/// 
		/// This value is greate than or equal to 12 bytes.
		/// </summary>
		public string? UID => _Uid;
		public HeaterType? Type
		{
			get => _Type;
			// Null is ignored. The cached type and the notification change only when the device
			// acknowledges.
			set
			{
				if (value != null)
				{
					if (_Interface.SetHeaterType(TypeToRawType((HeaterType)value)))
					{
						_Type = value;
						NotifySettingChanged();
					}
				}
			}
		}
		public string? Description
		{
			get => _Description;
			set
			{
				if (value != null)
				{
					_Interface.SetDescription((value.Length <= TEXT_MAX) ? value : value[..TEXT_MAX]);
					_Description = value;
					NotifySettingChanged();
				}
			}
		}
		public double TargetTemperature
		{
			// Read back from the last poll, so a newly set target shows only after the next tick.
			// Before the first poll this reads 0.
			get => _Volatile?.TargetTemperature ?? 0;
			set
			{
				if (_Interface.SetTargetTemperature(value))
				{
					NotifySettingChanged();
				}
			}
		}

		public bool HeaterEnabled
		{
			// Same as TargetTemperature: false until the first poll, and a set value appears only
			// once it has been polled.
			get => _Volatile?.HeaterEnabled ?? false;
			set
			{
				{
					if (_Interface.SetHeaterEnabled(value))
						NotifySettingChanged();
				}
			}
		}

		public H2DeviceSettings Settings
		{
			// Queries the device on first read only. Later reads return that cache until
			// GetSettings is called again.
			get
			{
				if (_Settings == null)
				{
					_Settings = GetSettings();
				}
				return _Settings;
			}
		}

		#endregion Getters

		internal int TickErrorCount { get; set; }

		/// <summary>
		/// Start new volatile data events.
		/// 
		/// This is done automatically during construction by default.
		/// </summary>
		public void StartTick()
		{
			if (!_Timer.Enabled)
				_Timer.Start();
		}

		/// <summary>
		/// Each field is its own device exchange, so VMODE and VONSTATE are each asked twice. The
		/// result replaces the cached Settings.
		/// </summary>
		public H2DeviceSettings GetSettings()
		{
			var settings = new H2DeviceSettings
			{
				HeaterType = RawTypeToType(_Interface.GetHeaterType()),
				Description = _Interface.GetDescription(),

				MaximumHeaterTemperature = _Interface.GetMaximumHeaterTemperature(),
				MaximumTemperatureDifference = _Interface.GetMaximumTemperatureDifference(),

				PidGains = _Interface.GetPIDGains(),

				ValveTTL = _Interface.GetVTTL(),
				ValveMode = _Interface.GetVMode(),
				ValveOnState = _Interface.GetVOnState(),

				MaxCurrent = _Interface.GetMaximumCurrentMilliAmps(),
				VLow = _Interface.GetVLow(),
				VHigh = _Interface.GetVHigh(),
				VTime = _Interface.GetVTime(),
				VMode = _Interface.GetVMode(),
				VOnState = _Interface.GetVOnState()
			};

			_Settings = settings;
			return settings;
		}

		/// <summary>
		/// Releases all resources used by this <see cref="Heater2Device"/> class.
		/// </summary>
		public void Dispose()
		{
			_Timer.Stop();
			_Timer.Dispose();
			_Interface.Dispose();
		}

		/// <summary>
		/// Runs on a thread pool thread, so NewVolatileData handlers must marshal to a UI thread
		/// themselves. Exceptions are counted in TickErrorCount and swallowed so polling continues.
		/// </summary>
		private void Update_Timer_Elapsed(object? sender, ElapsedEventArgs e)
		{
			_Timer.Stop();
			try
			{
				_Volatile = _Interface.GetVolatileInfo();
				if (_Volatile != null)
				{
					NewVolatileData?.Invoke(this, new H2VolatileInfoEventArgs(_Volatile));

				}
			}
			catch (Exception)
			{
				TickErrorCount++;
			}

			// Connected means fewer than 5 timeouts on the connection. The event fires only on a
			// change, starting from false.
			var con = _Interface.Connection.TimeoutCount < 5;

			if (con != _Connected)
			{
				_Connected = con;
				ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(_Connected));
			}

			_Timer.Start();
		}

		/// <summary>
		/// CallerMemberName supplies the property name, which is raised as both SettingChanged and
		/// PropertyChanged.
		/// </summary>
		private void NotifySettingChanged([CallerMemberName] string? setting = null)
		{
			if (setting != null)
			{
				SettingChanged?.Invoke(this, new SettingChangedEventArgs(setting));
				OnPropertyChanged(setting);
			}
		}

		private void ReadDataFromDevice()
		{
			_Uid = Interface.GetUID();
			_Version = Interface.GetVersion() ?? 0.0;
			_Type = RawTypeToType(_Interface.GetHeaterType());
			// Without a reply the description keeps the value set in the constructor.
			var desc = _Interface.GetDescription();
			if (desc != null)
			{
				_Description = desc;
			}
		}

		/// <summary>
		/// The device reports the type as 4 plus the enum index in hundredths: 4.02 gives Round(402
		/// - 400) = 2, SliceMate. Round absorbs binary error such as 401.99999. Null, values
		/// outside 4 (included) to 5, and indices past the last member give null.
		/// </summary>
		internal static HeaterType? RawTypeToType(double? type)
		{
			HeaterType? result = null;
			if (type >= 4 && type < 5)
			{
				var raw = (int)Math.Round((type.Value * 100) - 400);
				var max = Enum.GetValues<HeaterType>().Max();
				if (raw <= (int)max)
					result = (HeaterType)raw;
			}
			return result;
		}

		/// <summary>
		/// Inverse of RawTypeToType: Peltier (1) becomes 401 / 100 = 4.01.
		/// </summary>
		private static double TypeToRawType(HeaterType type) => (400 + (int)type) / 100.0;

		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler? PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string name = null!)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		#endregion INotifyPropertyChanged
	}

	/// <summary>
	/// Order matters, because the stability byte in volatile data is cast straight to these values.
	/// </summary>
	public enum H2Stability
	{
		NotStable,
		StableNotAtTemperature,
		StableAtTemperature
	}

	/// <summary>
	/// The member index is sent as hundredths in the raw type, so reordering or inserting members
	/// changes the values sent to the device.
	/// </summary>
	public enum HeaterType
	{
		/// <summary>
		/// The standard resistive type.
		/// </summary>
		Resistive,
		/// <summary>
		/// A Peltier type heater.
		/// </summary>
		Peltier,
		/// <summary>
		/// SliceMate type heater.
		/// </summary>
		SliceMate,
		/// <summary>
		/// A heater class matching 
		/// a smaller Slice nuber not otherwise 
		/// supported.
		/// </summary>
		ObvaviaLow,
		/// <summary>
		/// A heater class matching 
		/// a higher Slice nuber not otherwise 
		/// supported.
		/// </summary>
		ObvaviaHigh,
		// Heater types named by LinLab 3 (H2SettingsViewModel); raw types 4.05 to 4.09.
		DualCoaxBluTacCoplanar,
		DualCoaxNonMagnetic,
		SingleCoaxCrossbar,
		TripleCoaxMagnetic,
		TripleCoaxNonMagnetic,
	}

	/// <summary>
	/// Heater2Interface reads and writes these as the letters O, P and S.
	/// </summary>
	public enum H2ValveMode
	{
		AllOff,
		Previous,
		State,
	}
}
