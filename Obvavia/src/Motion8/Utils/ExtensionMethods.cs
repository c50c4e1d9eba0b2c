using PrivoNex.USB;
using Obvavia.Motion8.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Obvavia.Motion8.Utils
{
    /// <summary>
    /// Extension helpers for byte arrays, WriteInfo replies, position units and axis flags.
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Converts the byte array to a hexadecimal string.
        /// </summary>
        /// <param name="array">The byte array to convert.</param>
        /// <returns>A string representing the byte array in hexadecimal format.</returns>
        public static string ToHexString(this byte[] array)
        {
            // Each byte becomes exactly two uppercase hex digits, so the result is twice the array
            // length; an empty array gives an empty string.
            StringBuilder hexBuilder = new StringBuilder();

            for (int i = 0; i < array.Length; i++)
            {
                hexBuilder.AppendFormat("{0:X2}", array[i]);
            }

            return hexBuilder.ToString();
        }

        /// <summary>
        /// Determines whether the response data in the specified <paramref name="info"/> mismatches the expected data.
        /// </summary>
        /// <param name="info">The <see cref="WriteInfo"/> object containing the response data.</param>
        /// <returns><c>true</c> if the response data mismatches; otherwise, <c>false</c>.</returns>
        public static bool IsResponseMismatch(this WriteInfo info)
        {
            // A packet shorter than two bytes has no command pair to compare, so it is never
            // reported as a mismatch.
            if (info.Data.Count < 2)
            {
                return false;
            }

            // With no reply attached there is nothing to compare, so this counts as a match.
            if (info.ReadInfo == null)
            {
                return false;
            }

            if (info.ReadInfo.Data.Length < 2)
            {
                return false;
            }

            // The first two bytes are the command group and sub-command written by CommandStart,
            // and a matching reply echoes them back.
            byte responseCmd1 = info.Data[0];
            byte responseCmd2 = info.Data[1];

            byte readCmd1 = info.ReadInfo.Data[0];
            byte readCmd2 = info.ReadInfo.Data[1];

            // Only the two header bytes are compared; the payload that follows is not checked.
            bool mismatch = (responseCmd1 != readCmd1) ||
                            (responseCmd2 != readCmd2);
            return mismatch;
        }

        /// <summary>
        /// Converts a raw Motion8 value to a micron value.
        /// </summary>
        /// <param name="value">The raw value to convert.</param>
        /// <returns>The micron value.</returns>
        public static double M8RawToMicrons(this int value)
        {
            // One raw unit is a hundredth of a micron, so 12345 becomes 123.45.
            return value / 100.0;
        }

        /// <summary>
        /// The cast truncates toward zero, so 1.239 becomes 123 and -1.239 becomes -123; values
        /// beyond the int range do not convert safely.
        /// </summary>
        public static int MicronsToM8Raw(this double value)
        {
            return (int)((decimal)value * 100);
        }

        /// <summary>
        /// Converts an AxisFlags value into a list of axes.
        /// </summary>
        /// <param name="flags">The AxisFlags value to convert.</param>
        /// <returns>A list of axes [X, Y, Z, A, C, O, F].</returns>
        public static List<Axis> GetAxes(this AxisFlags flags)
        {
            // The axes come back in the declaration order of AxisFlags, not in any order the
            // caller gave.
            List<Axis> axes = new List<Axis>();

            foreach (AxisFlags flag in Enum.GetValues(flags.GetType()))
            {
                // HasFlag on a zero value is always true, so None passes this test but no case
                // below handles it.
                if (flags.HasFlag(flag))
                {
                    // Flags that have no case here, such as combined values, are skipped without
                    // an error.
                    switch (flag)
                    {
                        case AxisFlags.X:
                            axes.Add(Axis.X);
                            break;
                        case AxisFlags.Y:
                            axes.Add(Axis.Y);
                            break;
                        case AxisFlags.Z:
                            axes.Add(Axis.Z);
                            break;
                        case AxisFlags.A:
                            axes.Add(Axis.A);
                            break;
                        case AxisFlags.C:
                            axes.Add(Axis.C);
                            break;
                        case AxisFlags.O:
                            axes.Add(Axis.O);
                            break;
                        case AxisFlags.F:
                            axes.Add(Axis.F);
                            break;
                    }
                }
            }

            return axes;
        }

        public static AxisFlags ToAxisFlag(this Axis axis)
        {
            switch (axis)
            {
                case Axis.X:
                    return AxisFlags.X;
                case Axis.Y:
                    return AxisFlags.Y;
                case Axis.Z:
                    return AxisFlags.Z;
                case Axis.A:
                    return AxisFlags.A;
                case Axis.C:
                    return AxisFlags.C;
                case Axis.O:
                    return AxisFlags.O;
                case Axis.F:
                    return AxisFlags.F;
                default:
                    // Any Axis value outside the listed cases maps to None rather than throwing.
                    return AxisFlags.None;
            }
        }
    }
}
