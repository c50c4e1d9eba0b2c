/*
 * Byte-backed LED modes with explicit values 0 to 5, where 0 is off.
 */
namespace Obvavia.PatchPadEvo
{
    public enum PatchPadEvoLEDMode : byte
	{
		PPE_LEDs_Off = 0,
		PPE_LEDs_Dull = 1,
		PPE_LEDs_Bright = 2,
		PPE_LEDs_pulsed_Dull = 3,
		PPE_LEDs_pulsed_Bright = 4,
		PPE_LEDs_Bright_then_Dull = 5
	}
}
