/*
 * Holds a snapshot of heater configuration that Heater2Device.GetSettings fills from
 * Heater2Interface reads. The nullable members stay null when the matching read returns nothing,
 * and the PID gains travel as one mutable three-value object.
 */
namespace Obvavia.Heater2
{
	public class H2DeviceSettings
	{
		internal H2DeviceSettings() { }

		public HeaterType? HeaterType { get; set; }
		public string? Description { get; set; }

		// can't be incorporated into the class, this information has to be read from the device.
		public double? MaximumHeaterTemperature { get; set; }
		public double? MaximumTemperatureDifference { get; set; }

		public H2PIDGains? PidGains { get; set; }

		public bool? ValveTTL { get; set; }
		public H2ValveMode? ValveMode { get; set; }
		public byte? ValveOnState { get; set; }

		/// <summary>
		/// Unlike the nullable members above, these always hold a value, because GetSettings fills
		/// them from interface getters with non-nullable return types.
		/// </summary>
		public ushort MaxCurrent { get; set; }
		public byte VLow { get; set; }
		public byte VHigh { get; set; }
		public uint VTime { get; set; }
		public H2ValveMode VMode { get; set; }
		public byte VOnState { get; set; }
	}

	public class H2PIDGains
	{
		private double _P, _I, _D;

		public H2PIDGains(double p, double i, double d)
		{
			_P = p;
			_I = i;
			_D = d;
		}

		public double P { get => _P; set => _P = value; }
		public double I { get => _I; set => _I = value; }
		public double D { get => _D; set => _D = value; }

		public override string ToString()
		{
			return $"{_P},{_I},{_D}";
		}
	}
}
