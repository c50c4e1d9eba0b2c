/*
 * Holds a normal and a pressed joystick scale as two mutable doubles, and prints them as a
 * comma-separated pair.
 */
using Obvavia.Motion8;

namespace Obvavia.Motion2
{
    public class M2JoystickScales
    {
        private double _NormalScale;
        private double _PressedScale;

        public M2JoystickScales(double normal, double pressed)
        {
            _NormalScale = normal;
            _PressedScale = pressed;
        }

        public double NormalScale { get { return _NormalScale; } set { _NormalScale = value; } }

        public double PressedScale { get { return _PressedScale; } set { _PressedScale = value; } }

        public override string ToString()
        {
            // The output is the normal scale, then the pressed scale, with no spaces, for example
            // "1,2.5". The numbers use the current culture's formatting.
            return $"{_NormalScale},{_PressedScale}";
        }
    }
}
