/*
 * Byte-backed wheel actions with explicit values: None 0, Disable 1, Enable 2.
 */
namespace Obvavia.PatchPadEvo
{
    public enum PatchPadEvoWheelAction : byte
	{
		Action_None = 0,
		Action_Disable = 1,
		Action_Enable = 2
	}
}
