/*
 * Holds one set of control options as plain mutable properties. The nullable doubles let a value
 * be absent rather than forcing a number. ToString writes a multi-line text listing of the values.
 */
using Obvavia.Motion8;
using System.Text;

namespace Obvavia.Motion2
{
    public class M2ControlSettings
    {
        /// <summary>
        /// Arguments are stored exactly as given, with no range checks, so null scales or deadzone
        /// stay null.
        /// </summary>
        public M2ControlSettings(PplMap map, bool reverseX, bool reverseY, bool reverseZ, double? slowScale, double? fastScale, double? joystickDeadzone, double? joystickNormalScale, double? joystickPressedScale, bool reverseMultiUseWheel)
        {
            Map = map;
            ReverseX = reverseX;
            ReverseY = reverseY;
            ReverseZ = reverseZ;
            SlowScale = slowScale;
            FastScale = fastScale;
            JoystickDeadzone = joystickDeadzone;
            JoystickNormalScale = joystickNormalScale;
            JoystickPressedScale = joystickPressedScale;
            ReverseMultiUseWheel = reverseMultiUseWheel;
        }

        public PplMap Map { get; set; }
        public bool ReverseX { get; set; }
        public bool ReverseY { get; set; }
        public bool ReverseZ { get; set; }
        public bool ReverseMultiUseWheel { get; set; }
        public double? SlowScale { get; set; }
        public double? FastScale { get; set; }
        public double? JoystickDeadzone { get; set; }
        public double? JoystickNormalScale { get; set; }
        public double? JoystickPressedScale { get; set; }

        /// <summary>
        /// Each entry ends with a bare "\n" on every platform. A null nullable value renders as an
        /// empty string after its label, for example "Slow Scale: \n".
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();

            builder.AppendFormat("Map: {0}\n", Map);
            builder.AppendFormat("Reverse X: {0}\n", ReverseX);
            builder.AppendFormat("Reverse Y: {0}\n", ReverseY);
            builder.AppendFormat("Reverse Z: {0}\n", ReverseZ);
            builder.AppendFormat("Slow Scale: {0}\n", SlowScale);
            builder.AppendFormat("Fast Scale: {0}\n", FastScale);
            builder.AppendFormat("Joystick Deadzone: {0}\n", JoystickDeadzone);
            builder.AppendFormat("Joystick Normal Scale: {0}\n", JoystickNormalScale);
            builder.AppendFormat("Joystick Pressed Scale: {0}\n", JoystickPressedScale);

            return builder.ToString();
        }
    }
}
