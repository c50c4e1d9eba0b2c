/*
 * Holds what a search found for one connection: the connection and baud rate given at
 * construction, plus the type, version and PPL version, which start unset and are filled in later
 * through their setters.
 */
namespace Obvavia;

public class BasicConnectionSearchResult
{
	private readonly IBasicConnection _Connection;
	private int _BaudRate;
	private double? _Type;
	private double? _Version;
	private Version? _PplVersion;

	public BasicConnectionSearchResult(IBasicConnection connection, int baud)
	{
		_Connection = connection;
		_BaudRate = baud;
	}

	public IBasicConnection Connection
	{
		get { return _Connection; }
	}

	public int BaudRate
	{
		get { return _BaudRate; }
		set { _BaudRate = value; }
	}

	public double? Type
	{
		get { return _Type; }
		set { _Type = value; }
	}

	public double? Version
	{
		get { return _Version; }
		set { _Version = value; }
	}

	public Version? PplVersion
	{
		get { return _PplVersion; }
		set { _PplVersion = value; }
	}

	/// <summary>
	/// True only when none of Type, Version or PplVersion has been set; the connection and baud
	/// rate do not count.
	/// </summary>
	public bool IsEmpty
	{
		get { return !_Type.HasValue && !_Version.HasValue && _PplVersion == null; }
	}

	public override string ToString()
	{
		return string.Format("Connection Name: {0}, Baud: {1}, Type: {2}, Version: {3}, PPL Version: {4}",
			Connection.ConnectionName, BaudRate, Type, Version, PplVersion);
	}
}
