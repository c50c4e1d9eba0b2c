/*
 * Byte-backed axis identifiers numbered 0 to 6, with None at 0xff.
 */
namespace Obvavia.Motion8;

public enum Axis : byte
{
	X = 0,
	Y,
	Z,
	A,
	C,
	O,
	F,
	None = 0xff
}
