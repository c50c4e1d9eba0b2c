/*
 * Three angle resolutions, Whole, Half and Tenths, numbered from zero.
 */
namespace Obvavia.Motion8;

public enum AngleResolution
{
	Whole, Half, Tenths,
}
