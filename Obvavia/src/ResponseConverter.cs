/*
 * Parses one text reply into whitespace-separated tokens and classifies it. Text starting with
 * "E," is an error whose number follows, and the exact text "A" is an acknowledge. Tokens are then
 * read as typed values, either by index or through a cursor shared by GetNextArgument and
 * GetNextHex. Parsing reruns whenever InputString is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Obvavia.Motion2;

namespace Obvavia {
    public class ResponseConverter : IResponseConverter {
        private string _InputString;
        private string[] _Split;
        private int _ErrorCode;
        private bool _Acknowledge;

        /// <summary>
        /// Cursor for GetNextArgument and GetNextHex. It starts at 0, moves only after a successful
        /// read and is not reset when InputString changes.
        /// </summary>
        private int _NextArgument;

        public ResponseConverter(string input) {
            _InputString = input;
            _Split = Array.Empty<string>();
            _NextArgument = 0;
            Process();
        }

        public string InputString {
            get {
                return _InputString;
            }
            set {
                _InputString = value;
                Process();
            }
        }

        public int ErrorCode { get { return _ErrorCode; } }

        public bool IsError { get { return ErrorCode > 0; } }

        public bool IsAcknowledge { get { return _Acknowledge; } }

        public int Count { get { return _Split.Length; } }

        private void Process() {
            // Split() with no separators splits on whitespace, so "12 34" gives two tokens. Two
            // spaces in a row leave an empty token, empty input gives one empty token, and null
            // input throws NullReferenceException.
            _Split = InputString.Split();

            //see if input strings starts with an 'E'
            if (InputString.StartsWith("E,", StringComparison.Ordinal)) {
                //strip error and convert to an int
                string intRemove = InputString.Remove(0, 2);
                // "E,12" gives 12, so IsError is true. "E,0" gives 0, which IsError treats as no
                // error. A non-numeric remainder makes Convert.ToInt32 throw FormatException out
                // of the constructor or setter.
                _ErrorCode = Convert.ToInt32(intRemove, new CultureInfo("en-US"));

                _Acknowledge = false;
            } else {
                // -1 marks a reply that is not an error; IsError only counts codes above 0.
                _ErrorCode = -1;

                //see if its an 'A'
                if (InputString.Equals("A")) {
                    _Acknowledge = true;
                } else {
                    _Acknowledge = false;
                }
            }

        }

        /// <param name="argument">the position the argument is expected at</param>
        public T GetArgument<T>(int argument) {
            var type = typeof(T);

            // Booleans are read as numbers: "0" is false, any other UInt16 such as "3" is true,
            // and text such as "true" throws FormatException.
            if(type.Equals(typeof(bool))) {
                return (T)(object)(Convert.ToUInt16(_Split[argument], new CultureInfo("en-US")) != 0);
            } else if(type.Equals(typeof(string))) {
                return (T)(object)_Split[argument];
            } else {
                return (T)Convert.ChangeType(_Split[argument], typeof(T), new CultureInfo("en-US"));
            }
        }

        public T GetNextArgument<T>() {
            T response = GetArgument<T>(_NextArgument);
            _NextArgument++;
            return response;
        }

        /// <summary>
        /// Reads every token starting from index 0, whatever the cursor is, and leaves the cursor
        /// unchanged.
        /// </summary>
        public T[] GetArray<T>() {
            T[] response = new T[Count];

            for (int i = 0; i < Count; i++) {

                response[i] = GetArgument<T>(i);
            }

            return response;
        }

        /// <summary>
        /// HexNumber accepts bare hex digits with no 0x prefix, so "1A" returns 26.
        /// </summary>
        public uint GetHex(int argument) {
            uint result;

            if (uint.TryParse(_Split[argument], System.Globalization.NumberStyles.HexNumber,
                null, out result)) {
                return result;
            } else {
                throw new FormatException("Argument is not a hex number");
            }
        }

        public uint GetNextHex() {
            var x = GetHex(_NextArgument);
            _NextArgument++;
            return x;
        }

        public byte[] GetHexArray(int argument) {
            return Motion2.ExtensionMethods.HexToByteArray(_Split[argument]);
        }
    }
}
