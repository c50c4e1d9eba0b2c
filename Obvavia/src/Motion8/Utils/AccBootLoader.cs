/*
 * Boot error codes with None as zero, and eleven boot states from Idle to Done.
 */
namespace Obvavia.Motion8.Utils;

public enum AccBootError
{
	None,
	Timeout,
	Nack,
	UnexpectedLength,
}

public enum AccBootState
{
	Idle,
	TxId,
	RxId,
	ReadInfo,
	Erase,
	WriteInfo,
	InitLoader,
	WriteLoader,
	InitMainCode,
	WriteMainCode,
	Done,
}
