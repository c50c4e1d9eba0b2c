/*
 * Pairs a value of any type with a device. Device is nullable, so the value need not belong to
 * one.
 */
namespace Obvavia.Motion8 {
    public class DeviceValue<T> {
        private readonly Device? _Device;
        private readonly T _Value;

        public DeviceValue(Device? device, T value) {
            _Device = device;
            _Value = value;
        }

        public Device? Device { get { return _Device; } }

        public T Value { get { return _Value; } }
    }
}
