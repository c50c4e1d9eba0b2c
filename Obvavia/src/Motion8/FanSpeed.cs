/*
 * Speed steps run from Low at 0 to High at 3, and Off is 4.
 */
namespace Obvavia.Motion8;

public enum FanSpeed
{
	Low, MediumLow, MediumHigh, High,
	Off,
}
