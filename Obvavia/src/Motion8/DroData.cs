using Obvavia.Motion8.Utils;

namespace Obvavia.Motion8 {
    /// <summary>
    /// Position and status of one axis unpacked from packed fields; angle and snail data are added
    /// afterwards by this assembly.
    /// </summary>
    public class DroData {
        private readonly int _Position;
        private readonly ushort _Adc;
        private readonly BobLimitMode _LimitMode;
        private readonly LimitState _State;
        private readonly bool _IsEnabled;
        private readonly bool _SnailMode;
        private bool _HasAngle;
        private double _Angle;
        private SnailData _SnailData;
        private readonly AxisState _AxisState;
        private readonly bool _HasObjective;
        private readonly bool _HasPositionIndicators;

        public DroData(int position, ushort combinedLimitData, byte otherCombinedData) {
            _Position = position;
            // Bits 0-1 are the limit state, 2-3 the limit mode and 4-15 a 12-bit ADC value; for
            // example 0x1237 gives ADC 0x123, mode 1 and state 3.
            _Adc = (ushort)(combinedLimitData >> 4);
            _State = (LimitState)(combinedLimitData & 3);
            _LimitMode = (BobLimitMode)((combinedLimitData >> 2) & 3);
            // Bit 0 is enabled, bit 1 snail mode, bits 2-3 axis state, bit 4 objective and bit 5
            // position indicators; for example 0x15 is enabled, state 1, with an objective.
            _IsEnabled = (otherCombinedData & 1) != 0;
            _SnailMode = (otherCombinedData & 2) != 0;
            _AxisState = (AxisState)((otherCombinedData >> 2) & 3);
            _HasObjective = (otherCombinedData & 16) != 0;
            _HasPositionIndicators = (otherCombinedData & 32) != 0;
            // No angle until AddAngleData runs; SnailData stays null until AddSnailData runs.
            _HasAngle = false;
            _Angle = 0;
        }
        /// <summary>
        /// Position in steps
        /// </summary>
        public int Position { get { return _Position; } }

        /// <summary>
        /// Position in microns
        /// </summary>
        public double PositionMicrons { get { return _Position.M8RawToMicrons(); } }

        /// <summary>
        /// the adc value
        /// </summary>
        public ushort Adc { get { return _Adc; } }

        /// <summary>
        /// the limit mode for this axis (boundary or virtual)
        /// </summary>
        public BobLimitMode LimitMode { get { return _LimitMode; } }

        /// <summary>
        /// the limit state for hitting the limits of this axis
        /// </summary>
        public LimitState State { get { return _State; } }

        /// <summary>
        /// check if the state currently has the lower limit flag
        /// </summary>
        public bool LowerLimit { get { return _State.HasFlag(LimitState.LowerLimit); } }

        /// <summary>
        /// check if the state currently has the upper limit flag
        /// </summary>
        public bool UpperLimit { get { return _State.HasFlag(LimitState.UpperLimit); } }

        /// <summary>
        /// is this axis enabled
        /// </summary>
        public bool IsEnabled { get { return _IsEnabled; } }

        /// <summary>
        /// returns true if the axis is enabled and not at both limits
        /// </summary>
        public bool ShouldDisplay { get { return IsEnabled && !(LowerLimit && UpperLimit); } }

        /// <summary>
        /// is smooth speed ramping enabled
        /// </summary>
        public bool SnailMode { get { return _SnailMode; } }

        /// <summary>
        /// whether this axis has an angle
        /// </summary>
        public bool HasAngle { get { return _HasAngle; } }

        /// <summary>
        /// the angle of this axis in degrees
        /// </summary>
        public double Angle { get { return _Angle; } }

        public SnailData SnailData { get { return _SnailData; } }

        /// <summary>
        /// the axis state for this axis
        /// </summary>
        public AxisState AxisState { get { return _AxisState; } }

        /// <summary>
        /// does this axis have an objective fitted
        /// </summary>
        public bool HasObjective { get { return _HasObjective; } }

        /// <summary>
        /// Whether objective position indicators are enabled for this axis
        /// </summary>
        public bool HasPositionIndicators { get { return _HasPositionIndicators; } }

        /// <summary>
        /// whether the axis is moving or not
        /// </summary>
        public bool IsMoving { get { return AxisState != AxisState.Off && AxisState != AxisState.Idle; } }

        /// <summary>
        /// add angle data to this dro data
        /// </summary>
        /// <param name="angleData"></param>
        internal void AddAngleData(AngleData angleData) {
            // Overwrites any earlier angle, so the last call wins.
            _HasAngle = angleData.HasAngle;
            _Angle = angleData.Angle;
        }

        internal void AddSnailData(SnailData snailData) {
            _SnailData = snailData;
        }
    }
}
