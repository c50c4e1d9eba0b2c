/*
 * Holds one angle and a flag saying whether it applies; both are set by an internal constructor
 * and then only read.
 */
using Obvavia.Motion8;

namespace Obvavia.Motion8 {
    public class AngleData {
        private readonly bool _HasAngle;
        private readonly float _Angle;

        internal AngleData(bool hasAngle, float angle) {
            _HasAngle = hasAngle;
            _Angle = angle;
        }

        public bool HasAngle { get { return _HasAngle; } }

        public float Angle { get { return _Angle; } }
    }
}
