/*
 * Probes every available serial port in parallel with a short handshake, keeps the ports that
 * answered, and exposes them as lazily built device lists and version filters. Search disposes the
 * connections from the previous run and clears every cache before probing, so objects obtained
 * earlier still refer to disposed connections. Each port is tried at its current baud rate first
 * and, if nothing was learned, reopened at 9600 and tried again; ports that still yield nothing
 * are disposed. The lists and queries read only the stored results, so they come back empty until
 * Search has run.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Diagnostics.CodeAnalysis;

namespace Obvavia;

[ExcludeFromCodeCoverage]
public static partial class BasicConnectionSearch
{
	/// <summary>
	/// Null before the first Search and while a Search is running, because Search clears it at the
	/// start and assigns it only at the end; readers in that window get empty lists.
	/// </summary>
	private static IEnumerable<BasicConnectionSearchResult>? _SearchResult;

	/// <summary>
	/// Filled only when at least one device was found, so an empty list is rebuilt on every read
	/// rather than cached.
	/// </summary>
	private static List<Motion2.Motion2Device>? _Motion2Devices;

	private static List<IBasicConnection>? _Motion2DevicesPorts;

	private static List<Heater2.Heater2Device>? _Heater2Devices;

	public static IEnumerable<BasicConnectionSearchResult> SearchResult
	{
		get
		{
			if (_SearchResult == null)
			{
				return [];
			}
			return _SearchResult;
		}
	}

	public static List<Motion2.Motion2Device> Motion2Devices
	{
		get
		{
			if (_Motion2Devices == null)
			{
				List<Motion2.Motion2Device> result = [];

				if (_SearchResult != null)
				{
#pragma warning disable CS8073
					foreach (BasicConnectionSearchResult item in _SearchResult)
					{
                        // The half-open range [3, 4) selects these devices, so a TYPE reply of 3.5
                        // counts and 4 does not. Each build wraps the connection in a new
                        // DeviceConnection, whose constructor subscribes to it and sets its
                        // timeouts to 1000.
                        if (item.Type >= 3 && item.Type < 4)
						{
							result.Add(new Motion2.Motion2Device(new DeviceConnection(item.Connection)));
						}
					}
#pragma warning restore CS8073
				}

				if (result.Count > 0)
				{
					_Motion2Devices = result;
				}

				return result;
			}
			return _Motion2Devices;
		}
	}

	/// <summary>
	/// Uses the same Type filter as Motion2Devices but returns the raw connections, and keeps its
	/// own cache under the same non-empty rule.
	/// </summary>
	public static List<IBasicConnection> Motion2Ports
	{
		get
		{
			if (_Motion2DevicesPorts == null)
			{
				List<IBasicConnection> result = [];

				if (_SearchResult != null)
				{
#pragma warning disable CS8073
					foreach (BasicConnectionSearchResult item in _SearchResult)
					{
						if (item.Type >= 3 && item.Type < 4)
						{
							result.Add(item.Connection);
						}
					}
#pragma warning restore CS8073
				}

				if (result.Count > 0)
				{
					_Motion2DevicesPorts = result;
				}

				return result;
			}
			return _Motion2DevicesPorts;
		}
	}

	/// <summary>
	/// Not cached; recomputed from the results on each call. For example, VER 1.2 against 1.5 is
	/// included. A result with a null Version is skipped, because a lifted comparison with null is
	/// false.
	/// </summary>
	public static List<IBasicConnection> GetMotion2DevicesThatNeedUpdating(double version)
	{
		List<IBasicConnection> result = [];

		if (_SearchResult != null)
		{
#pragma warning disable CS8073
			foreach (var item in _SearchResult)
			{
				if (item.Type >= 3 && item.Type < 4)
				{
					if (item.Version < version)
					{
						result.Add(item.Connection);
					}
				}
			}
#pragma warning restore CS8073
		}

		return result;
	}

	/// <summary>
	/// Ignores Type and selects by PplVersion alone. Only three-part values, where Major or Minor
	/// is nonzero, qualify, and they are ordered by Version's rules, so 1.2.3 is returned for
	/// 1.3.0. Single-number values stored as 0.0.n are left to the method below.
	/// </summary>
	public static List<IBasicConnection> GetMotion2DevicesThatAccCanNeedUpdating(Version version)
	{
		List<IBasicConnection> result = [];

		if (_SearchResult is not null)
		{
			foreach (var item in _SearchResult)
			{
				if (item.PplVersion is not null)
				{
					//Verifiy if the PPL is the right one and continue
					if (item.PplVersion.Major != 0 || item.PplVersion.Minor != 0)
					{
						//Compare the version with the old one and add it if new one is higher
						if (item.PplVersion < version)
								result.Add(item.Connection);
					}
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Handles the single-number PPL form stored as 0.0.n and compares n with the integer. For
	/// example, a PPLVER reply of "42" becomes 0.0.42 and is returned for version 50. A value of
	/// 0.0.0 is skipped.
	/// </summary>
	public static List<IBasicConnection> GetMotion2DevicesThatPPLNeedUpdating(int version)
	{
		List<IBasicConnection> result = [];

		if (_SearchResult is not null)
		{
			foreach (var item in _SearchResult)
			{

				if (item.PplVersion is not null)
				{
					//Verifiy if the PPL is the right one and continue
					if (item.PplVersion.Major == 0 && item.PplVersion.Minor == 0 && item.PplVersion.Build != 0)
					{
						//Compare the version with the old one and add it if new one is higher
						if (item.PplVersion.Build < version)
							result.Add(item.Connection);
					}
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Type in [4, 5) selects these devices. The list uses the same rule as Motion2Devices: it is
	/// cached only when non-empty.
	/// </summary>
	public static List<Heater2.Heater2Device> Heater2Devices
	{
		get
		{
			if (_Heater2Devices == null)
			{
				List<Heater2.Heater2Device> result = [];

				if (_SearchResult != null)
				{
#pragma warning disable CS8073
					foreach (BasicConnectionSearchResult item in _SearchResult)
					{
						if (item.Type >= 4 && item.Type < 5)
						{
							result.Add(new Heater2.Heater2Device(new DeviceConnection(item.Connection), true));
						}
					}
#pragma warning restore CS8073
				}

				if (result.Count > 0)
				{
					_Heater2Devices = result;
				}

				return result;
			}
			return _Heater2Devices;
		}
	}

	/// <summary>
	/// A device qualifies when its Type is in [4, 5) and its VER is below the argument. Results
	/// with a null Version never qualify.
	/// </summary>
	public static List<IBasicConnection> GetHeater2DevicesThatNeedUpdating(double version)
	{
		List<IBasicConnection> result = [];

		if (_SearchResult != null)
		{
#pragma warning disable CS8073
			foreach (BasicConnectionSearchResult item in _SearchResult)
			{
				if (item.Type >= 4 && item.Type < 5)
				{
					if (item.Version < version)
					{
						result.Add(item.Connection);
					}
				}
			}
#pragma warning restore CS8073
		}

		return result;
	}

	public static void Search()
	{
		// The old connections are disposed before the caches are cleared, so device objects built
		// from the previous run must not be used after this call.
		if (_SearchResult != null)
		{
			foreach (BasicConnectionSearchResult portResult in _SearchResult)
			{
				portResult.Connection.Dispose();
			}

			_SearchResult = null;
			_Motion2Devices = null;
			_Motion2DevicesPorts = null;
			_Heater2Devices = null;
		}

		ConcurrentBag<BasicConnectionSearchResult> result = [];

		// Ports are probed concurrently, and the ConcurrentBag collects results from the worker
		// threads. Each probe runs with short 250 ms timeouts.
		Parallel.ForEach(SerialBasicConnection.GetAvailablePorts(), port =>
		{
			Serilog.Log.Information("Search: {port}", port.ConnectionName);
			port.SetTimeouts(250, 250);
			BasicConnectionSearchResult portResult = CheckConnection(port);

			if (portResult.IsEmpty == false)
			{
				result.Add(portResult);
			}
			else
			{
				// The retry closes the port, sets 9600 baud, reopens it and probes again. If any
				// of that throws something other than a timeout, the exception is logged and the
				// empty first result stands, so the port is disposed below.
				try
				{
					port.Close();
					port.BaudRate = 9600;
					port.TryOpen();

					portResult = CheckConnection(port);
				}
				catch (Exception ex)
				{
					Serilog.Log.Warning(ex, "Search: {port} could not be probed at 9600", port.ConnectionName);
				}

				if (portResult.IsEmpty == false)
				{
					result.Add(portResult);
				}
				else
				{
					port.Dispose();
				}
			}
		});

		// The results are published in one step, only after every port has finished.
		_SearchResult = result;
	}

	/// <summary>
	/// Matches runs of whitespace. It is used to strip the spaces from a PPLVER reply before the
	/// numeric check.
	/// </summary>
	[GeneratedRegex("\\s+")]
	private static partial Regex PplVerRegex();

	/// <summary>
	/// Runs the handshake in a fixed order, with each step needing the one before: OBVAVIA must
	/// answer Y519, TYPE and VER must parse as numbers, and only then is PPLVER read. A timeout at
	/// any step keeps whatever fields were already filled.
	/// </summary>
	private static BasicConnectionSearchResult CheckConnection(IBasicConnection connection)
	{
		// The result starts with only the baud rate recorded and stays IsEmpty unless TYPE parses.
		BasicConnectionSearchResult result = new(connection, connection.BaudRate);

		try
		{
			try
			{
				// A timeout on W8KE is tolerated. ClearBuffers then drops any leftover output, so
				// the OBVAVIA reply is read cleanly.
				connection.SendLineGetLine("W8KE");
			}
			catch (TimeoutException)
			{
			}

			connection.ClearBuffers();

			string obvavia = connection.SendLineGetLine("OBVAVIA");

			Serilog.Log.Information("{port}: OBVAVIA -> {response}", connection.ConnectionName, obvavia);

			if (obvavia.Equals("Y519"))
			{
				string typeString = connection.SendLineGetLine("TYPE");

				Serilog.Log.Information("{port}: TYPE -> {response}", connection.ConnectionName, typeString);

				// The reply is parsed with en-US culture, so the decimal separator is '.' whatever
				// the system culture.
				if (double.TryParse(typeString, NumberStyles.Any, CultureInfo.GetCultureInfo("en-US"), out double type))
				{
					result.Type = type;

					string versionString = connection.SendLineGetLine("VER");

					Serilog.Log.Information("{port}: VER -> {response}", connection.ConnectionName, versionString);

					if (double.TryParse(versionString, NumberStyles.Any, CultureInfo.GetCultureInfo("en-US"), out double version))
					{
						result.Version = version;

						// For example, a reply of "1 2 3" becomes "123", which passes the check,
						// and then splits into three parts, giving Version(1, 2, 3). A reply of
						// "42" gives 0.0.42. Two parts such as "1 2" pass the check but set
						// nothing.
						string Pid = connection.SendLineGetLine("PPLVER");

						Serilog.Log.Information("{port}: PPLVER -> {response}", connection.ConnectionName, Pid);

						//Remove all the spaces between number in "xx yy zz" and transform to int
						if (int.TryParse(PplVerRegex().Replace(Pid, string.Empty), NumberStyles.Any, CultureInfo.GetCultureInfo("en-US"), out int _))
						{
							//Divide the string in 3
							var pplVersionString = Pid.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

							//MCM versions are only 1 number so verify by count of strings
							if (pplVersionString.Length == 1)
								result.PplVersion = new Version(0, 0, Convert.ToInt32(pplVersionString[0]));
							else if (pplVersionString.Length == 3)
								result.PplVersion = new Version(Convert.ToInt32(pplVersionString[0]), Convert.ToInt32(pplVersionString[1]), Convert.ToInt32(pplVersionString[2]));
						}
					}
				}
			}
		}
		catch (TimeoutException)
		{
		}

		// A timeout at any step ends the probe early; fields filled before it are kept.
		return result;
	}
}
