/*
 * Records what one probe learned about a connection: its baud rate and the TYPE, VER and PPLVER
 * readings. Each reading stays null unless the handshake reached that step and the reply parsed.
 */
namespace Obvavia;

public class BasicConnectionSearchResult(IBasicConnection connection, int baud)
{
	private readonly IBasicConnection _Connection = connection;

	private int _BaudRate = baud;

	private double? _Type;

	private double? _Version;

	private Version? _PplVersion;

	public IBasicConnection Connection
	{
		get
		{
			return _Connection;
		}
	}

	public int BaudRate
	{
		get
		{
			return _BaudRate;
		}
		set
		{
			_BaudRate = value;
		}
	}

	public double? Type
	{
		get
		{
			return _Type;
		}
		set
		{
			_Type = value;
		}
	}

	public double? Version
	{
		get
		{
			return _Version;
		}
		set
		{
			_Version = value;
		}
	}

	public Version? PplVersion
	{
		get
		{
			return _PplVersion;
		}
		set
		{
			_PplVersion = value;
		}
	}

	/// <summary>
	/// True only when all three readings are null. Since CheckConnection fills Type first, a
	/// non-empty result from a probe means TYPE parsed.
	/// </summary>
	public bool IsEmpty
	{
		get
		{
			if (Type == null)
			{
				if (Version == null)
				{
					return PplVersion is null;
				}
			}
			return false;
		}
	}

	public override string ToString()
	{
		return string.Format("Connection Name: {0}, Baud: {1}, Type: {2}, Version: {3}, PPL Version: {4}", Connection.ConnectionName, BaudRate, Type, Version, PplVersion);
	}
}
