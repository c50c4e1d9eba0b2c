/*
 * Seven stored point history kinds numbered 0 to 6, with None as zero.
 */
namespace Obvavia.Motion8;

public enum StoredPointHistoryType
{
	None, Add, Edit, Delete, MoveFrom, MoveTo, Clear,
}
