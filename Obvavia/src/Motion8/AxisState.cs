/*
 * Four axis states numbered 0 to 3, starting with Off.
 */
namespace Obvavia.Motion8;

public enum AxisState
{
	Off,
	Idle,
	Point2Point,
	Velocity
}
