namespace Obvavia.Heater2
{
	/// <summary>
	/// Represents the H2 heater devices volatile data.
	/// </summary>
	public class H2VolatileInfo
	{
		/// <summary>
		/// Every field is readonly, so each instance is a fixed snapshot. A handler may keep it
		/// while later polls replace the device's reference.
		/// </summary>
		private readonly double _BathTemperature;
		private readonly double _HeaterTemperature;
		private readonly ushort _CurrentMonitor;
		private readonly ushort _HeaterOutputCurrent;
		private readonly byte _ValveRawState;
		private readonly double _TargetTemperature;
		private readonly bool _HeaterEnabled;
		private readonly double _Raw;
		private readonly double _Ps;
		private readonly double _Is;
		private readonly double _Ds;
		private readonly H2Stability _Stable;
		private readonly bool _Dry;		//a value of true indicates a dry error.

		/// <summary>
		/// Fields are read by position from the reply to "V", so these indices must follow the
		/// device's reply layout. Index 5 is never read.
		/// </summary>
		public H2VolatileInfo(IResponseConverter response)
		{
			_BathTemperature = response.GetArgument<double>(0);
			_HeaterTemperature = response.GetArgument<double>(1);
			_CurrentMonitor = response.GetArgument<ushort>(2);
			_HeaterOutputCurrent = response.GetArgument<ushort>(3);
			_ValveRawState = response.GetArgument<byte>(4);
			_TargetTemperature = response.GetArgument<double>(6);
			_HeaterEnabled = response.GetArgument<bool>(7);
			_Raw = response.GetArgument<double>(8);
			_Ps = response.GetArgument<double>(9);
			_Is = response.GetArgument<double>(10);
			_Ds = response.GetArgument<double>(11);
			// The byte is cast without a range check. 0, 1 and 2 are H2Stability members, and any
			// higher value stays an unnamed enum value.
			_Stable = (H2Stability)response.GetArgument<byte>(12);
			_Dry = response.GetArgument<bool>(13);
		}

		#region Getters

		/// <summary>
		/// the current bath temperature.
		/// </summary>
		public double BathTemperature => _BathTemperature;

		/// <summary>
		/// the current heater temperature.
		/// </summary>
		public double HeaterTemperature => _HeaterTemperature;

		/// <summary>
		/// average A/D reading from heater input.
		/// </summary>
		public ushort CurrentMonitor => _CurrentMonitor;

		/// <summary>
		/// output current (in mA) for whichever heater type is installed.
		/// </summary>
		public ushort HeaterOutputCurrent => _HeaterOutputCurrent;

		/// <summary>
		/// the raw value indicating which valve states are currently on.
		/// </summary>
		public byte ValveRawState => _ValveRawState;

		/// <summary>
		/// the target temperature for the heater.
		/// </summary>
		public double TargetTemperature => _TargetTemperature;

		/// <summary>
		/// indicates if the heater is enabled or disabled.
		/// </summary>
		public bool HeaterEnabled => _HeaterEnabled;

		/// <summary>
		/// requested output current prior to limiting.
		/// </summary>
		public double Raw => _Raw;

		/// <summary>
		/// proportional gain term.
		/// </summary>
		public double Ps => _Ps;

		/// <summary>
		/// integral gain term.
		/// </summary>
		public double Is => _Is;

		/// <summary>
		/// derivative gain term.
		/// </summary>
		public double Ds => _Ds;

		/// <summary>
		/// indicates the stability of the controller.
		/// </summary>
		public H2Stability Stable => _Stable;

		/// <summary>
		/// a value of true indicates a dry error.
		/// </summary>
		public bool Dry => _Dry;

		#endregion Getters

		/// <summary>
		/// One line for logging, with the fields in constructor order as Name: value pairs joined
		/// by commas.
		/// </summary>
		public override string ToString()
		{
			return $"BathTemperature: {BathTemperature}, " +
				$"HeaterTemperature: {HeaterTemperature}, " +
				$"CurrentMonitor: {CurrentMonitor}, " +
				$"HeaterOutputCurrent: {HeaterOutputCurrent}, " +
				$"ValveRawState: {ValveRawState}, " +
				$"TargetTemperature: {TargetTemperature}, " +
				$"HeaterEnabled: {HeaterEnabled}, " +
				$"Raw: {Raw}, " +
				$"Ps: {Ps}, " +
				$"Is: {Is}, " +
				$"Ds: {Ds}, " +
				$"Stable: {Stable}, " +
				$"Dry: {Dry}";
		}
	}

	/// <summary>
	/// Carries one snapshot to NewVolatileData handlers.
	/// </summary>
	public class H2VolatileInfoEventArgs : EventArgs
	{
		public H2VolatileInfo VolatileInfo { get; }

		public H2VolatileInfoEventArgs(H2VolatileInfo info)
		{
			VolatileInfo = info;
		}
	}
}
