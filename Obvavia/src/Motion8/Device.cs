/*
 * Two device selectors, with Device1 as 0 and Device2 as 1.
 */
namespace Obvavia.Motion8;

public enum Device
{
	Device1, Device2,
}
