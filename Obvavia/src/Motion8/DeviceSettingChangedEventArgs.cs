using System;

namespace Obvavia.Motion8 {
    /// <summary>
    /// Names the device and the setting that changed.
    /// </summary>
    public class DeviceSettingChangedEventArgs : EventArgs {

        /// <summary>
        /// the device whose settings have changed
        /// </summary>
        public Device Device { get; }

        /// <summary>
        /// the setting which has changed
        /// </summary>
        public string Setting { get; }

        /// <summary>
        /// The parameter named settings fills Setting.
        /// </summary>
        public DeviceSettingChangedEventArgs(Device device, string settings) {
            Device = device;
            Setting = settings;
        }
    }
}
