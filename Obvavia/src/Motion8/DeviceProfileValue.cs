/*
 * Pairs a value of any type with a device and a profile byte. Both are nullable, so either one can
 * be left unset.
 */
namespace Obvavia.Motion8 {
    public class DeviceProfileValue<T> {
        private readonly Device? _Device;
        private readonly byte? _Profile;
        private readonly T _Value;

        public DeviceProfileValue(Device? device, byte? profile, T value) {
            _Device = device;
            _Profile = profile;
            _Value = value;
        }

        public Device? Device { get { return _Device; } }

        public byte? Profile { get { return _Profile; } }

        public T Value { get { return _Value; } }
    }
}
