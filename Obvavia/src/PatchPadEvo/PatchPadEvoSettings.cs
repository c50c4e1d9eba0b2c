/*
 * Bundles description, wheel settings and both themes; the internal constructor limits creation to
 * this assembly.
 */
namespace Obvavia.PatchPadEvo
{
    public class PatchPadEvoSettings
    {
        internal PatchPadEvoSettings() { }
        
        public string? Description { get; set; }
        public PatchPadEvoWheelSettings? WheelSettings { get; set; }
        public PatchPadEvoTheme? ThemeLight { get; set; }
        public PatchPadEvoTheme? ThemeDark { get; set; }

    }
} // End Namespace
