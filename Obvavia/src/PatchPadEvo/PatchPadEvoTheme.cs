/*
 * Describes one display theme: eight colours plus brightness, LED mode, sound and grid-line flags.
 * It is filled from the device's THEME and THEME1 replies and sent back by SetTheme. The boolean
 * constructor supplies the built-in light or dark defaults. These defaults back null theme
 * assignments on the device object and any fields a device reply fails to provide.
 */
using Obvavia.PatchPadEvo;

using System.Drawing;

namespace Obvavia.PatchPadEvo
{
    public class PatchPadEvoTheme
    {             
        /// <summary>
        /// Sent as hex with at least two digits, so 0 to 255 fit the two-digit form.
        /// </summary>
        public uint Brightness { get; set; }
        public PatchPadEvoLEDMode LED_Mode { get; set; }
        public bool SoundOn { get; set; }
        public bool GridLinesOn { get; set; }


        public Color TitleText { get; set; }
        public Color DROText { get; set; }
        public Color DROLockText { get; set; }
        public Color PositionIndicators { get; set; }
        public Color LockBoxBackground { get; set; }
        public Color LimitActive { get; set; }
        public Color LimitInactive { get; set; }
        public Color Background { get; set; }
        

        /// <summary>
        /// Takes every field explicitly, in the same order THEME1 and THEME carry them.
        /// </summary>
        public PatchPadEvoTheme(uint _Brightness , PatchPadEvoLEDMode _LEDMode, bool Sound, bool GridLines
            ,Color titleText, Color dROText, Color dROLockText, Color positionIndicators, Color lockBoxBackground, Color limitActive, Color limitInactive, Color background)
        {
            Brightness = _Brightness;
            LED_Mode = _LEDMode;
            SoundOn = Sound;
            GridLinesOn = GridLines;

            TitleText = titleText;
            DROText = dROText;
            DROLockText = dROLockText;
            PositionIndicators = positionIndicators;
            LockBoxBackground = lockBoxBackground;
            LimitActive = limitActive;
            LimitInactive = limitInactive;
            Background = background;
        }

        public PatchPadEvoTheme( bool Dark)
        {
            if(Dark)
            {
                // The dark defaults use brightness 0 and green text on black. The light branch
                // uses 255 and black on white; both share the LED mode, flags and limit colours.
                Brightness = 0;
                LED_Mode = PatchPadEvoLEDMode.PPE_LEDs_pulsed_Dull;
                SoundOn = true;
                GridLinesOn = true;

                // The three-argument Color.FromArgb makes fully opaque colours.
                TitleText = Color.FromArgb(0, 255, 0);
                DROText = Color.FromArgb(0, 255, 0);
                DROLockText = Color.FromArgb(0, 128, 0);
                PositionIndicators = Color.FromArgb(64, 64, 64);
                LockBoxBackground = Color.FromArgb(63, 0, 0);
                LimitActive = Color.FromArgb(255, 0, 0);
                LimitInactive = Color.FromArgb(0, 128, 0);
                Background = Color.FromArgb(0, 0, 0);
            }
            else
            {
                Brightness = 255;
                LED_Mode = PatchPadEvoLEDMode.PPE_LEDs_pulsed_Dull;
                SoundOn = true;
                GridLinesOn = true;

                TitleText = Color.FromArgb(0, 0, 0);
                DROText = Color.FromArgb(0, 0, 0);
                DROLockText = Color.FromArgb(128, 128, 128);
                PositionIndicators = Color.FromArgb(128, 128, 128);
                LockBoxBackground = Color.FromArgb(240, 240, 240);
                LimitActive = Color.FromArgb(255, 0, 0);
                LimitInactive = Color.FromArgb(0, 128, 0);
                Background = Color.FromArgb(255, 255, 255);
            }
        }
    
    }

} // End Namespace
