/*
 * Load error codes with None as zero, and load states from Enter to Done.
 */
namespace Obvavia.Motion8.Utils;

public enum AccLoadError
{
	None,
	Timeout,
	Nack,
}

public enum AccLoadState
{
	Enter,
	Idle,
	Erase,
	InitCode,
	SetAddress,
	Unlock,
	ProgramCode,
	ProgramStart,
	Lock,
	Exit,
	Done,
}
