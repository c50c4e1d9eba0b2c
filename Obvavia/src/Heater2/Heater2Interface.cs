/*
 * Wraps a DeviceConnection with one method per heater text command. Getters send the command name
 * and parse the reply. Setters append their arguments with CommandBuilder and return whatever
 * SendLineSet reports. GetVolatileInfo is the polled read that the Heater2Device timer calls, and
 * H2VolatileInfo parses its reply by argument position. The class holds no state beyond the
 * connection, so call order is left to callers. Dispose disposes the connection passed to the
 * constructor, so that connection cannot be reused afterwards.
 */
using System.Text.RegularExpressions;

namespace Obvavia.Heater2
{
	/// <summary>
	/// Represents the interface to the Heater 2 device.
	/// </summary>
	public partial class Heater2Interface : IDisposable
	{
		private readonly DeviceConnection _Connection;

		public Heater2Interface(DeviceConnection connection)
		{
			_Connection = connection;
		}

		public DeviceConnection Connection => _Connection;

		public H2VolatileInfo? GetVolatileInfo()
		{
			H2VolatileInfo? info = null;
			// A null reply gives a null result, and the device timer then skips raising
			// NewVolatileData for that tick.
			var resp = _Connection.SendLineGetResponse("V");
			if (resp != null)
			{
				info = new H2VolatileInfo(resp);
			}
			return info;
		}
		public bool SetTargetTemperature(double value)
		{
			CommandBuilder com = new("TARGET");
			com.Add(value);
			return _Connection.SendLineSet(com);
		}
		public bool SetHeaterEnabled(bool enable)
		{
			CommandBuilder com = new("ENABLE");
			com.Add(enable);
			return _Connection.SendLineSet(com);
		}

		#region Device Information Commands

		public string? GetHardwareRevision()
		{
			CommandBuilder get = new("HWREV");
			return _Connection.SendLineGetLine(get);
		}

		public string? GetSerialNumber()
		{
			CommandBuilder get = new("SERIAL");
			return _Connection.SendLineGetLine(get);
		}

		public string? GetUID()
		{
			CommandBuilder get = new("UID");
			return _Connection.SendLineGetLine(get);
		}
		public double? GetVersion()
		{
			return _Connection.SendLineGetValue<double>("VER");
		}
		public string? GetDescription()
		{
			return _Connection.SendLineGetLine("DESC");
		}
		public bool SetDescription(string value)
		{
			var allSet = false;
			// Every character above U+007F is removed before the checks, so the limits apply to
			// the cleaned text; for example "Bath é1" becomes "Bath 1".
			value = RemoveNonASCII().Replace(value, "");
			// Split(null) splits on any whitespace, so consecutive spaces create empty entries
			// that count toward the limit of 6 words. Heater2Device.Description cuts the text to
			// 40 characters first, so through that path only the word count can throw.
			if (value.Split(null).Length <= 6 && value.Length <= 40)
			{
				CommandBuilder com = new("DESC");
				com.Add(value);
				var resp = _Connection.SendLineGetResponse(com);
				// Success requires an acknowledge reply, not just any reply; every other reply
				// leaves the result false.
				if (resp != null && resp.IsAcknowledge)
					allSet = true;
			}
			else
			{
				throw new ArgumentException("value must be less than or equal to 6 words and less than or equal to 40 characters");
			}
			return allSet;
		}
		public double? GetHeaterType()
		{
			return _Connection.SendLineGetValue<double>("TYPE");
		}
		public bool SetHeaterType(double value)
		{
			CommandBuilder com = new("TYPE");
			com.Add(value);
			return _Connection.SendLineSet(com);
		}

		#endregion Device Information Commands

		#region Maximum Value Commands

		public double? GetMaximumHeaterTemperature()
		{
			return _Connection.SendLineGetValue<double>("MAXH");
		}
		public bool SetMaximumHeaterTemperature(double value)
		{
			CommandBuilder com = new("MAXH");
			com.Add(value);
			return _Connection.SendLineSet(com);
		}
		public double? GetMaximumTemperatureDifference()
		{
			return _Connection.SendLineGetValue<double>("MAXDIF");
		}
		public bool SetMaximumTemperatureDifference(double value)
		{
			CommandBuilder com = new("MAXDIF");
			com.Add(value);
			return _Connection.SendLineSet(com);
		}
		public ushort GetMaximumCurrentMilliAmps()
		{
			return _Connection.SendLineGetValue<ushort>("MAXC");
		}
		public bool SetMaximumCurrentMilliAmps(ushort value)
		{
			CommandBuilder com = new("MAXC");
			com.Add(value);
			return _Connection.SendLineSet(com);
		}

		#endregion Maximum Value Commands

		#region PID Commands

		public H2PIDGains? GetPIDGains()
		{
			H2PIDGains? gains = null;
			var resp = _Connection.SendLineGetResponse("PIDGAINS");
			// Any reply without exactly three arguments yields null rather than partial gains.
			if (resp != null && resp.Count == 3)
			{
				gains = new H2PIDGains(resp.GetArgument<double>(0), resp.GetArgument<double>(1), resp.GetArgument<double>(2));
			}
			return gains;
		}
		public bool SetPIDGains(H2PIDGains value)
		{
			CommandBuilder com = new("PIDGAINS");
			// The order P, I, D matches the argument positions that GetPIDGains reads back.
			com.Add(value.P);
			com.Add(value.I);
			com.Add(value.D);
			return _Connection.SendLineSet(com);
		}

		#endregion PID Commands

		#region Bath Commands

		public double GetBathOffset()
		{
			return _Connection.SendLineGetValue<double>("BOFFSET");
		}
		public bool SetBathOffset(double value)
		{
			// SetBathOffset sends BOFFSET R with the value, while CalibrateBathOffset sends plain
			// BOFFSET; the two commands differ only in that token.
			CommandBuilder com = new("BOFFSET R");
			com.Add(value);
			return _Connection.SendLineSet(com);
		}
		public bool CalibrateBathOffset(double value)
		{
			CommandBuilder com = new("BOFFSET");
			com.Add(value);
			return _Connection.SendLineSet(com);
		}
		public bool CalibrateBathSensor(double r1, double t1, double r2, double t2, double r3, double t3)
		{
			CommandBuilder com = new("BCAL");
			// The three pairs are sent interleaved as r1 t1 r2 t2 r3 t3, so each pair must stay
			// together in the argument order.
			com.Add(r1); com.Add(t1);
			com.Add(r2); com.Add(t2);
			com.Add(r3); com.Add(t3);
			return _Connection.SendLineSet(com);
		}

		#endregion Bath Commands

		#region PID Control Commands

		public uint? GetPIDTick()
		{
			return _Connection.SendLineGetValue<uint>("PIDTICK");
		}
		public bool SetPIDTick(uint value)
		{
			CommandBuilder com = new("PIDTICK");
			com.Add(value);
			return _Connection.SendLineSet(com);
		}

		#endregion PID Control Commands

		#region Valve Commands

		public byte GetValves()
		{
			return _Connection.SendLineGetValue<byte>("VALVE R");
		}
		public byte GetValvesPresent()
		{
			return _Connection.SendLineGetValue<byte>("VPRESENT");
		}
		public bool SetValves(byte value)
		{
			// Setting uses the same VALVE R token that GetValves reads with.
			CommandBuilder com = new("VALVE R");
			com.Add(value);
			return _Connection.SendLineSet(com);
		}
		public byte GetVLow()
		{
			return _Connection.SendLineGetValue<byte>("VLOW");
		}
		public bool SetVLow(byte value)
		{
			CommandBuilder com = new("VLOW");
			com.Add(value);
			return _Connection.SendLineSet(com);
		}
		public byte GetVHigh()
		{
			return _Connection.SendLineGetValue<byte>("VHIGH");
		}
		public bool SetVHigh(byte value)
		{
			CommandBuilder com = new("VHIGH");
			com.Add(value);
			return _Connection.SendLineSet(com);
		}
		public uint GetVTime()
		{
			return _Connection.SendLineGetValue<uint>("VTIME");
		}
		public bool SetVTime(uint value)
		{
			CommandBuilder com = new("VTIME");
			com.Add(value);
			return _Connection.SendLineSet(com);
		}
		public H2ValveMode GetVMode()
		{
			var resp = _Connection.SendLineGetResponse("VMODE");
			if (resp != null)
			{
				// Maps the one-letter reply to a mode. An unknown letter and a null reply both
				// fall back to AllOff, so a caller cannot tell a failed read from a real AllOff.
				return (resp.GetArgument<string>(0)) switch
				{
					"O" => H2ValveMode.AllOff,
					"P" => H2ValveMode.Previous,
					"S" => H2ValveMode.State,
					_ => H2ValveMode.AllOff
				};
			}
			return H2ValveMode.AllOff;
		}
		public bool SetVMode(H2ValveMode mode)
		{
			// The or-pattern with a discard sends VMODE O for AllOff and for any undefined enum
			// value, matching the AllOff fallback in GetVMode.
			return mode switch
			{
				H2ValveMode.Previous => _Connection.SendLineSet("VMODE P"),
				H2ValveMode.State => _Connection.SendLineSet("VMODE S"),
				H2ValveMode.AllOff or _ => _Connection.SendLineSet("VMODE O"),
			};
		}
		public byte GetVOnState()
		{
			return _Connection.SendLineGetValue<byte>("VONSTATE");
		}
		public bool SetVOnState(byte value)
		{
			CommandBuilder com = new("VONSTATE");
			com.Add(value);
			return _Connection.SendLineSet(com);
		}
		public bool GetVTTL()
		{
			return _Connection.SendLineGetValue<bool>("VTTL");
		}
		public bool SetVTTL(bool value)
		{
			CommandBuilder com = new("VTTL");
			com.Add(value);
			return _Connection.SendLineSet(com);
		}

		#endregion Valve Commands

		#region SensTime


		public ushort GetSensTime()
		{
			return _Connection.SendLineGetValue<ushort>("SENSTIME");
		}
		public bool SetSensTime(ushort value)
		{
			CommandBuilder com = new("SENSTIME");
			com.Add(value);
			return _Connection.SendLineSet(com);
		}

        #endregion SensTime

        /// <summary>
        /// Matches any character above U+007F; SetDescription deletes every match.
        /// </summary>
        [GeneratedRegex("[^\\u0000-\\u007F]")]
        private static partial Regex RemoveNonASCII();
        [GeneratedRegex("\\s+")]
        private static partial Regex RemoveWhiteSpace();

        public void Dispose()
		{
			_Connection.Dispose();
		}
	}
}
