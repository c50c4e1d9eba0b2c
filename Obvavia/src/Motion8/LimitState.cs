/*
 * Combinable limit flags: 1 for lower, 2 for upper, and 3 for both.
 */
namespace Obvavia.Motion8;

[Flags]
public enum LimitState
{
	LowerLimit = 1,
	UpperLimit = 2,
}
