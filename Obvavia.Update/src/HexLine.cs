namespace Obvavia.Update
{
    ///<summary>
    ///A half hex record class
    ///</summary>
    public class HexLine
    {
        public enum RecordType : byte
        {
            Data = 0x00,
            End = 0x01,
            ExtSegAddr = 0x02,
            ExtLinAddr = 0x04,
            StartAddr = 0x05
        }

        const byte CODEMAX = 200;

        private uint _Address;
        private readonly List<byte> _Code;
        private readonly RecordType _Type;

        private readonly String? _Raw;

        public uint Address
        {
            get { return _Address; }
        }

        public byte[] Code
        {
            get { return _Code.ToArray(); }
        }

        public int Size
        {
            get { return _Code.Count; }
        }

        public RecordType Type
        {
            get { return _Type; }
        }

        public String? Raw
        {
            get { return _Raw; }
        }

        ///<summary>
        ///Constructor from a string representing a half hex record
        ///</summary>
        ///<param name="line">The string to employ</param>
        public HexLine(String line)
        {
            _Raw = line;

            if (line[0] != ':')
                throw new ArgumentException("Line not valid (missing : at start)");

            line = line.Substring(1, line.Length - 1);

            // After the colon, at least 5 bytes are needed: count, two address bytes, type and
            // checksum.
            if (line.Length < 10) //no data, just start(1), size(2), address(4) and type(1)
                throw new ArgumentException("Line not valid (too short)");

            if (line.Length % 2 == 1) //odd number of letters in file
                throw new ArgumentException("Line not valid (odd number of numbers)");

            List<byte> conversion = new();

            // This GetHexVal only handles digits and upper-case A–F; lower-case hex letters give
            // wrong values.
            for (int i = 0; i < line.Length / 2; i++)
                conversion.Add((byte)((GetHexVal(line[i << 1]) << 4) + GetHexVal(line[(i << 1) + 1])));

            _Address = 0x0000;

            // Only the 16-bit address from the record goes here; Combine adds the upper part
            // later.
            _Address |= (uint)conversion[1] << 8;
            _Address |= conversion[2] & 0xFFu;

            _Type = (RecordType)conversion[3];

            _Code = new List<byte>();

            byte checksum = 0;

            checksum += conversion[0];
            checksum += conversion[1];
            checksum += conversion[2];
            checksum += conversion[3];

            // Everything between the type byte and the last byte is data. The count byte is not
            // checked against the actual length.
            for (int i = 4; i < conversion.Count() - 1; i++)
            {
                _Code.Add(conversion[i]);
                checksum += conversion[i];
            }

            // Two's complement of the byte sum; a valid record sums to zero modulo 256.
            checksum = (byte)(~checksum + 1);

            if (checksum != conversion.Last())
                throw new ArgumentException("Line not valid (checksum incorrect)");

        }

        /// <summary>
        /// Constructor to make a HexLine from existing values, basically converting
        /// a segment of hex code to a record
        /// </summary>
        /// <param name="address"></param>
        /// <param name="code"></param>
        public HexLine(uint address, byte[] code)
        {
            _Address = address;
            _Code = new List<byte>(code);
            _Type = RecordType.Data;
        }

        ///<summary>
        ///Combine two HalfRecords
        ///</summary>
        ///<returns>True if the combination is possible</returns>
        public Boolean Combine(HexLine other)
        {
            switch (other.Type)
            {
                case RecordType.Data:
                    //avoid combining
                    return false;

                case RecordType.End:
                    return false;

                // Sets the upper 16 bits from the record's two data bytes: 0x0800 gives
                // 0x08000000. This uses OR, so it assumes those bits are still zero.
                case RecordType.ExtLinAddr:
                    uint newAddressLow = (uint)other.Code[0] << 24;
                    newAddressLow |= (uint)other.Code[1] << 16;

                    _Address |= newAddressLow;
                    return true;

                // Adds the segment value shifted left by 4. For example, 0x1000 adds 0x10000.
                case RecordType.ExtSegAddr:
                    uint newAddressHigh = (uint)other.Code[0] << 8;
                    newAddressHigh |= (uint)other.Code[1];

                    newAddressHigh <<= 4;

                    _Address += newAddressHigh;

                    return true;

                case RecordType.StartAddr:
                    return false;

                default:
                    return false;
            }
        }

        ///<summary>
        ///Calculate the checksum of the record
        ///uses the complete array
        ///</summary>
        ///<returns>The checksum value</returns>
        public static byte CalculateChecksum(byte[] data)
        {
            byte checksum = 0;
            foreach (byte b in data)
            {
                checksum += b;
            }
            checksum = (byte)(~checksum + 1);

            return checksum;
        }

        /// <summary>
        /// Calulate the checksum of the record
        /// 
        /// </summary>
        /// <param name="data">The value to use in the calculation</param>
        /// <param name="length">The length of the data to use</param>
        /// <returns></returns>
        public static byte CalculateChecksum(byte[] data, uint length)
        {
            byte checksum = 0;
            for (uint i = 0; i < length; i++)
            {
                checksum += data[i];
            }
            checksum = (byte)(~checksum + 1);

            return checksum;
        }

        /// <summary>
        /// Get an extended linear address record (for 32 bit PIC devices only)
        /// </summary>
        /// <returns>The hex record.</returns>
        public String GetLinearAddressRecord()
        {
            // Type 04 record carrying the upper 16 bits of this line's address, with a checksum
            // over the 6 bytes before it.
            byte[] data = new byte[7];

            data[0] = 0x02; //size
            data[1] = 0x00; //empty address
            data[2] = 0x00;
            data[3] = 0x04; //
            data[4] = (byte)((_Address >> 24) & 0xFF);
            data[5] = (byte)((_Address >> 16) & 0xFF);
            data[6] = CalculateChecksum(data, 6);

            return String.Format(":{0}", data.ToHexString());
        }

        /// <summary>
        /// Return the hex record from this object.
        /// </summary>
        /// <returns>The raw record</returns>
        public String GetRaw()
        {
            // Writes only the lower 16 address bits; GenerateRawLines puts the upper bits in the
            // record before this one. A line over 255 bytes does not fit the one-byte count.
            List<byte> bytes = new();

            bytes.Add((byte)Code.Length); //size
            bytes.Add((byte)((_Address >> 8) & 0xFF)); // 16 bit address - upper
            bytes.Add((byte)(_Address & 0xFF));        // 16 bit address - lower

            bytes.Add((byte)_Type); //record type

            bytes.AddRange(_Code); //data

            bytes.Add(CalculateChecksum(bytes.ToArray()));

            return String.Format(":{0}", bytes.ToArray().ToHexString());
        }

        private static int GetHexVal(char hex)
        {
            return hex - (hex < ':' ? '0' : '7');
        }
    }
}
