/*
 * Pairs a device with an objective slow speed and slow distance. The device cannot change after
 * construction, while both values stay settable.
 */
#nullable disable
namespace Obvavia.Motion8
{
    public class PatchScopeSettings
    {
        public PatchScopeSettings(Device device, int objectiveSlowSpeed, int objectiveSlowDistance)
        {
            this.Device = device;
            ObjectiveSlowSpeed = objectiveSlowSpeed;
            ObjectiveSlowDistance = objectiveSlowDistance;
        }

        public Device Device { get; }

        public int ObjectiveSlowSpeed { get; set; }

        public int ObjectiveSlowDistance { get; set; }
    }
}
