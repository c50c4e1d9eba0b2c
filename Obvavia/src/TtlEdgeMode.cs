/*
 * Edge selection numbered 0 to 2: Rising, Falling, then Both.
 */
namespace Obvavia;

public enum TtlEdgeMode
{
	Rising,
	Falling,
	Both
}
