/*
 * Five link states numbered 0 to 4, from Searching to Found.
 */
namespace Obvavia.Motion8.Utils;

public enum AccLinkState
{
	Searching,
	Stabalizing,
	ClaimId,
	NudgeNext,
	Found,
}
