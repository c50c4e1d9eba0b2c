/*
 * Optional pair of light and dark themes; both start null.
 */
namespace Obvavia.PatchPadEvo
{
    public class PatchPadEvoThemes
    {
        public PatchPadEvoTheme? LightTheme { get; set; }
        public PatchPadEvoTheme? DarkTheme { get; set; }

        public PatchPadEvoThemes()
        {

        }
    }
    
} // End Namespace
