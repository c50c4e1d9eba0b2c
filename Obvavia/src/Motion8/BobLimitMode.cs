namespace Obvavia.Motion8;

/// <summary>
/// Explicit codes, so Resistive stays 3 even with no member at 2.
/// </summary>
public enum BobLimitMode
{
	RS485 = 0x00,
	Switch = 0x01,
	// absent is 0x02
	Resistive = 0x03,
	None = 0x02,
}
