/*
 * Probes serial ports for attached Obvavia hardware and keeps what it finds in shared static
 * fields. Search disposes any earlier results and then queries three port sets one after another:
 * normal PatchPadEvo ports, loader ports and general ports. The ports within each set are probed
 * in parallel, and the answers become the stored result list. The device properties and the
 * NeedUpdating methods read that list, filter it by the numeric Type and by Version or PplVersion,
 * and wrap or return the matching connections, so they give empty lists until Search has run.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;
using Obvavia.Heater2;
using Obvavia.Motion2;
using Obvavia.PatchPadEvo;
using Serilog;

namespace Obvavia;

[ExcludeFromCodeCoverage]
public static partial class BasicConnectionSearch
{
	private static IEnumerable<BasicConnectionSearchResult>? _SearchResult;
	private static List<Motion2Device>? _Motion2Devices;
	private static List<IBasicConnection>? _Motion2DevicesPorts;
	private static List<Heater2Device>? _Heater2Devices;
	private static List<PatchPadEvoDevice>? _PatchPadEvoDevice;

	/// <summary>
	/// Gives an empty collection instead of null before any search, so callers can enumerate it at
	/// once.
	/// </summary>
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

	public static List<Motion2Device> Motion2Devices
	{
		get
		{
			if (_Motion2Devices == null)
			{
				var devices = new List<Motion2Device>();
				if (_SearchResult != null)
				{
					foreach (var r in _SearchResult)
					{
						// Type is a double parsed from the TYPE reply, so this range takes any 3.x
						// value: 3 and 3.7 match, and 4 does not.
						if (r.Type is >= 3 and < 4)
						{
							devices.Add(new Motion2Device(new DeviceConnection(r.Connection)));
						}
					}
				}

				// An empty list is not cached, so each read before a match is found scans the
				// results again. Once a non-empty list is stored, later reads return that same
				// list and the same device objects until Search clears it.
				if (devices.Count > 0)
				{
					_Motion2Devices = devices;
				}

				return devices;
			}

			return _Motion2Devices;
		}
	}

	public static List<IBasicConnection> Motion2Ports
	{
		get
		{
			if (_Motion2DevicesPorts == null)
			{
				var ports = new List<IBasicConnection>();
				if (_SearchResult != null)
				{
					foreach (var r in _SearchResult)
					{
						if (r.Type is >= 3 and < 4)
						{
							ports.Add(r.Connection);
						}
					}
				}

				if (ports.Count > 0)
				{
					_Motion2DevicesPorts = ports;
				}

				return ports;
			}

			return _Motion2DevicesPorts;
		}
	}

	public static List<IBasicConnection> GetMotion2DevicesThatNeedUpdating(double version)
	{
		var ports = new List<IBasicConnection>();
		if (_SearchResult != null)
		{
			foreach (var r in _SearchResult)
			{
				// A device reporting Version 2.1 is listed when version is 2.3.
				if (r.Type is >= 3 and < 4 && r.Version < version)
				{
					ports.Add(r.Connection);
				}
			}
		}

		return ports;
	}

	public static List<IBasicConnection> GetMotion2DevicesThatAccCanNeedUpdating(Version version)
	{
		var ports = new List<IBasicConnection>();
		if (_SearchResult != null)
		{
			foreach (var r in _SearchResult)
			{
				// Type 50 or below takes every serially probed type, Motion2 and Heater2 alike,
				// and leaves out the PatchPadEvo types 51 and 52.
				if (r.Type <= 50 && r.PplVersion != null)
				{
					// A PplVersion of the form 0.0.N came from a single-number PPLVER reply and is
					// left to GetMotion2DevicesThatPPLNeedUpdating. This method takes the
					// three-part form and compares it field by field, so 2.1.7 is below 2.2.0.
					if (r.PplVersion.Major != 0 || r.PplVersion.Minor != 0)
					{
						if (r.PplVersion < version)
						{
							ports.Add(r.Connection);
						}
					}
				}
			}
		}

		return ports;
	}

	public static List<IBasicConnection> GetMotion2DevicesThatPPLNeedUpdating(int version)
	{
		var ports = new List<IBasicConnection>();
		if (_SearchResult != null)
		{
			foreach (var r in _SearchResult)
			{
				if (r.PplVersion != null)
				{
					// A PPLVER reply of 17 is stored as 0.0.17, and with version 20 it qualifies.
					// A Build of 0 is skipped, and unlike the other filters this one checks no
					// Type.
					if (r.PplVersion.Major == 0 && r.PplVersion.Minor == 0)
					{
						if (r.PplVersion.Build != 0 && r.PplVersion.Build < version)
						{
							ports.Add(r.Connection);
						}
					}
				}
			}
		}

		return ports;
	}

	public static List<Heater2Device> Heater2Devices
	{
		get
		{
			if (_Heater2Devices == null)
			{
				var devices = new List<Heater2Device>();
				if (_SearchResult != null)
				{
					foreach (var r in _SearchResult)
					{
						// Heater2 devices are the 4.x types, and they are cached under the same
						// rules as Motion2Devices.
						if (r.Type is >= 4 and < 5)
						{
							devices.Add(new Heater2Device(new DeviceConnection(r.Connection), true));
						}
					}
				}

				if (devices.Count > 0)
				{
					_Heater2Devices = devices;
				}

				return devices;
			}

			return _Heater2Devices;
		}
	}

	public static List<PatchPadEvoDevice> PatchPadEvoDevice
	{
		get
		{
			if (_PatchPadEvoDevice == null)
			{
				var devices = new List<PatchPadEvoDevice>();
				if (_SearchResult != null)
				{
					foreach (var r in _SearchResult)
					{
						// Only type 51 is wrapped. CheckPatchPadEvoConnection sets that type for
						// ports probed with Loader false, so loader results (52) never appear
						// here.
						if (r.Type == 51)
						{
							devices.Add(new PatchPadEvoDevice(new DeviceConnection(r.Connection), false));
						}
					}
				}

				if (devices.Count > 0)
				{
					_PatchPadEvoDevice = devices;
				}

				return devices;
			}

			return _PatchPadEvoDevice;
		}
	}

	public static List<IBasicConnection> GetHeater2DevicesThatNeedUpdating(double version)
	{
		var ports = new List<IBasicConnection>();
		if (_SearchResult != null)
		{
			foreach (var r in _SearchResult)
			{
				if (r.Type is >= 4 and < 5 && r.Version < version)
				{
					ports.Add(r.Connection);
				}
			}
		}

		return ports;
	}

	public static List<IBasicConnection> GetPatchPadEvoDevicesThatNeedUpdating(string version)
	{
		var ports = new List<IBasicConnection>();
		if (_SearchResult != null)
		{
			foreach (var r in _SearchResult)
			{
				// Every loader result (52) is listed whatever its version, while type 51 results
				// are listed only when their PplVersion is below the given one.
				if (r.Type == 52)
				{
					ports.Add(r.Connection);
				}

				if (r.Type == 51 && r.PplVersion != null)
				{
					// The string is parsed for each type 51 result that has a PplVersion, so a
					// malformed version throws only when such a device is present. With "1.4.2", a
					// device at 1.4.1 is listed.
					if (r.PplVersion < new Version(version))
					{
						ports.Add(r.Connection);
					}
				}
			}
		}

		return ports;
	}

	/// <summary>
	/// Disposes the stored PatchPadEvo connections, then probes the loader ports afresh. The new
	/// results are only returned, and SearchResult is left as it was.
	/// </summary>
	public static List<IBasicConnection> GetPatchPadEvoLoaderDevices()
	{
		if (_SearchResult != null)
		{
			foreach (var res in _SearchResult)
			{
				if (res.Type is 51 or 52)
				{
					res.Connection.Dispose();
				}
			}
			_PatchPadEvoDevice = null;
		}

		// A ConcurrentBag is used because the parallel loop adds results from several threads; its
		// order is not the port order.
		var _BasicConnectionSearchResult = new ConcurrentBag<BasicConnectionSearchResult>();
		// Each port gets two tries, the second after a close and reopen. A port that fails both is
		// disposed, and a port that answers stays open inside its result.
		Parallel.ForEach(SerialBasicConnection.GetAvailablePatchPadEvoPorts(true), port =>
		{
			Log.Information("Search: {port}", port.ConnectionName);
			port.TryOpen();
			port.SetTimeouts(250, 250);

			var res = CheckPatchPadEvoConnection(port, true);
			if (!res.IsEmpty)
			{
				_BasicConnectionSearchResult.Add(res);
				return;
			}

			port.Close();
			port.TryOpen();
			res = CheckPatchPadEvoConnection(port, true);
			if (!res.IsEmpty)
			{
				_BasicConnectionSearchResult.Add(res);
				return;
			}
			port.Dispose();
		});

		var _PatchPadEvoLoaderDevicesIBasicConnection = new List<IBasicConnection>();
		if (_BasicConnectionSearchResult != null)
		{
			foreach (var r in _BasicConnectionSearchResult)
			{
				// Every port here is checked with Loader true, so each result in the bag has type
				// 52.
				if (r.Type == 52)
				{
					_PatchPadEvoLoaderDevicesIBasicConnection.Add(r.Connection);
				}
			}
		}

		return _PatchPadEvoLoaderDevicesIBasicConnection;
	}

	/// <summary>
	/// Disposes every connection from the previous search and clears the result and all four caches
	/// before probing. The bag is stored only after all three loops finish, so SearchResult reads
	/// as empty while a search runs.
	/// </summary>
	public static void Search()
	{
		if (_SearchResult != null)
		{
			foreach (BasicConnectionSearchResult res in _SearchResult)
			{
				res.Connection.Dispose();
			}
			_SearchResult = null;
			_Motion2Devices = null;
			_Motion2DevicesPorts = null;
			_Heater2Devices = null;
			_PatchPadEvoDevice = null;
		}

		var normal_PatchPadEvo_Ports = SerialBasicConnection.GetAvailablePatchPadEvoPorts(false);
		var loader_PatchPadEvo_Ports = SerialBasicConnection.GetAvailablePatchPadEvoPorts(true);
		var ports = SerialBasicConnection.GetAvailablePorts();

		var _BasicConnectionSearchResults = new ConcurrentBag<BasicConnectionSearchResult>();
		Parallel.ForEach(normal_PatchPadEvo_Ports, port =>
		{
			Log.Information("Search: {port}", port.ConnectionName);
			port.TryOpen();
			port.SetTimeouts(250, 250);

			var res = CheckPatchPadEvoConnection(port, false);
			if (!res.IsEmpty)
			{
				_BasicConnectionSearchResults.Add(res);
				return;
			}

			port.Close();
			port.TryOpen();
			res = CheckPatchPadEvoConnection(port, false);
			if (!res.IsEmpty)
			{
				_BasicConnectionSearchResults.Add(res);
				return;
			}
			port.Dispose();
		});

		// Ports in the loader set are checked with Loader true, so their results are typed 52,
		// while the normal set's results are typed 51.
		Parallel.ForEach(loader_PatchPadEvo_Ports, port =>
		{
			Log.Information("Search: {port}", port.ConnectionName);
			port.TryOpen();
			port.SetTimeouts(250, 250);

			var res = CheckPatchPadEvoConnection(port, true);
			if (!res.IsEmpty)
			{
				_BasicConnectionSearchResults.Add(res);
				return;
			}

			port.Close();
			port.TryOpen();
			res = CheckPatchPadEvoConnection(port, true);
			if (!res.IsEmpty)
			{
				_BasicConnectionSearchResults.Add(res);
				return;
			}
			port.Dispose();
		});

		// General ports use the CheckConnection handshake, and no TryOpen precedes the first try.
		// If that try fails, the port is closed, switched to 9600 baud and reopened, so a port
		// ends at 9600 only when the first try failed.
		Parallel.ForEach(ports, port =>
		{
			Log.Information("Search: {port}", port.ConnectionName);
			port.SetTimeouts(250, 250);
			var res = CheckConnection(port);
			if (!res.IsEmpty)
			{
				_BasicConnectionSearchResults.Add(res);
				return;
			}

			port.Close();
			port.BaudRate = 9600;
			port.TryOpen();

			res = CheckConnection(port);
			if (!res.IsEmpty)
			{
				_BasicConnectionSearchResults.Add(res);
				return;
			}
			port.Dispose();
		});

		_SearchResult = _BasicConnectionSearchResults;
	}

	/// <summary>
	/// Returns the name of the first normal PatchPadEvo port after closing it, or null when there
	/// is none; nothing is probed.
	/// </summary>
	public static string? PatchPad_Evo_PortName()
	{
		foreach (var port in SerialBasicConnection.GetAvailablePatchPadEvoPorts(false))
		{
			port.Close();
			return port.ConnectionName;
		}
		return null;
	}

	public static string? PatchPad_Evo_LoaderPortName()
	{
		foreach (var port in SerialBasicConnection.GetAvailablePatchPadEvoPorts(true))
		{
			port.Close();
			return port.ConnectionName;
		}
		return null;
	}

	/// <summary>
	/// Each step fills the result only if the step before succeeded. OBVAVIA must answer exactly
	/// Y519, TYPE and VER must parse as numbers, and PPLVER must read as a whole number once its
	/// whitespace is removed. Any exception ends the handshake and returns the result filled so
	/// far.
	/// </summary>
	private static BasicConnectionSearchResult CheckConnection(IBasicConnection connection)
	{
		var res = new BasicConnectionSearchResult(connection, connection.BaudRate);
		try
		{
			try
			{
				// The wake reply is discarded, and a timeout here does not end the handshake.
				_ = connection.SendLineGetLine("W8KE");
			}
			catch (TimeoutException) { }

			connection.ClearBuffers();

			var scientific = connection.SendLineGetLine("OBVAVIA");
			Log.Information("{port}: OBVAVIA -> {response}", connection.ConnectionName, scientific);
			if (scientific.Equals("Y519"))
			{
				var sType = connection.SendLineGetLine("TYPE");
				Log.Information("{port}: TYPE -> {response}", connection.ConnectionName, sType);
				// The en-US culture makes a reply like 3.1 read as three point one whatever the
				// machine's culture.
				if (double.TryParse(sType, NumberStyles.Any, CultureInfo.GetCultureInfo("en-US"), out var type))
				{
					res.Type = type;

					var sVersion = connection.SendLineGetLine("VER");
					Log.Information("{port}: VER -> {response}", connection.ConnectionName, sVersion);
					if (double.TryParse(sVersion, NumberStyles.Any, CultureInfo.GetCultureInfo("en-US"), out var version))
					{
						res.Version = version;

						var sPPLVersion = connection.SendLineGetLine("PPLVER");
						Log.Information("{port}: PPLVER -> {response}", connection.ConnectionName, sPPLVersion);

						// The check only decides whether to go on; the fields come from Split() on
						// the original text. So 17 becomes 0.0.17 and "2 1 7" becomes 2.1.7, while
						// other field counts leave PplVersion unset. A double space adds an empty
						// field, so "2  1 7" gives four fields and is not used.
						if (int.TryParse(PplVerRegex().Replace(sPPLVersion, ""), NumberStyles.Any, CultureInfo.GetCultureInfo("en-US"), out _))
						{
							string[] data = sPPLVersion.Split();
							if (data.Length == 1)
							{
								res.PplVersion = new Version(0, 0, Convert.ToInt32(data[0]));
							}
							else if (data.Length == 3)
							{
								res.PplVersion = new Version(Convert.ToInt32(data[0]), Convert.ToInt32(data[1]), Convert.ToInt32(data[2]));
							}
						}
					}
				}
			}
		}
		catch (Exception)
		{ }
		return res;
	}

	/// <summary>
	/// The type comes from the Loader flag and is set before any reply is read, so it is filled
	/// even when VER fails. The dots in the VER reply become spaces, so 1.4.2 gives three fields
	/// and Version 1.4.2. A non-numeric field throws inside the try and leaves PplVersion unset.
	/// </summary>
	private static BasicConnectionSearchResult CheckPatchPadEvoConnection(IBasicConnection connection, bool Loader)
	{
		var res = new BasicConnectionSearchResult(connection, connection.BaudRate);
		try
		{
			try
			{
				// Unlike CheckConnection, this logs the wake reply and clears no buffers before
				// VER.
				var LoaderWake = connection.SendLineGetLine("W8KE");
				Log.Information("{port}: W8KE -> {response}", connection.ConnectionName, LoaderWake);
			}
			catch (TimeoutException) { }

			if (Loader)
			{
				res.Type = 52;
			}
			else
			{
				res.Type = 51;
			}

			var sPPLVersion = connection.SendLineGetLine("VER").Replace(".", " ");
			Log.Information("{port}: VER -> {response}", connection.ConnectionName, sPPLVersion);
			var data = sPPLVersion.Split();

			if (data.Length == 3)
			{
				res.PplVersion = new Version(Convert.ToInt32(data[0]), Convert.ToInt32(data[1]), Convert.ToInt32(data[2]));
			}
		}
		catch (Exception) { }

		return res;
	}

	/// <summary>
	/// Matches each run of whitespace; CheckConnection removes these runs to test whether a PPLVER
	/// reply is numeric.
	/// </summary>
	[GeneratedRegex(@"\s+")]
	private static partial Regex PplVerRegex();
}
