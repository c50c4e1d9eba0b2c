/*
 * Event data carrying the text sent and the text received over a connection; either may be null.
 */
namespace Obvavia;

public class ConnectionDataEventArgs : EventArgs
{
	private readonly string? _SendText;
	private readonly string? _ReceiveText;

	public ConnectionDataEventArgs(string? send, string? receive)
	{
		_SendText = send;
		_ReceiveText = receive;
	}

	public string? SendText
	{
		get { return _SendText; }
	}

	public string? ReceiveText
	{
		get { return _ReceiveText; }
	}
}
