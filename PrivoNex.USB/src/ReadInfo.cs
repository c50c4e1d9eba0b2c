/*
 * Parses one received packet, then serves its payload through a forward-only cursor. Bit 7 of the
 * first byte is clear for a reply to a request and set otherwise, and the low 7 bits hold the
 * status. A reply carries a second echo byte, so its payload starts at offset 2 instead of 1. The
 * GetNext methods check that enough bytes remain, throw InvalidOperationException if not, and
 * advance the cursor by the value's size.
 */
using System;
using System.Collections.Generic;

namespace PrivoNex.USB
{
    public class ReadInfo
    {
        private readonly byte[] _Data;
        private int _ReadIndex;
        private readonly bool _IsResponseToRequest;
        private readonly byte _Status;
        private readonly byte? _Echo;

        /// <summary>
        /// data must hold at least length bytes. For example, {0x05, 0x03, 0xAA, 0xBB} with length
        /// 4 is a reply with status 5, echo 3 and Data {0xAA, 0xBB}. {0x85, 0xAA} with length 2 is
        /// unsolicited, with status 5 and Data {0xAA}.
        /// </summary>
        public ReadInfo(byte[] data, int length)
        {
            if (length <= 0)
            {
                throw new ArgumentException("Length must be greater than 0");
            }

            ResetReadIndex();

            _IsResponseToRequest = (data[0] & (1 << 7)) == 0;

            _Echo = null;

            // A one-byte reply has no echo, so EsDevice skips slot matching for it.
            if (_IsResponseToRequest && length >= 2)
            {
                _Echo = data[1];
            }

            _Status = (byte)(data[0] & 0x7F);

            var dataStart = _IsResponseToRequest? 2 : 1;

            // When no bytes follow the header, Data becomes a single zero byte instead of an empty
            // array. For a two-byte reply, dataStart is 2 and 2 >= 3 fails, so RemainingBytes is 1
            // and GetNextByte returns 0.
            if (length >= dataStart + 1)
            {
                _Data = new byte[length - dataStart];

                for (int i = 0; i < _Data.Length; i++)
                {
                    _Data[i] = data[i + dataStart];
                }
            }
            else
            {
                _Data = new byte[1];
            }
        }

        public byte[] Data
        {
            get
            {
                return _Data;
            }
        }

        public bool IsResponseToRequest
        {
            get
            {
                return _IsResponseToRequest;
            }
        }

        public byte Status
        {
            get
            {
                return _Status;
            }
        }

        public byte? Echo
        {
            get
            {
                return _Echo;
            }
        }

        public int RemainingBytes
        {
            get
            { 
                return _Data.Length - _ReadIndex;
            }
        }

        public byte GetNextByte()
        {
            if (_Data.Length - _ReadIndex < 1)
            {
                throw new InvalidOperationException();
            }
            byte value = _Data[_ReadIndex];
            _ReadIndex += 1;
            return value;
        }

        public bool GetNextBool()
        {
            return GetNextByte() != 0;
        }

        public UInt16 GetNextUInt16()
        {
            if (_Data.Length - _ReadIndex < 2)
            {
                throw new InvalidOperationException();
            }
            // BitConverter reads in the host's byte order, so multi-byte values decode as the
            // device meant them only when the device uses that same order.
            UInt16 value = BitConverter.ToUInt16(_Data, _ReadIndex);
            _ReadIndex += 2;
            return value;
        }

        public UInt32 GetNextUInt32()
        {
            if (_Data.Length - _ReadIndex < 4)
            {
                throw new InvalidOperationException();
            }

            var value = BitConverter.ToUInt32(_Data, _ReadIndex);
            _ReadIndex += 4;
            return value;
        }

        public UInt64 GetNextUInt64()
        {
            if (_Data.Length - _ReadIndex < 8)
            {
                throw new InvalidOperationException();
            }

            var value = BitConverter.ToUInt64(_Data, _ReadIndex);
            _ReadIndex += 8;
            return value;
        }

        public Int16 GetNextInt16()
        {
            if (_Data.Length - _ReadIndex < 2)
            {
                throw new InvalidOperationException();
            }
            Int16 value = BitConverter.ToInt16(_Data, _ReadIndex);
            _ReadIndex += 2;
            return value;
        }

        public Int32 GetNextInt32()
        {
            if (_Data.Length - _ReadIndex < 4)
            {
                throw new InvalidOperationException();
            }

            var value = BitConverter.ToInt32(_Data, _ReadIndex);
            _ReadIndex += 4;
            return value;
        }

        public Int64 GetNextInt64()
        {
            if (_Data.Length - _ReadIndex < 8)
            {
                throw new InvalidOperationException();
            }

            var value = BitConverter.ToInt64(_Data, _ReadIndex);
            _ReadIndex += 8;
            return value;
        }

        public Single GetNextSingle()
        {
            if (_Data.Length - _ReadIndex < 4)
            {
                throw new InvalidOperationException();
            }
            Single value = BitConverter.ToSingle(_Data, _ReadIndex);
            _ReadIndex += 4;
            return value;
        }

        public Double GetNextDouble()
        {
            if (_Data.Length - _ReadIndex < 8)
            {
                throw new InvalidOperationException();
            }
            Double value = BitConverter.ToDouble(_Data, _ReadIndex);
            _ReadIndex += 8;
            return value;
        }

        
        /// <summary>
        /// Consumes everything after the cursor, leaving RemainingBytes at 0, so a second call
        /// returns an empty array.
        /// </summary>
        public byte[] GetRemainingData()
        {
            var list = new List<byte>();

            var remainingSize = _Data.Length - _ReadIndex;
            for (int i = 0; i < remainingSize; i++)
            {
                list.Add(GetNextByte());
            }

            return list.ToArray();
        }

        /// <summary>
        /// Rewinds the cursor so Data can be parsed again, for example by a later event handler.
        /// </summary>
        public void ResetReadIndex()
        {
            _ReadIndex = 0;
        }
    }
}
