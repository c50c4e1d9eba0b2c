/*
 * Holds the control settings of one device: a PplMap, reverse flags for X, Y and Z, slow and fast
 * scale factors and two velocity button speeds. Device is fixed at construction. The rest are
 * settable with no validation, and ToString lists every value on its own line for display or
 * logging.
 */
using System.Text;

namespace Obvavia.Motion8 {
    /// <summary>
    /// Store the settings of the joystick
    /// </summary>
    public class ControlSettings {

        public Device Device { get; }

        public PplMap Map { get; set; }

        public bool ReverseX { get; set; }

        public bool ReverseY { get; set; }

        public bool ReverseZ { get; set; }

        /// <summary>
        /// SlowScale and FastScale are stored as given; nothing here limits their range or requires
        /// SlowScale to be below FastScale.
        /// </summary>
        public float SlowScale { get; set; }

        public float FastScale { get; set; }

        public int VelocityButtonSlowSpeed { get; set; }

        public int VelocityButtonFastSpeed { get; set; }

        /// <summary>
        /// set the values of the control settings
        /// </summary>
        /// <param name="device"></param>
        /// <param name="map"></param>
        /// <param name="reverseX"></param>
        /// <param name="reverseY"></param>
        /// <param name="reverseZ"></param>
        /// <param name="slowScale"></param>
        /// <param name="fastScale"></param>
        /// <param name="velocityButtonSlowSpeed"></param>
        /// <param name="velocityButtonFastSpeed"></param>
        public ControlSettings(Device device,
            PplMap map, bool reverseX, bool reverseY, bool reverseZ, float slowScale, float fastScale,
            int velocityButtonSlowSpeed, int velocityButtonFastSpeed)

        {
            Device = device;
            Map = map;
            ReverseX = reverseX;
            ReverseY = reverseY;
            ReverseZ = reverseZ;
            SlowScale = slowScale;
            FastScale = fastScale;
            VelocityButtonSlowSpeed = velocityButtonSlowSpeed;
            VelocityButtonFastSpeed = velocityButtonFastSpeed;
        }

        /// <summary>
        /// Lines end with "\n" rather than Environment.NewLine. AppendFormat without a format
        /// provider uses the current culture, so a SlowScale of 0.5 prints as "0,5" under a culture
        /// that uses a decimal comma.
        /// </summary>
        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            // Device and Map are formatted through their own ToString; a null Map prints as empty
            // text after "Map: ".
            sb.AppendFormat("Device: {0}\n", Device);
            sb.AppendFormat("Map: {0}\n", Map);
            sb.AppendFormat("Reverse X: {0}\n", ReverseX);
            sb.AppendFormat("Reverse Y: {0}\n", ReverseY);
            sb.AppendFormat("Reverse Z: {0}\n", ReverseZ);
            sb.AppendFormat("Slow Scale: {0}\n", SlowScale);
            sb.AppendFormat("Fast Scale: {0}\n", FastScale);
            sb.AppendFormat("Velocity Button Slow Speed: {0}\n", VelocityButtonSlowSpeed);
            sb.AppendFormat("Velocity Button Fast Speed: {0}\n", VelocityButtonFastSpeed);
            return sb.ToString();
        }
    }
}
