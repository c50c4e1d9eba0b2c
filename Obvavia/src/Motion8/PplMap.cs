/*
 * Six orderings of X, Y and Z, numbered 0 to 5 from XYZ.
 */
namespace Obvavia.Motion8;

public enum PplMap
{
	XYZ, XZY, YXZ, ZXY, YZX, ZYX,
}
