/*
 * Holds a changeable pairing of a display string with a value of any type.
 */
namespace Obvavia.LinLab3.Util
{
    public class StringValuePair<T>
    {
        public string String { get; set; }
        public T Value { get; set; }

        public StringValuePair(string @string, T value)
        {
            this.String = @string;
            this.Value = value;
        }
    }
}
