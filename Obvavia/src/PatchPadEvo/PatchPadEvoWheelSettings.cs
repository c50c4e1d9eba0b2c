/*
 * Holds the wheel action code and disable-after time carried by WHEELS.
 */
namespace Obvavia.PatchPadEvo
{
    public class PatchPadEvoWheelSettings
    {
        public PatchPadEvoWheelAction wheelAction { get; set; }
        public ushort _disable_after_time { get; set; }
    }

} // End Namespace
