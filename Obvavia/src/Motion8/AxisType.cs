/*
 * Six axis types numbered 0 to 5, with Disabled as zero.
 */
namespace Obvavia.Motion8;

public enum AxisType
{
	Disabled,
	Normal,
	RotatingNormal,
	Virtual,
	PartialSin,
	VirtualCos,
}
