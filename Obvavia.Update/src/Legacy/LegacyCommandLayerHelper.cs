/*
 * Helper types for the serial update path. They include a line-read extension that skips one empty
 * line, event arguments for failure and power-cycle notices, and ProgramSettings. ProgramSettings
 * is an XML-serializable profile of commands, baud rates and the reply expected from the confirm
 * command.
 */
using System.Globalization;
using System.Xml.Serialization;

namespace Obvavia.Update.Legacy
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Only one extra read is made, so two empty lines in a row still return an empty string.
        /// </summary>
        public static String NotEmptyReadLine(this IBasicConnection port)
        {
            String line = port.ReadLine();
            if (line.Length == 0)
            {
                line = port.ReadLine();
            }
            return line;
        }
    }

    public class FailedEventArgs : EventArgs
    {
        public UpdateError Error { get; }

        public String Port { get; }

        public UpdateDeviceType Type { get; }

        public FailedEventArgs(String port, UpdateDeviceType type, UpdateError cause)
        {
            Error = cause;
            Port = port;
            Type = type;
        }
    }


    public class PowerCycledEventArgs : EventArgs
    {
        public String Port { get; set; }

        public PowerCycledEventArgs()
        {
        }

        public PowerCycledEventArgs(String port)
        {
            Port = port;
        }
    }

    [XmlRoot("Profile")]
    public class ProgramSettings
    {
        /// <summary>
        /// XmlSerializer creates profiles through this parameterless constructor, so these values
        /// stand for any element a profile leaves out.
        /// </summary>
        public ProgramSettings()
        {
            Name = "Standard";

            ProgCommand = "PROG";
            StandardBaud = 115200;
            LoaderBaud = 115200;

            ConfirmCommand = "VER";
            StringResponse = null;
            NumericResponse = 0;

            InvalidCommand = "W8KE";
            NotCommandErrors = new List<String>() { "E,1", "E" };

            Loader = false;
        }
        public String Name { get; set; }

        public String ProgCommand { get; set; }

        public Int32 StandardBaud { get; set; }

        /// <summary>
        /// This is for when the motor is already in a bootable state.
        /// </summary>
        public Int32 LoaderBaud { get; set; }

        /// <summary>
        /// If the motor is in a bootable state, but not at an
        /// acceptable loader baud, then this is where you input
        /// that baud in order to force it into an updateable state.
        /// </summary>
        public Int32? LoaderRaiseBaud { get; set; }

        public String InvalidCommand { get; set; }

        public List<String> NotCommandErrors { get; set; }

        public String ConfirmCommand { get; set; }

        public String? StringResponse { get; set; }

        public Double? NumericResponse { get; set; }

        /// <summary>
        /// Standard() uses 115200 for both rates and gives false; Obvavia() has 38400 against 9600
        /// and gives true.
        /// </summary>
        public Boolean BaudChangeNeeded
        {
            get { return !(StandardBaud == LoaderBaud); }
        }

        public Boolean Loader { get; set; }

        /// <summary>
        /// A set StringResponse wins and must match exactly. Otherwise the reply is parsed with
        /// en-US number rules, so "1.0" equals 1, and a non-numeric reply throws FormatException.
        /// With the constructor defaults the reply must parse to 0; only with both values null is
        /// any reply accepted.
        /// </summary>
        public Boolean ConfirmResponseValid(String Response)
        {
            if (StringResponse != null)
            {
                return Response.Equals(StringResponse);
            }
            else if (NumericResponse != null)
            {
                return Convert.ToDouble(Response, new CultureInfo("en-US")) == (Double)NumericResponse;
            }
            else
            {
                return true;
            }
        }

        public static ProgramSettings Standard()
        {
            return new ProgramSettings()
            {
                //All the defaults
            };
        }

        public static ProgramSettings Obvavia()
        {
            return new ProgramSettings()
            {
                Name = "Obvavia",
                StandardBaud = 38400,
                LoaderBaud = 9600,
                LoaderRaiseBaud = 115200
            };
        }
    }
}
