/*
 * Eight byte-backed objective states numbered 0 to 7, starting at Idle.
 */
namespace Obvavia.Motion8;

public enum ObjectiveState : byte
{
	Idle,
	Lift,
	LiftWaiting,
	Change,
	ChangeWaiting,
	Lower,
	LowerWaiting,
	StopWait,
}
