/*
 * Carries per-axis DroData for an event. Values is a public writable field, and the class doesn't
 * derive from EventArgs.
 */
using Obvavia.Motion8;

namespace Obvavia.Motion8 {
    public class DeviceDroDataEventArgs {
        public AxesValues<DroData> Values;

        public DeviceDroDataEventArgs(AxesValues<DroData> values) {
            Values = values;
        }
    }
}
