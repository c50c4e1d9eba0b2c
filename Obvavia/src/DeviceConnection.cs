/*
 * Wraps an IBasicConnection with a lock, a retry loop and response conversion, so each command
 * yields one parsed reply or null. Each request method takes the same lock, so concurrent callers'
 * command and reply pairs do not interleave. On a timeout it calls the reconnect delegate, which
 * by default clears the buffers and sends W8KE, and then retries up to RetryCount times. It stops
 * at once if the reconnect reports failure. Data events from the connection pass through Filter
 * before being raised again, and disposing also disposes the wrapped connection.
 */
using System.Diagnostics.CodeAnalysis;

namespace Obvavia;

public class DeviceConnection : IDisposable
{
	private bool _Disposed;

	private readonly IBasicConnection _Connection;

	private readonly Func<IBasicConnection, bool> _Reconnect;

	private readonly Func<string, IResponseConverter> _Converter;

	private readonly object _Lock;

	/// <summary>
	/// Number of attempts per request. A value of zero or less means no attempt is made and the
	/// result is null.
	/// </summary>
	private int _RetryCount;

	private readonly ConnectionDataFilter _Filter;

	/// <summary>
	/// Counts consecutive timeouts in the SendLineGetResponse overloads and resets after a success;
	/// GetResponse leaves it unchanged.
	/// </summary>
	private int _TimeoutCount;

	public event EventHandler<ConnectionDataEventArgs>? ConnectionData;

	public DeviceConnection(IBasicConnection connection)
	{
		_Disposed = false;
		_Connection = connection;
		_Connection.ConnectionData += Connection_ConnectionData;
		_Connection.SetTimeouts(1000, 1000);
		_Reconnect = Reconnect;
		_Converter = ResponseConverter;
		_Lock = new object();
		_RetryCount = 5;
		_Filter = new ConnectionDataFilter();
		_TimeoutCount = 0;
    }

	/// <summary>
	/// Unlike the other constructor, this one leaves the connection's timeouts as they are.
	/// </summary>
	public DeviceConnection(IBasicConnection connection, Func<IBasicConnection, bool> reconnect, Func<string, IResponseConverter> converter)
	{
		_Disposed = false;
		_Connection = connection;
		_Connection.ConnectionData += Connection_ConnectionData;
		_Reconnect = reconnect;
		_Converter = converter;
		_Lock = new object();
		_RetryCount = 5;
		_Filter = new ConnectionDataFilter();
	}

	public string ConnectionName
	{
		get
		{
			return _Connection.ConnectionName;
		}
	}

	public IBasicConnection Connection
	{
		get
		{
			return _Connection;
		}
	}

	public int RetryCount
	{
		get
		{
			return _RetryCount;
		}
		set
		{
			_RetryCount = value;
		}
	}

	public ConnectionDataFilter Filter
	{
		get
		{
			return _Filter;
		}
	}

	public int TimeoutCount
	{
		get
		{
			return _TimeoutCount;
		}
	}

	public IResponseConverter? SendLineGetResponse(CommandBuilder commandData)
	{
		lock (_Lock)
		{
			string command = commandData.CommandToSend;
			IResponseConverter? result = null;

			// For example, with RetryCount 5, a silent device and a reconnect that keeps
			// succeeding, five attempts time out, the result is null and TimeoutCount rises by 5.
			// Exceptions other than timeouts, including any thrown by the converter, are not
			// caught.
			for (int retryCount = 0; retryCount < _RetryCount; retryCount++)
			{
				try
				{
					result = _Converter(_Connection.SendLineGetLine(command));

					_TimeoutCount = 0;

					break;
				}
				catch (TimeoutException)
				{
					_TimeoutCount++;

					if (_Reconnect.Invoke(_Connection) == false)
					{
						break;
					}
				}
			}

			return result;
		}
	}

	/// <summary>
	/// Runs the same loop, but the arguments are joined with tabs directly, so values are sent
	/// exactly as the caller formatted them.
	/// </summary>
	public IResponseConverter? SendLineGetResponse(params string[] args)
	{
		lock (_Lock)
		{
			string command = string.Join('\t', args);
			IResponseConverter? result = null;

			for (int retryCount = 0; retryCount < _RetryCount; retryCount++)
			{
				try
				{
					result = _Converter(_Connection.SendLineGetLine(command));

					_TimeoutCount = 0;

					break;
				}
				catch (TimeoutException)
				{
					_TimeoutCount++;

					if (_Reconnect.Invoke(_Connection) == false)
					{
						break;
					}
				}
			}

			return result;
		}
	}

	/// <summary>
	/// Reads a reply without sending anything, using the same retry and reconnect loop.
	/// </summary>
	public IResponseConverter? GetResponse()
	{
		lock (_Lock)
		{
			IResponseConverter? result = null;

			for (int retryCount = 0; retryCount < _RetryCount; retryCount++)
			{
				try
				{
					result = _Converter(_Connection.ReadLine());

					break;
				}
				catch (TimeoutException)
				{
					if (_Reconnect.Invoke(_Connection) == false)
					{
						break;
					}
				}
			}

			return result;
		}
	}

	/// <summary>
	/// Returns null when every attempt failed.
	/// </summary>
	public string? SendLineGetLine(CommandBuilder commandData)
	{
		string? result = null;

		IResponseConverter? response = SendLineGetResponse(commandData);

		if (response != null)
		{
			result = response.InputString;
		}

		return result;
	}

	/// <summary>
	/// Returns default(T) when there was no reply; otherwise it returns the reply's first unread
	/// argument converted to T.
	/// </summary>
	public T? SendLineGetValue<T>(CommandBuilder commandData)
	{
		T? result = default;

		IResponseConverter? response = SendLineGetResponse(commandData);

		if (response != null)
		{
			result = response.GetNextArgument<T>();
		}

		return result;
	}

	/// <summary>
	/// Returns true only when a reply arrived and the converter reports it as an acknowledgement.
	/// </summary>
	public bool SendLineSet(CommandBuilder commandData)
	{
		bool result = false;

		IResponseConverter? response = SendLineGetResponse(commandData);

		if (response != null && response.IsAcknowledge)
		{
			result = true;
		}

		return result;
	}

	public void ClearBuffers()
	{
		_Connection.ClearBuffers();
	}

	public void Dispose()
	{
		Dispose(true);

		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// A second call does nothing. A call with disposing false neither disposes nor marks this
	/// object.
	/// </summary>
	[ExcludeFromCodeCoverage]
	protected virtual void Dispose(bool disposing)
	{
		if (_Disposed)
		{
			return;
		}

		if (disposing)
		{
			_Connection?.Dispose();

			_Disposed = true;
		}
	}

	/// <summary>
	/// Subscribed in both constructors, this runs on whichever thread the connection raises the
	/// event on.
	/// </summary>
	private void Connection_ConnectionData(object? sender, ConnectionDataEventArgs e)
	{
		if (_Filter.ShouldIgnore(e))
		{
			return;
		}

		ConnectionData?.Invoke(sender, e);
	}

	/// <summary>
	/// Used as the default reconnect. It reports false only on a timeout; other exceptions are not
	/// caught.
	/// </summary>
	internal static bool Reconnect(IBasicConnection connection)
	{
		try
		{
			connection.ClearBuffers();

			connection.SendLineGetLine("W8KE");

			return true;
		}
		catch (TimeoutException)
		{
			return false;
		}
	}

	private static IResponseConverter ResponseConverter(string input)
	{
		return new ResponseConverter(input);
	}
}
