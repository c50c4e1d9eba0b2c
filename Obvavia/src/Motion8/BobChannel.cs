/*
 * Eight byte-backed channels, where Channel1 is 0 and Channel8 is 7.
 */
namespace Obvavia.Motion8;

public enum BobChannel : byte
{
	Channel1, Channel2, Channel3, Channel4, Channel5, Channel6, Channel7, Channel8,
}
