/*
 * Loads Intel HEX text from a path, a stream or a list of HexLine records. Process reduces it to
 * data records with full 32-bit addresses plus a start address. Each data line takes the offset
 * from the latest extended linear or segment record before it, and End records are dropped.
 * ExtractData flattens the records into one image with 0xFF in the gaps; ExpectedCRC pads that
 * image to the flash size, and the bootloader's ProgramHexFile sends it. GenerateRawLines and
 * GetCombinedLinesFile write the records back out as hex text.
 */
namespace Obvavia.Update
{
    public class HexFile
    {
        private readonly List<HexLine> _Lines;
        private uint _StartAddress = 0;

        public List<HexLine> Lines
        {
            get { return _Lines; }
        }

        public uint StartAddress
        {
            get { return _StartAddress; }
        }

        public HexFile(string path)
        {
            _Lines = Process(Load(path));
        }

        public HexFile(Stream inStream)
        {
            _Lines = Process(Load(inStream));
        }

        public HexFile(List<HexLine> lines)
        {
            _Lines = Process(lines);
        }

        /// <summary>
        /// True when cont begins right where a block at address with size bytes ends; for example
        /// 0x100 + 16 = 0x110.
        /// </summary>
        private static bool AddressContinues(uint address, int size, HexLine cont)
        {
            return address + size == cont.Address;
        }

        /// <summary>
        /// Merges runs of touching lines into (start, length) pairs and relies on address order.
        /// For example, 16 bytes at 0x100, 16 at 0x110 and 8 at 0x200 give (0x100, 32) and (0x200,
        /// 8). Returns null when there are no data lines.
        /// </summary>
        public List<Tuple<uint, int>>? AddressRanges()
        {
            List<Tuple<uint, int>> retVal = new();

            if (Lines.Count == 0)
            {
                return null;
            }
            else
            {
                uint start = Lines[0].Address;
                int size = Lines[0].Size;

                if (Lines.Count > 1)
                {
                    for (int i = 1; i < Lines.Count; i++)
                    {
                        if (AddressContinues(start, size, Lines[i]))
                        {
                            size += Lines[i].Size;
                        }
                        else
                        {
                            retVal.Add(new Tuple<uint, int>(start, size));
                            start = Lines[i].Address;
                            size = Lines[i].Size;
                        }
                    }
                    retVal.Add(new Tuple<uint, int>(start, size));
                }
                else
                {
                    retVal.Add(new Tuple<uint, int>(start, size));
                }
            }

            return retVal;
        }

        /// <summary>
        /// Places the image at offset 0 of a flashSize buffer of 0xFF bytes and runs the CRC over
        /// the whole buffer. 1000 data bytes with flashSize 0x60000 are followed by 392216 fill
        /// bytes. An image longer than flashSize makes Array.Copy throw ArgumentException.
        /// </summary>
        public uint ExpectedCRC(uint flashSize)
        {
            byte[] data = ExtractData();

            byte[] flash = new byte[flashSize];

            Array.Fill(flash, (byte)0xFF);

            Array.Copy(data, flash, data.Length);

            return FlashCrc.Compute(flash);
        }

        public byte[] ExtractData()
        {
            List<byte> retList = new();

            // Lines must be in ascending, non-overlapping address order, and no data lines makes
            // First() throw InvalidOperationException. The image starts at the first line's
            // address, not at zero.
            uint expectedAddress = Lines.First().Address;

            foreach (HexLine line in Lines)
            {
                if (line.Address != expectedAddress)
                {
                    // A line ending at 0x1010 followed by one at 0x1020 inserts 16 fill bytes.
                    byte[] fillin = new byte[line.Address - expectedAddress];
                    Array.Fill(fillin, (byte)0xff);
                    retList.AddRange(fillin);
                }

                expectedAddress = line.Address + (uint)line.Size;

                foreach (byte b in line.Code)
                {
                    retList.Add(b);
                }
            }

            return retList.ToArray();
        }

        public List<String> GenerateRawLines()
        {
            String? currentExtAddress = null;

            List<String> retList = new();

            foreach (HexLine line in _Lines)
            {
                // An extended linear address record is written only when the upper 16 address bits
                // change, because GetRaw keeps just the lower 16 bits.
                String extAddress = line.GetLinearAddressRecord();
                if (currentExtAddress != extAddress)
                {
                    currentExtAddress = extAddress;
                    retList.Add(extAddress);
                }

                retList.Add(line.GetRaw());
            }

            if (retList.Count > 0)
            {
                // The end-of-file record is added only when at least one line was written; an
                // empty file gives an empty list.
                retList.Add(":00000001FF");
            }

            return retList;
        }

        /// <summary>
        /// The data regrouped into records of up to lineSize bytes along each run of touching
        /// addresses (a record never crosses a 64 KiB boundary), as complete hex file lines with
        /// their extended linear address records and an end record.
        /// </summary>
        public string[] GetCombinedLinesFile(int lineSize)
        {
            List<(uint Address, List<byte> Code)> records = new();

            foreach (HexLine line in _Lines)
            {
                byte[] code = line.Code;
                for (int i = 0; i < code.Length; i++)
                {
                    uint address = line.Address + (uint)i;
                    // A new record starts on the first byte, at an address gap, when the current
                    // record holds lineSize bytes, or at an address whose low 16 bits are zero.
                    // With lineSize 16, 16 bytes at 0xFFF8 split into 8 at 0xFFF8 and 8 at
                    // 0x10000.
                    if (records.Count == 0 || records[^1].Address + records[^1].Code.Count != address
                        || records[^1].Code.Count == lineSize || (address & 0xFFFF) == 0)
                    {
                        records.Add((address, new List<byte>()));
                    }
                    records[^1].Code.Add(code[i]);
                }
            }

            String? currentExtAddress = null;
            List<String> retList = new();

            foreach (var record in records)
            {
                HexLine line = new(record.Address, record.Code.ToArray());
                String extAddress = line.GetLinearAddressRecord();
                if (currentExtAddress != extAddress)
                {
                    currentExtAddress = extAddress;
                    retList.Add(extAddress);
                }
                retList.Add(line.GetRaw());
            }

            // Unlike GenerateRawLines, the end record is added even when there are no records.
            retList.Add(":00000001FF");

            return retList.ToArray();
        }

        private List<HexLine> Load(String path)
        {
            List<HexLine> retList = new();

            // A missing file throws ArgumentException. Blank lines are skipped, and any other line
            // HexLine cannot parse throws from its constructor.
            if (!File.Exists(path))
                throw new ArgumentException("File does not exist");

            FileInfo info = new(path);

            using (StreamReader reader = info.OpenText())
            {
                while (!reader.EndOfStream)
                {
                    String? line = reader.ReadLine();

                    if (!String.IsNullOrWhiteSpace(line))
                    {
                        HexLine hexLine = new(line);
                        retList.Add(hexLine);
                    }
                }
            }

            return retList;
        }

        private List<HexLine> Load(Stream? inStream)
        {
            if (inStream == null)
            {
                throw new ArgumentException("Input stream cannot be null");
            }

            List<HexLine> retList = new();

            // Disposing the StreamReader also closes inStream, so the caller cannot read it
            // afterwards.
            using (StreamReader reader = new(inStream))
            {
                while (!reader.EndOfStream)
                {
                    String? line = reader.ReadLine();

                    if (!String.IsNullOrWhiteSpace(line))
                    {
                        HexLine hexLine = new(line);
                        retList.Add(hexLine);
                    }
                }
            }

            return retList;
        }

        private List<HexLine> Process(List<HexLine> input)
        {
            List<HexLine> ret = new();
            HexLine? currentExtension = null;

            // The latest extended address record applies to all following data lines until another
            // one replaces it.
            for (int i = 0; i < input.Count(); i++)
            {
                if (input[i].Type == HexLine.RecordType.ExtLinAddr
                    || input[i].Type == HexLine.RecordType.ExtSegAddr)
                {
                    currentExtension = input[i];
                }
                else if (input[i].Type == HexLine.RecordType.Data) // data line
                {
                    if (currentExtension != null)
                    {
                        // A linear record ORs its value into the top 16 address bits; a segment
                        // record adds the segment times 16, so 0x1000 adds 0x10000.
                        input[i].Combine(currentExtension);
                    }

                    if (i == 0)
                    {
                        ret.Add(input[i]);
                    }
                    else
                    {
                        if (ret.Count() > 0)
                        {
                            // Combine with a Data record returns false, so every data line is kept
                            // as its own entry in input order.
                            if (!ret.Last().Combine(input[i]))
                            {
                                ret.Add(input[i]);
                            }
                        }
                        else
                        {
                            ret.Add(input[i]);
                        }
                    }
                }
                else if (input[i].Type == HexLine.RecordType.StartAddr)
                {
                    // The four bytes are big-endian: 00 01 02 03 gives 0x00010203. Bits are ORed
                    // into the current value, so a second start record merges with the first
                    // rather than replacing it.
                    _StartAddress |= (uint)input[i].Code[0] << 24;
                    _StartAddress |= (uint)input[i].Code[1] << 16;
                    _StartAddress |= (uint)input[i].Code[2] << 8;
                    _StartAddress |= input[i].Code[3];
                }
            }

            return ret;
        }
    }
}
