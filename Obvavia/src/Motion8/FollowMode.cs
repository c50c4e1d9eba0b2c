/*
 * Follow axis sets numbered 0 to 2, with Xyz as zero.
 */
namespace Obvavia.Motion8;

public enum FollowMode
{
	Xyz,
	Xy,
	Z,
}
