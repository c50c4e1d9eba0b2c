/*
 * Unpacks a 32-bit history word. The top 3 bits give the type, bits 16 to 28 a 13-bit ID from 0 to
 * 8191, and the low 16 bits the list index; 0x20050003 yields type 1, ID 5, index 3.
 */
#nullable disable
namespace Obvavia.Motion8
{
    public class StoredPointHistory
    {
        private StoredPointHistoryType _Type;
        private ushort _ID;
        private ushort _Index;

        public StoredPointHistory(uint value)
        {
            _Type = (StoredPointHistoryType)(value >> 29);
            _ID = (ushort)(value >> 16 & 8191U);
            _Index = (ushort)(value & (uint)ushort.MaxValue);
        }

        public StoredPointHistoryType Type => _Type;

        public ushort ID => _ID;

        public ushort Index => _Index;

        public override string ToString() => _Type == StoredPointHistoryType.None ? "None" : string.Format("{0}\tID:{1}\tIndex:{2}", _Type, _ID, _Index);
    }
}
