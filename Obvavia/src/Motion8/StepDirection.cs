/*
 * Byte-backed step direction where Forward is 0 and Backward is 1.
 */
namespace Obvavia.Motion8;

public enum StepDirection : byte
{
	Forward, Backward
}
