/*
 * Holds a remaining distance and a progress byte. Percentage scales that byte to 0 through 1 by
 * dividing by 255, so 255 gives 1.0 and 51 gives 0.2.
 */
namespace Obvavia.Motion8
{
    public class SnailData
    {
        private int _RemainingDistance;
        private byte _PercentageU8;

        public SnailData(int remainingDistance, byte percentageU8)
        {
            _RemainingDistance = remainingDistance;
            _PercentageU8 = percentageU8;
        }

        public int RemainingDistance => _RemainingDistance;

        public byte PercentageU8 => _PercentageU8;

        public double Percentage => (double)_PercentageU8 / byte.MaxValue;
    }
}
