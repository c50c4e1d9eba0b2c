/*
 * Holds one immutable reading: an ADC value, a limit mode and a raw state byte.
 */
namespace Obvavia.Motion8 {
    public class BobData {
        private readonly ushort _Adc;
        private readonly BobLimitMode _LimitMode;
        private readonly byte _State;

        public BobData(ushort adc, byte limitMode, byte state) {
            _Adc = adc;
            // The byte is cast straight to the enum with no check, so a value outside its named
            // members is kept as is.
            _LimitMode = (BobLimitMode)limitMode;
            _State = state;
        }

        public ushort Adc { get { return _Adc; } }

        public BobLimitMode LimitMode { get { return _LimitMode; } }

        public byte State { get { return _State; } }
    }
}
