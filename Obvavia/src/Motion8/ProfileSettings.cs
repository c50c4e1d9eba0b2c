/*
 * Describes one numbered profile on a device: the axes it is assigned to, its top speed and its
 * acceleration. The device and profile number are fixed once constructed; the other three values
 * may change.
 */
#nullable disable
namespace Obvavia.Motion8
{
    public class ProfileSettings
    {
        public Device Device { get; }

        public byte Profile { get; }

        public AxisFlags AxisAssignment { get; set; }

        public double TopSpeed { get; set; }

        public double Acceleration { get; set; }

        public ProfileSettings(
          Device device,
          byte profile,
          AxisFlags axisAssignment,
          double topSpeed,
          double acceleration)
        {
            this.Device = device;
            Profile = profile;
            AxisAssignment = axisAssignment;
            TopSpeed = topSpeed;
            Acceleration = acceleration;
        }
    }
}
