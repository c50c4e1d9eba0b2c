/*
 * Event data holding a connected flag, which can still be changed after construction.
 */
namespace Obvavia;

public class ConnectionStateChangedEventArgs(bool connected) : EventArgs
{
	public bool Connected { get; set; } = connected;
}
