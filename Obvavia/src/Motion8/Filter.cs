/*
 * Three filter cubes numbered 0 to 2 in a byte, with Unknown at 0xff.
 */
namespace Obvavia.Motion8;

public enum Filter : byte
{
	Cube1, Cube2, Cube3,
	Unknown = 0xff,
}
