/*
 * Each flag is 1 shifted by its Axis value; Z gives 4 and F gives 64.
 */
namespace Obvavia.Motion8;

[Flags]
public enum AxisFlags
{
	None = 0,
	X = (1 << (int)Axis.X),
	Y = (1 << (int)Axis.Y),
	Z = (1 << (int)Axis.Z),
	A = (1 << (int)Axis.A),
	C = (1 << (int)Axis.C),
	O = (1 << (int)Axis.O),
	F = (1 << (int)Axis.F),
}
