/*
 * Byte-backed filter states numbered 0 to 4, with Idle as zero.
 */
namespace Obvavia.Motion8;

public enum FilterState : byte
{
	Idle,
	Find1,
	Find2,
	Shipping,
	Changing
}
