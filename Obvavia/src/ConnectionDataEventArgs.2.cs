/*
 * Carries the sent and received text of one exchange for the ConnectionData event, which
 * DeviceConnection filters and forwards.
 */
using System;

namespace Obvavia;

public class ConnectionDataEventArgs(string send, string receive) : EventArgs
{
	private readonly string _SendText = send;

	private readonly string _ReceiveText = receive;

	public string SendText
	{
		get
		{
			return _SendText;
		}
	}

	public string ReceiveText
	{
		get
		{
			return _ReceiveText;
		}
	}
}
