/*
 * Computes a non-reflected CRC-32 with polynomial 0x04C11DB7, initial value 0 and no final XOR. It
 * works one byte per step through a 256-entry table that is built on the first call.
 */
namespace Obvavia.Update
{
    public static class FlashCrc
    {
        private static uint[]? _Table;

        private static void GenerateTable()
        {
            _Table = new uint[256];
            for (int index = 0; index < 256; ++index)
            {
                uint crc = (uint)index << 24;
                for (byte i = 0; i < 8; i++)
                {
                    if ((crc & (1u << 31)) != 0)
                    {
                        crc <<= 1;
                        crc ^= 0x4C11DB7;
                    }
                    else
                        crc <<= 1;
                }
                _Table[index] = crc;
            }
        }

        public static uint Compute(byte[] bytes)
        {
            if (_Table == null)
                GenerateTable();

            uint crc = 0;

            if (_Table != null)
            {
                foreach (byte b in bytes)
                {
                    // The table index is the top byte of crc XORed with the input byte; (long)b <<
                    // 24 >> 24 gives back b unchanged.
                    byte temp = (byte)((long)(ulong)crc >> 24
                        ^ (long)b << 24 >> 24);
                    crc = crc << 8 ^ _Table[(int)temp];
                }
            }

            return crc;
        }
    }
}
