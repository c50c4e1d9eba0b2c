
/*
 * Defines two plain data holders: a calibration record of three ushort readings, and a
 * control-settings record that bundles a device, two maps, three per-axis reverse flags, slow and
 * fast scales, and velocity-button speeds. Its ToString prints each field as a line.
 */
using System.Runtime.CompilerServices;

namespace Obvavia.Motion8
{
    /// <summary>
    /// Holds three ushort readings, for the zero, minus 90 and plus 90 positions.
    /// </summary>
    public class AngleCalibration
    {
        /// <summary>
        /// Leaves all three readings at 0 until the properties are set.
        /// </summary>
        public AngleCalibration()
        {

        }

        /// <summary>
        /// Arguments go in the order zero, minus 90, plus 90, so swapped arguments silently swap
        /// the stored positions.
        /// </summary>
        public AngleCalibration(ushort zero, ushort m90, ushort p90)
        {
            Zero = zero;
            M90 = m90;
            P90 = p90;
        }

        public ushort Zero { get; set; }
        public ushort M90 { get; set; }
        public ushort P90 { get; set; }
    } // End class AngleCalibration

    public class ControlSettings
    {
        /// <summary>
        /// Device cannot be changed after construction; every other field can be changed.
        /// </summary>
        public ControlSettings(Device device, PplMap map, PplMap ppeMap, bool reverseX, bool reverseY, bool reverseZ, float slowScale, float fastScale, int velocityButtonSlowSpeed, int velocityButtonFastSpeed)
        {
            // Values are stored as given with no checks, so a null map or a negative, zero or NaN
            // scale is accepted.
            Device = device;
            Map = map;
            PpeMap = ppeMap;
            ReverseX = reverseX;
            ReverseY = reverseY;
            ReverseZ = reverseZ;
            SlowScale = slowScale;
            FastScale = fastScale;
            VelocityButtonSlowSpeed = velocityButtonSlowSpeed;
            VelocityButtonFastSpeed = velocityButtonFastSpeed;
        }

        public Device Device { get; }

        public PplMap Map { get; set; }

        public PplMap PpeMap { get; set; }

        public bool ReverseX { get; set; }

        public bool ReverseY { get; set; }

        public bool ReverseZ { get; set; }

        public float SlowScale { get; set; }

        public float FastScale { get; set; }

        public int VelocityButtonSlowSpeed { get; set; }

        public int VelocityButtonFastSpeed { get; set; }

        /// <summary>
        /// Produces one "Name: value" line per field, each ending in "\n".
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();

            // A null Device, Map or PpeMap formats as an empty value, giving for example "Map:
            // \n".
            sb.AppendFormat("Device: {0}\n", Device);
            sb.AppendFormat("Map: {0}\n", Map);
            sb.AppendFormat("PpeMap: {0}\n", PpeMap);
            sb.AppendFormat("Reverse X: {0}\n", ReverseX);
            sb.AppendFormat("Reverse Y: {0}\n", ReverseY);
            sb.AppendFormat("Reverse Z: {0}\n", ReverseZ);
            // AppendFormat uses the current culture, so a scale of 0.5 may print as "0,5".
            sb.AppendFormat("Slow Scale: {0}\n", SlowScale);
            sb.AppendFormat("Fast Scale: {0}\n", FastScale);
            sb.AppendFormat("Velocity Button Slow Speed: {0}\n", VelocityButtonSlowSpeed);
            sb.AppendFormat("Velocity Button Fast Speed: {0}\n", VelocityButtonFastSpeed);

            return sb.ToString();
        }
    }
}
