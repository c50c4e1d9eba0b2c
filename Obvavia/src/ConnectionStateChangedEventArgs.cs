/*
 * Event data telling whether the connection is connected after the change.
 */
namespace Obvavia;

public class ConnectionStateChangedEventArgs : EventArgs
{
	public bool Connected { get; set; }

	public ConnectionStateChangedEventArgs(bool connected)
	{
		Connected = connected;
	}
}
