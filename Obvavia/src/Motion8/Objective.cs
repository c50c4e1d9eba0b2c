/*
 * Front and Rear are 0 and 1 in a byte, with Unknown at 0xff.
 */
namespace Obvavia.Motion8;

public enum Objective : byte
{
	Front, Rear,
	Unknown = 0xff,
}
