/*
 * Immutable reading of two thermistor values, a fan speed setting, a temperature control mode and
 * a fan RPM value. The constructor is internal, so only code in the same assembly can create one.
 * ToString writes all five on one line, with a °C suffix after each thermistor value.
 */
#nullable disable
namespace Obvavia.Motion8
{
    public class Temperatures
    {
        private readonly int _Thermistor0;
        private readonly int _Thermistor1;
        private readonly FanSpeed _FanSpeed;
        private readonly TemperatureControlMode _ControlMode;
        private readonly uint _FanRPM;

        internal Temperatures(
          int thermistor0,
          int thermistor1,
          FanSpeed fanSpeed,
          TemperatureControlMode control,
          uint fanRPM)
        {
            _Thermistor0 = thermistor0;
            _Thermistor1 = thermistor1;
            _FanSpeed = fanSpeed;
            _ControlMode = control;
            _FanRPM = fanRPM;
        }

        public int Thermistor0 => _Thermistor0;

        public int Thermistor1 => _Thermistor1;

        public FanSpeed FanSpeed => _FanSpeed;

        public TemperatureControlMode ControlMode => _ControlMode;

        public uint FanRPM => _FanRPM;

        public override string ToString() => string.Format("Thermistor 0: {0}°C, Thermistor 1: {1}°C, Fan Speed: {2}, Control Mode: {3}, Fan RPM: {4}", Thermistor0, Thermistor1, FanSpeed, ControlMode, FanRPM);
    }
}
