/*
 * Pairs a minimum and a maximum integer XYZ value for a joystick range, with a one-line ToString.
 */
using Obvavia.Motion8;

namespace Obvavia.Motion2
{
    public class M2JoystickRange
    {
        private Xyz<int> _Min;
        private Xyz<int> _Max;

        public M2JoystickRange(Xyz<int> min, Xyz<int> max)
        {
            _Min = min;
            _Max = max;
        }

        public Xyz<int> Min { get { return _Min; } set { _Min = value; } }

        public Xyz<int> Max { get { return _Max; } set { _Max = value; } }

        public override string ToString()
        {
            // Each Xyz value is wrapped in parentheses, using whatever its own ToString produces.
            return $"Min: ({_Min}), Max: ({_Max})";
        }
    }
}
