/*
 * Groups a device with its objective speed, lift distance and displacement distance. The device is
 * fixed at construction, while the three values can be changed afterwards.
 */
#nullable disable
namespace Obvavia.Motion8
{
    public class ObjectiveSettings
    {
        public ObjectiveSettings(Device device, int speed, int liftDistance, int displacementDistance)
        {
            this.Device = device;
            Speed = speed;
            LiftDistance = liftDistance;
            DisplacementDistance = displacementDistance;
        }

        public Device Device { get; }

        public int Speed { get; set; }

        public int LiftDistance { get; set; }

        public int DisplacementDistance { get; set; }
    }
}
