/*
 * Pairs a value of any type with a device and an axis. Both are nullable value types, so either
 * one may be absent.
 */
namespace Obvavia.Motion8 {
    public class DeviceAxisValue<T> {
        private readonly Device? _Device;
        private readonly Axis? _Axis;
        private readonly T _Value;

        public DeviceAxisValue(Device? device, Axis? axis, T value) {
            _Device = device;
            _Axis = axis;
            _Value = value;
        }

        public Device? Device { get { return _Device; } }

        public Axis? Axis { get { return _Axis; } }

        public T Value { get { return _Value; } }
    }
}
