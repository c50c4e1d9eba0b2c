/*
 * Turns device operations into text commands on a DeviceConnection and parses the replies by
 * argument position. Each getter sends a named command such as WHEELS, THEME or MAGNETS and maps
 * the reply into a settings object. Parse failures fall back to neutral values, and a null reply
 * yields null or defaults. The setters build the matching command in the same argument order the
 * getters read. Themes take two commands each, THEME for the eight colours and THEME1 for
 * brightness, sound, LED mode and grid lines.
 */
using System.Text.RegularExpressions;

namespace Obvavia.PatchPadEvo
{

    public partial class PatchPadEvoInterface : IDisposable
    {
        private readonly DeviceConnection _Connection;

        private PatchPadEvoTheme _LightTheme;
        private PatchPadEvoTheme _DarkTheme;

        private PatchPadEvoWheelSettings _WheelSettings;
        /// <summary>
        /// GetWheelSettings fills and returns this same instance on every call, so all callers
        /// share it and each read overwrites what earlier callers hold.
        /// </summary>
        PatchPadEvoWheelSettings patchPadEvoWheelSettings = new PatchPadEvoWheelSettings();


        public PatchPadEvoInterface(DeviceConnection connection)
        {
            _Connection = connection;
        } // End ctor (PatchPadEvoInterface)
        public DeviceConnection Connection => _Connection;

        public PatchPadEvoVolatileInfo GetVolatileInfo()
        {
            // Stays null when there is no reply; parsing errors inside PatchPadEvoVolatileInfo are
            // not caught here and reach the caller.
            PatchPadEvoVolatileInfo info = null!;
            var v = _Connection.SendLineGetResponse("V");
            if (v != null)
            {
                info = new PatchPadEvoVolatileInfo(v);
            }

            return info;
        } // End GetVolatileInfo

        /// <summary>
        /// This is the settiong for moving the axes using the wheels, disable automatically to protect the walls of the grating, enable if you want to drive it directly
        /// </summary>
        /// <returns></returns>
        public PatchPadEvoWheelSettings GetWheelSettings()
        {
            PatchPadEvoWheelSettings settings = null;
            var v = _Connection.SendLineGetResponse(new CommandBuilder("WHEELS"));


            if (v != null)
            {
                try
                {
                    var action = v.GetArgument<ushort>(0);

                    // Unknown codes are not rejected; for example a reply of 3 maps to
                    // Action_None, the same as 0.
                    switch (action)
                    {
                        case 0: patchPadEvoWheelSettings.wheelAction = PatchPadEvoWheelAction.Action_None; break;
                        case 1: patchPadEvoWheelSettings.wheelAction = PatchPadEvoWheelAction.Action_Disable; break;
                        case 2: patchPadEvoWheelSettings.wheelAction = PatchPadEvoWheelAction.Action_Enable; break;
                        default:
                            patchPadEvoWheelSettings.wheelAction = PatchPadEvoWheelAction.Action_None;
                            break;
                    }


                    patchPadEvoWheelSettings._disable_after_time = v.GetArgument<ushort>(1);
                }
                catch
                {
                    // Any failure to parse either argument resets both fields, so a half-read
                    // reply never leaves a mixed state.
                    patchPadEvoWheelSettings.wheelAction = PatchPadEvoWheelAction.Action_None;
                    patchPadEvoWheelSettings._disable_after_time = (ushort)0;
                } // End catch

                // A null reply returns null and leaves the shared instance unchanged.
                settings = patchPadEvoWheelSettings;
            } // End if

            return settings;
        }
        /// <summary>
        /// This is the settiong for moving the axes using the wheels, disable automatically to protect the walls of the grating, enable if you want to drive it directly
        /// </summary>
        public void SetWheelSettings(PatchPadEvoWheelSettings settings)
        {
            CommandBuilder cmb = new CommandBuilder("WHEELS");
            cmb.Add((byte)settings.wheelAction);
            cmb.Add(settings._disable_after_time);
            _Connection.SendLineGetResponse(cmb);
        }

        public PatchPadEvoTheme GetTheme(bool DarkNotLight)
        {
            PatchPadEvoThemes patchPadEvoThemes = new PatchPadEvoThemes();
            // Starts from the built-in defaults for the requested mode, so fields the device fails
            // to supply keep default values.
            PatchPadEvoTheme theme = new PatchPadEvoTheme(DarkNotLight);

            CommandBuilder cmb = new CommandBuilder("THEME");
            cmb.Add(DarkNotLight?"1":"0");
            
            var v = _Connection.SendLineGetResponse(cmb);
            if (v != null)
            {
                // Colours are read in order and the catch ends the sequence. For example, a
                // failure at index 5 keeps the device values for the first five colours and the
                // defaults for the last three.
                try {
                    theme.TitleText = System.Drawing.Color.FromArgb((int)v.GetHex(0)); //index 0 is ARGB
                    theme.DROText = System.Drawing.Color.FromArgb((int)v.GetHex(1));
                    theme.DROLockText = System.Drawing.Color.FromArgb((int)v.GetHex(2));
                    theme.PositionIndicators = System.Drawing.Color.FromArgb((int)v.GetHex(3));
                    theme.LockBoxBackground = System.Drawing.Color.FromArgb((int)v.GetHex(4));
                    theme.LimitActive = System.Drawing.Color.FromArgb((int)v.GetHex(5));
                    theme.LimitInactive = System.Drawing.Color.FromArgb((int)v.GetHex(6));
                    theme.Background = System.Drawing.Color.FromArgb((int)v.GetHex(7));
                }
                catch { }
            }

            // The second query runs even if the first got no reply, so a theme can mix device and
            // default values.
            CommandBuilder cmb1 = new CommandBuilder("THEME1");
            cmb1.Add(DarkNotLight ? "1" : "0");
            var v1 = _Connection.SendLineGetResponse(cmb1);
            if (v1 != null)
            {
                try
                {
                    theme.Brightness = v1.GetHex(0);                    
                    theme.SoundOn = v1.GetArgument<bool>(1);
                    // The byte is cast without range checking, so an unlisted code becomes an
                    // unnamed enum value.
                    theme.LED_Mode = (PatchPadEvoLEDMode)v1.GetArgument<byte>(2);
                    theme.GridLinesOn = v1.GetArgument<bool>(3);
                }
                catch { }
            }
            return theme;
        }
        private static string HexConverter(System.Drawing.Color c)
        {
            string rtn = string.Empty;
            try
            {
                // Only RGB is sent, as six hex digits with alpha dropped; for example,
                // Color.FromArgb(0, 128, 0) becomes "008000".
                rtn = c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
            }
            catch (Exception)
            {
                rtn = "#000000";
            }
            return rtn;
        }

        private static string RGBConverter(System.Drawing.Color c)
        {
            string rtn = string.Empty;
            try
            {
                // Gives a readable form such as "RGB(0,128,0)".
                rtn = "RGB(" + c.R.ToString() + "," + c.G.ToString() + "," + c.B.ToString() + ")";
            }
            catch (Exception)
            {
            }

            return rtn;
        }
        private string GetHexFromARGB(System.Drawing.Color color)
        {
            // "X" does not pad, so a colour with zero alpha loses its leading digits; for example,
            // ARGB 0x00008000 gives "8000" where opaque black gives "FF000000".
            var hex = color.ToArgb().ToString("X");

            return RemoveWhiteSpace().Replace(hex, ""); // Remove any white space in the hex (should not be any) we are just making sure!
        }
        public void SetTheme(bool DarkNotLight, PatchPadEvoTheme theme)
        {
            CommandBuilder cmb = new CommandBuilder("THEME");
            cmb.Add(DarkNotLight ? "1" : "0");
            cmb.Add(HexConverter(theme.TitleText));
            cmb.Add(HexConverter(theme.DROText));
            cmb.Add(HexConverter(theme.DROLockText));
            cmb.Add(HexConverter(theme.PositionIndicators));
            cmb.Add(HexConverter(theme.LockBoxBackground));
            cmb.Add(HexConverter(theme.LimitActive));
            cmb.Add(HexConverter(theme.LimitInactive));
            cmb.Add(HexConverter(theme.Background));

            // THEME1 is sent only when the colour command got a reply, so a silent device receives
            // neither half in full.
            var v = _Connection.SendLineGetResponse(cmb);
            if (v != null)
            {
                CommandBuilder cmb1 = new CommandBuilder("THEME1");
                cmb1.Add(DarkNotLight ? "1" : "0");
                // Formatting as at least two hex digits gives 255 as "FF", while values above 255
                // send more digits, such as 256 as "100".
                cmb1.Add(theme.Brightness.ToString("X2"));
                cmb1.Add(theme.SoundOn?"1":"0");
                cmb1.Add((byte)theme.LED_Mode);
                cmb1.Add(theme.GridLinesOn?"1":"0");   
                _Connection.SendLineGetResponse(cmb1);                
            }
        }

        public void SaveThemes()
        {            
            // The returned line is ignored, so the caller gets no confirmation.
            _Connection.SendLineGetLine(new CommandBuilder("SAVE"));
        }
        public void SetThemesToDefault()
        {            
            _Connection.SendLineGetLine(new CommandBuilder("DEFAULT"));
        }

        /// <summary>
        /// This is for the wheel sgain stuff
        /// </summary>
        /// <returns></returns>
        public PatchPadEvomagnet_info GetMagnetInfo()
        {
            PatchPadEvomagnet_info info ;
            var v = _Connection.SendLineGetResponse(new CommandBuilder("MAGNETS"));
            if (v != null)
            {
                // Constructed even from a malformed reply, because that constructor zeroes every
                // field on a parse error.
                info = new PatchPadEvomagnet_info(v);
            }
            else
            {
                info = new PatchPadEvomagnet_info();
            }

            return info;
        } // End GetMagnetInfo

        /// <summary>
        /// sets the programming mode
        /// </summary>
        /// <param name="enable"></param>
        /// <returns></returns>
        public bool SetProgMode(bool enable)
        { // does not actually exist, just simulated device
            // The enable argument is not used, and exceptions are swallowed, so the result is true
            // whatever happens.
            try
            {
                _Connection.SendLineGetLine(new CommandBuilder("PROG"));                
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Gets the serial number for the device
        /// Note: returned as string not hex as would expect
        /// </summary>
        /// <returns></returns>
        public string GetSerialNumber()
        {
            return _Connection.SendLineGetLine(new CommandBuilder("SERIAL"));
        }

        /// <summary>
        /// Returns the UID of the device
        /// </summary>
        /// <returns></returns>
        public string GetUID()
        {
            string ret;

            ret = _Connection.SendLineGetLine(new CommandBuilder("UID"));
            return ret;
        }
        public string GetVersion()
        {
            return _Connection.SendLineGetLine(new CommandBuilder("VER"));
        }

        public string GetloaderVersion()
        {
            return _Connection.SendLineGetLine(new CommandBuilder("LOADVER"));
        }

        public string? GetDescription()
        {
            var msg = _Connection.SendLineGetLine(new CommandBuilder("DESC"));            
            
            return msg;
        }

        public bool SetDescription(string value)
        {
            var rtn = false;
            // Stripping happens before the limits are checked, so dropped non-ASCII characters do
            // not count toward the 40. A null value fails here, which is why the device's
            // Description setter skips null.
            value = RemoveNonASCII().Replace(value, ""); // Remove any non ASCII characters
            // Split(null) splits on whitespace and keeps empty entries, so "a  b" with two spaces
            // counts as three words.
            if (value.Split(null).Length <= 6 && value.Length <= 40) // Is the text <= 6 words and is <= 40 characters
            {                
                CommandBuilder cmb = new CommandBuilder("DESC ");
                cmb.Add(value);
                var msg = _Connection.SendLineGetResponse(cmb);
                // A sent command returns true only when the reply is an acknowledgement; no reply
                // or a non-acknowledgement gives false without throwing.
                if (msg != null && msg.IsAcknowledge)
                {
                    rtn = true;
                }
            }
            else
            {
                throw new ArgumentException("value must be less than or equal to 6 words and less than or equal to 40 characters");
            }
            return rtn;
        }


        /// <summary>
        /// Matches every character outside U+0000 to U+007F.
        /// </summary>
        [GeneratedRegex("[^\\u0000-\\u007F]")]
        private static partial Regex RemoveNonASCII();
        /// <summary>
        /// Matches runs of one or more whitespace characters.
        /// </summary>
        [GeneratedRegex("\\s+")]
        private static partial Regex RemoveWhiteSpace();

        public void Dispose()
        {
            _Connection.Dispose();
        }


    } // End PatchPadEvoInterface
} // End Namespace
