/*
 * Pairs a display string with a value of any type.
 */
using System;

namespace Obvavia.LinLab3.Util
{
    public class StringValuePair<T>
    {
        public string String { get; set; }
        public T Value { get; set; }

        public StringValuePair(string @string, T value)
        {
            String = @string;
            Value = value;
        }
    }
}
