/*
 * Converts byte arrays to uppercase hex text and back, and maps a TTL edge mode to the one-letter
 * code sent for it. HexToByteArray decodes each digit through GetHexVal, and it reverses
 * ToHexString for even-length input.
 */
using Obvavia.Motion8;
using System;
using System.Text;

namespace Obvavia.Motion2
{
    public static class ExtensionMethods
    {
        public static string ToHexString(this byte[] array)
        {
            var builder = new StringBuilder();

            for (int i = 0; i < array.Length; ++i)
            {
                builder.AppendFormat("{0:X2}", array[i]);
            }

            return builder.ToString();
        }

        internal static int GetHexVal(this char hex)
        {
            int val = (int)hex;
            // Each branch matches one ASCII range. '0'-'9' give 0-9, 'A'-'F' and 'a'-'f' give
            // 10-15; for example 'B' (0x42) minus 0x37 gives 11.
            if (val > 0x2F && val < 0x3A)
                return val - 0x30;
            else if (val > 0x40 && val < 0x47)
                return val - 0x37;
            else if (val > 0x60 && val < 0x67)
                return val - 0x57;

            throw new ArgumentException("char not a hex value");
        }

        public static byte[] HexToByteArray(this string hex)
        {
            if (hex.Length % 2 == 1)
                throw new ArgumentException("Cannot have an odd number of digits");

            byte[] result = new byte[hex.Length >> 1];

            for (int i = 0; i < (hex.Length >> 1); ++i)
            {
                // The high digit of each pair comes first: for "1F", 1 shifted left by 4 plus 15
                // gives 0x1F. An empty string yields an empty array.
                result[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return result;
        }

        public static string ToSendableCharacter(this TtlEdgeMode value)
        {
            switch (value)
            {
                case TtlEdgeMode.Falling:
                    return "F";
                case TtlEdgeMode.Both:
                    return "B";
                // Every value other than Falling and Both, including values outside the enum, is
                // sent as "R".
                default:
                    return "R";
            }
        }
    }
}
