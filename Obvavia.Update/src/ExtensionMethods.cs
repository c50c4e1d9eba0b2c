/*
 * Array and string helpers: chunking arrays, packing bytes into 32-bit words, and converting
 * between bytes, hex text and ASCII that ends at 0x00 or 0xFF.
 */
using System.Text;

namespace Obvavia.Update
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Returns consecutive copies of chunkLength elements with a shorter last one, so 10
        /// elements at 4 give 4, 4 and 2. An empty source gives an empty list. chunkLength must be
        /// above zero, since zero never shrinks size.
        /// </summary>
        public static List<T[]> Slice<T>(this T[] source, int chunkLength)
        {
            List<T[]> result = new();

            int size = source.Length;
            int position = 0;
            while (size > 0)
            {
                int currentChunkLength = (size < chunkLength) ? size : chunkLength;

                T[] nextChunk = new T[currentChunkLength];

                Array.Copy(source, position, nextChunk, 0, currentChunkLength);

                position += currentChunkLength;
                size -= currentChunkLength;

                result.Add(nextChunk);
            }
            return result;
        }

        /// <summary>
        /// Buffer.BlockCopy keeps the machine's byte order, and bytes past the end keep filler. On
        /// little-endian hardware, 01 02 03 04 05 06 gives 0x04030201 and 0xFFFF0605.
        /// </summary>
        public static uint[] SliceIntoUInt32(this byte[] source, uint filler = 0xFFFFFFFF)
        {
            uint[] retVal = new uint[(int)Math.Ceiling(source.Length / 4.0)];

            for (int i = 0; i < retVal.Length; i++)
            {
                retVal[i] = filler;
            }

            Buffer.BlockCopy(source, 0, retVal, 0, source.Length);

            return retVal;
        }

        public static string ToHexString(this byte[] array)
        {
            StringBuilder hex = new(array.Length * 2);
            for (int i = 0; i < array.Length; i++)
                hex.AppendFormat("{0:X2}", array[i]);
            return hex.ToString();
        }

        /// <summary>
        /// Decodes ASCII up to the first 0x00 or 0xFF byte, or the whole array if neither occurs.
        /// </summary>
        public static string ExtractString(this byte[] data)
        {
            List<byte> stringBytes = new();

            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == (byte)0x00 || data[i] == (byte)0xff)
                    break;

                stringBytes.Add(data[i]);
            }

            return System.Text.Encoding.ASCII.GetString(stringBytes.ToArray());
        }

        private static int GetHexVal(char hex)
        {
            int val = hex;

            if (val >= (int)'0' && val <= (int)'9')
            {
                return val - (int)'0';
            }
            else if (val >= (int)'A' && val <= (int)'F')
            {
                return val - (int)'A' + 10;
            }
            else if (val >= (int)'a' && val <= (int)'f')
            {
                return val - (int)'a' + 10;
            }

            throw new ArgumentException("char not a hex value");

        }

        /// <summary>
        /// Two hex digits per byte in either case, so "1A" gives 0x1A; an odd length or a non-hex
        /// character throws ArgumentException.
        /// </summary>
        public static byte[] HexToByteArray(this string hex)
        {
            if (hex.Length % 2 == 1)
                throw new ArgumentException("Cannot have an odd number of digits");

            byte[] ret = new byte[hex.Length / 2];

            for (int i = 0; i < hex.Length / 2; i++)
            {
                byte high = (byte)GetHexVal(hex[i << 1]);
                byte low = (byte)GetHexVal(hex[(i << 1) + 1]);

                ret[i] = (byte)((high << 4) + low);
            }
            return ret;
        }
    }
}
