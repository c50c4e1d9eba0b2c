/*
 * Converts between byte arrays and uppercase hex strings, and maps a TTL edge mode to the
 * one-letter code sent for it. HexToByteArray reads each character pair through GetHexVal, which
 * turns 0-9 and A-F in either case into 0-15 and throws on anything else.
 */
using System;
using System.Text;

namespace Obvavia.Motion2
{
    public static class ExtensionMethods
    {
        public static string ToHexString(this byte[] array)
        {
            StringBuilder hex = new StringBuilder();
            for (int i = 0; i < array.Length; i++)
            {
                hex.AppendFormat("{0:X2}", array[i]);
            }
            return hex.ToString();
        }

        internal static int GetHexVal(this char hex)
        {
            int val = (int)hex;
            if (0x2f < val && val < 0x3a)
                return val - 0x30;
            if (0x40 < val && val < 0x47)
                return val - 0x37;
            if (0x60 < val && val < 0x67)
                return val - 0x57;
            throw (new ArgumentException("char not a hex value"));
        }

        public static byte[] HexToByteArray(this string hex)
        {
            // An odd length throws before any work is done; an empty string gives an empty array.
            if (hex.Length % 2 == 1)
                throw (new ArgumentException("Cannot have an odd number of digits"));
            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                // Byte i uses characters 2i and 2i+1, high nibble first: "1F" gives (1 << 4) + 15
                // = 31.
                arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }
            return arr;
        }

        public static String ToSendableCharacter(this TtlEdgeMode value)
        {
            switch (value)
            {
                case TtlEdgeMode.Falling:
                    return "F";
                case TtlEdgeMode.Both:
                    return "B";
                // Any value other than Falling or Both sends R.
                default:
                    return "R";
            }
        }
    };
}
