using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace Obvavia.Update.Atmel
{
    /// <summary>
    /// Implements the SAM-BA Monitor protocol for Atmel microcontrollers.
    /// </summary>
    public class SamBA
    {
        SerialPort _Port;
        Chip _Chip;

        #region EEFC Defs

        private static Chip[] _Chips_SAMx7 =
[
new Chip("SAME70Q21", "A", 0xA1020E00, 2, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAME70Q20", "A", 0xA1020C00, 2, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAME70Q19", "A", 0xA10D0A00, 2, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAME70N21", "A", 0xA1020E00, 1, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAME70N20", "A", 0xA1020C00, 1, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAME70N19", "A", 0xA10D0A00, 1, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAME70J21", "A", 0xA1020E00, 0, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAME70J20", "A", 0xA1020C00, 0, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAME70J19", "A", 0xA10D0A00, 0, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMS70Q21", "A", 0xA1120E00, 2, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAMS70Q20", "A", 0xA1120C00, 2, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMS70Q19", "A", 0xA11D0A00, 2, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMS70N21", "A", 0xA1120E00, 1, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAMS70N20", "A", 0xA1120C00, 1, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMS70N19", "A", 0xA11D0A00, 1, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMS70J21", "A", 0xA1120E00, 0, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAMS70J20", "A", 0xA1120C00, 0, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMS70J19", "A", 0xA11D0A00, 0, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMV71Q21", "A", 0xA1220E00, 2, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAMV71Q20", "A", 0xA1220C00, 2, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMV71Q19", "A", 0xA12D0A00, 2, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMV71N21", "A", 0xA1220E00, 1, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAMV71N20", "A", 0xA1220C00, 1, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMV71N19", "A", 0xA12D0A00, 1, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMV71J21", "A", 0xA1220E00, 0, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAMV71J20", "A", 0xA1220C00, 0, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMV71J19", "A", 0xA12D0A00, 0, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMV70Q20", "A", 0xA1320C00, 2, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMV70Q19", "A", 0xA13D0A00, 2, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMV70N20", "A", 0xA1320C00, 1, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMV70N19", "A", 0xA13D0A00, 1, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMV70J20", "A", 0xA1320C00, 0, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMV70J19", "A", 0xA13D0A00, 0, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAME70Q21", "B", 0xA1020E01, 2, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAME70Q20", "B", 0xA1020C01, 2, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAME70Q19", "B", 0xA10D0A01, 2, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAME70N21", "B", 0xA1020E01, 1, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAME70N20", "B", 0xA1020C01, 1, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAME70N19", "B", 0xA10D0A01, 1, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAME70J21", "B", 0xA1020E01, 0, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAME70J20", "B", 0xA1020C01, 0, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAME70J19", "B", 0xA10D0A01, 0, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMS70Q21", "B", 0xA1120E01, 2, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAMS70Q20", "B", 0xA1120C01, 2, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMS70Q19", "B", 0xA11D0A01, 2, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMS70N21", "B", 0xA1120E01, 1, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAMS70N20", "B", 0xA1120C01, 1, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMS70N19", "B", 0xA11D0A01, 1, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMS70J21", "B", 0xA1120E01, 0, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAMS70J20", "B", 0xA1120C01, 0, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMS70J19", "B", 0xA11D0A01, 0, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMV71Q21", "B", 0xA1220E01, 2, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAMV71Q20", "B", 0xA1220C01, 2, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMV71Q19", "B", 0xA12D0A01, 2, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMV71N21", "B", 0xA1220E01, 1, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAMV71N20", "B", 0xA1220C01, 1, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMV71N19", "B", 0xA12D0A01, 1, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMV71J21", "B", 0xA1220E01, 0, 0x400E0C00, 0x400000, 0x800, 9),
            new Chip("SAMV71J20", "B", 0xA1220C01, 0, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMV71J19", "B", 0xA12D0A01, 0, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMV70Q20", "B", 0xA1320C01, 2, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMV70Q19", "B", 0xA13D0A01, 2, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMV70N20", "B", 0xA1320C01, 1, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMV70N19", "B", 0xA13D0A01, 1, 0x400E0C00, 0x400000, 0x200, 9),
            new Chip("SAMV70J20", "B", 0xA1320C01, 0, 0x400E0C00, 0x400000, 0x400, 9),
            new Chip("SAMV70J19", "B", 0xA13D0A01, 0, 0x400E0C00, 0x400000, 0x200, 9),
        ];

        static ChipSeries[] _ChipSeries =
        [
new ChipSeries("samx7", 0x400E0940, 0x400E0944, _Chips_SAMx7),
        ];

        const uint PAGE_SIZE = 0x200;

        const uint MAX_EEFC_LOCKS = 256;

        static uint EEFC_FMR  = 0x00;
        static uint EEFC_FCR  = 0x04;
        static uint EEFC_FSR  = 0x08;
        static uint EEFC_FRR  = 0x0C;

        static uint EEFC_FCR_FKEY  = 0x5A000000;

        static byte EEFC_FCR_FCMD_GETD = 0x00;
        static byte EEFC_FCR_FCMD_WP   = 0x01;
        static byte EEFC_FCR_FCMD_WPL  = 0x02;
        static byte EEFC_FCR_FCMD_EWP  = 0x03;
        static byte EEFC_FCR_FCMD_EWPL = 0x04;
        static byte EEFC_FCR_FCMD_EA   = 0x05;
        static byte EEFC_FCR_FCMD_EPA  = 0x07;
        static byte EEFC_FCR_FCMD_SLB  = 0x08;
        static byte EEFC_FCR_FCMD_CLB  = 0x09;
        static byte EEFC_FCR_FCMD_GLB  = 0x0A;
        static byte EEFC_FCR_FCMD_SGPB = 0x0B;
        static byte EEFC_FCR_FCMD_CGPB = 0x0C;
        static byte EEFC_FCR_FCMD_GGPB = 0x0D;

        static uint EEFC_FSR_FRDY   = 0x01;
        static uint EEFC_FSR_CMDE   = 0x02;
        static uint EEFC_FSR_FLOCKE = 0x04;
        static uint EEFC_FSR_FLERR  = 0x08;

        uint? _EefcLockCount;
        uint[] _EefcLockSizes;

        uint? _FlashID;
        uint? _FlashSize;
        uint? _PageSize;
        uint? _NumberOfPlanes;
        List<uint> _PlaneSizes;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs a SAM-BA interface by opening the given serial port.
        /// </summary>
        /// <param name="port">The port (e.g. COM1).</param>
        public SamBA(SerialPort port)
        {
            _Port = port;

            // A port passed in already open is used as is, with its existing settings.
            if (!_Port.IsOpen)
                _Port.Open();

            _EefcLockSizes = new uint[MAX_EEFC_LOCKS];
            // Identification must come first, because EefcReadFlashInfo needs Chip.EefcBase and
            // returns early when no chip matched.
            IdentifyChip();
            EefcReadFlashInfo();
        }

        /// <summary>
        /// Constructs a SAM-BA interface by opening the given serial port.
        /// </summary>
        /// <param name="port">Name of port (e.g. "COM1").</param>
        public SamBA(string port)
        {
            _Port = new SerialPort(port);

            // Configure port
            _Port.BaudRate = 115200;
            _Port.DataBits = 8;
            _Port.StopBits = StopBits.One;
            _Port.Parity = Parity.None;
            _Port.Open();

            // Identify chip
            _EefcLockSizes = new uint[MAX_EEFC_LOCKS];
            IdentifyChip();
            EefcReadFlashInfo();
        }

        #endregion

        #region Public Interface

        /// <summary>
        /// Gets the current chip.
        /// </summary>
        public Chip Chip { get { return _Chip; } }

        /// <summary>
        /// Gets the FLASHID if known.
        /// </summary>
        public uint? FlashID { get { return _FlashID; } }

        /// <summary>
        /// Gets the flash size if known.
        /// </summary>
        public uint? FlashSize { get { return _FlashSize; } }

        /// <summary>
        /// Gets the flash page size if known.
        /// </summary>
        public uint? PageSize { get { return _PageSize; } }

        /// <summary>
        /// Enters terminal mode (the default mode).
        /// In this mode, commands are echoed and output is formatted to be human-readable.
        /// </summary>
        public void TerminalMode()
        {
            _Port.WriteLine("T#");
        }

        /// <summary>
        /// Writes a byte to a given address.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="b">The byte.</param>
        public void WriteByte(uint address, byte b)
        {
            // Each write command is followed by a wait for the prompt, so the next command is not
            // sent while the monitor is still busy.
            _Port.WriteLine($"O{address:X8},{b:X2}#");
            WaitUntilReady();
        }

        /// <summary>
        /// Reads a byte from a given address.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <returns>The byte.</returns>
        public byte ReadByte(uint address)
        {
            _Port.WriteLine($"o{address:X8},#");

            byte[] data = ReadHex();
            return data[0];
        }

        /// <summary>
        /// Writes a half-word to a given address.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="value">The half-word.</param>
        public void WriteUInt16(uint address, ushort value)
        {
            _Port.WriteLine($"H{address:X8},{value:X4}#");
            WaitUntilReady();
        }

        /// <summary>
        /// Reads a half-word from a given address.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <returns>The half-word.</returns>
        public ushort ReadUInt16(uint address)
        {
            _Port.WriteLine($"h{address:X8},#");

            byte[] data = ReadHex();
            return (ushort)(data[0] << 8 | data[1]);
        }
        /// <summary>
        /// Writes a word to a given address.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="value">The word.</param>
        public void WriteUInt32(uint address, uint value)
        {
            _Port.WriteLine($"W{address:X8},{value:X8}#");
            WaitUntilReady();
        }

        /// <summary>
        /// Reads a word from a given address.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <returns>The word.</returns>
        public uint ReadUInt32(uint address)
        {
            _Port.WriteLine($"w{address:X8},#");

            byte[] data = ReadHex();
            // The monitor prints the word as hex with its most significant byte first, so the
            // first parsed byte is shifted to the top. For example, "0x12345678" gives 0x12345678.
            return (uint)(data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3]);
        }

        /// <summary>
        /// Read bytes from a given address.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="size">The number of bytes to read.</param>
        /// <returns>The bytes.</returns>
        public byte[] Read(uint address, uint size)
        {
            List<byte> result = new List<byte>();
            int total = (int)size;
            int prog = 0;

            while (size > 0)
            {
                uint count = Math.Min(size, MAX_EEFC_LOCKS);
                if (count == 512)
                    count = 0x1;

                string cmd = $"R{address:X8},{count:X8}#";
                _Port.WriteLine(cmd);

                // The monitor sends a line break before the binary data, so these two bytes are
                // skipped.
                _Port.ReadByte(); // \n
                _Port.ReadByte(); // \r

                for (uint i = 0; i < count; ++i)
                    result.Add((byte)_Port.ReadByte());

                address += count;
                size -= count;
                prog += (int)count;
                ReadProgress?.Invoke(this, new ProgressEventArgs((double)prog / total));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Write bytes to a given address.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="data">The bytes.</param>
        public void Write(uint address, byte[] data)
        {
            uint count = (uint)data.Length;
            uint offset = 0;
            while (count > 0)
            {
                uint chunk = Math.Min(count, 1024);
                if (chunk == 512)
                    chunk = 0x1;

                _Port.Write($"S{address:X8},{chunk:X8}#");
                // The raw bytes follow the command line directly, with no hex encoding.
                _Port.Write(data, (int)offset, (int)chunk);

                offset += chunk;
                count -= chunk;
            }
        }

        /// <summary>
        /// Run the application located at a given address.
        /// </summary>
        /// <param name="address">The address of the application.</param>
        public void Go(uint address)
        {
            // No prompt is awaited, because control passes to the code at that address.
            _Port.WriteLine($"G{address:X8}#");
        }

        /// <summary>
        /// Get SAM-BA monitor version string.
        /// </summary>
        /// <returns>The monitor version.</returns>
        public string Version()
        {
            _Port.WriteLine($"V#");
            return ReadString();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Waits until chip is ready.
        /// </summary>
        void WaitUntilReady()
        {
            do
            { } while (_Port.ReadByte() != '>');
        }

        /// <summary>
        /// Read a text string from chip.
        /// </summary>
        /// <returns>The string.</returns>
        string ReadString()
        {
            var result = new StringBuilder();

            byte b;
            do
            {
                // Reading ends at the prompt. Line breaks and the prompt itself are dropped, so
                // the result holds only the reply text.
                b = (byte)_Port.ReadByte();
                switch (b)
                {
                    case (byte)'\n':
                    case (byte)'\r':
                    case (byte)'>':
                        break;

                    default:
                        result.Append(Encoding.ASCII.GetString([b]));
                        break;
                }
            } while (b != '>');

            return result.ToString();
        }

        /// <summary>
        /// Reads the chip's response and interprets the response as a hex string.
        /// </summary>
        /// <returns>The hex string as bytes.</returns>
        byte[] ReadHex()
        {
            string str = ReadString();
            // The monitor prefixes hex replies with "0x". It is stripped so that only hex digits
            // reach HexToByteArray.
            if (str.StartsWith("0x"))
                str = str.Remove(0, 2);

            return str.HexToByteArray();
        }

        /// <summary>
        /// Writes a hex string to the chip.
        /// </summary>
        /// <param name="data">Bytes to write.</param>
        /// <param name="offset">Offset in bytes.</param>
        /// <param name="count">Number of bytes to write.</param>
        void WriteHex(byte[] data, uint offset, uint count)
        {
            var b = new StringBuilder();

            for (uint cnt = offset; cnt < offset + count; ++cnt)
                b.Append($"{data[cnt]:X2}");

            _Port.Write(b.ToString());
        }

        /// <summary>
        /// Attempts to identify the connected chip.
        /// </summary>
        public void IdentifyChip()
        {
            // Read chip ID
            Chip c = null;
            foreach (var series in _ChipSeries)
            {
                // These reads go through ReadUInt32, which needs the port already talking to the
                // monitor. If no entry matches both CIDR and EXID, _Chip stays null, and every
                // EEFC method then returns early or yields null.
                uint cidr = ReadUInt32(series.CidrReg);
                uint exid = ReadUInt32(series.ExidReg);

                // Find matching chip
                foreach (var chip in series.Chips)
                    if (chip.Cidr == cidr && chip.Exid == exid)
                    {
                        c = chip;
                        break;
                    }
            }

            _Chip = c;
        }

        /// <summary>
        /// Wait until flash is ready.
        /// </summary>
        /// <returns>FSR value.</returns>
        public uint? EefcWaitReady()
        {
            if (Chip == null)
                return null;

            uint status;
            do
            {
                status = ReadUInt32(Chip.EefcBase + EEFC_FSR);
            } while ((status & EEFC_FSR_FRDY) == 0);

            return status;
        }

        /// <summary>
        /// Read a result from EEFC.
        /// </summary>
        /// <returns>EEFC_FRR value.</returns>
        public uint? EefcReadResult()
        {
            if (Chip == null)
                return null;

            return ReadUInt32(Chip.EefcBase + EEFC_FRR);
        }

        /// <summary>
        /// Send a command to EEFC.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="arg">The command argument.</param>
        /// <returns>EEFC_FSR value.</returns>
        public uint? EefcSendCommand(byte cmd, ushort arg)
        {
            if (Chip == null)
                return null;

            // The FCR write packs three fields: the key in the top byte, the argument in bits 8 to
            // 23 and the command in the low byte. For example, page-write of page 3 sends
            // 0x5A000301. The key value is fixed; a write without it in the top byte is not taken
            // as a command.
            WriteUInt32(Chip.EefcBase + EEFC_FCR, EEFC_FCR_FKEY | ((uint)arg << 8) | cmd);
            return EefcWaitReady();
        }

        /// <summary>
        /// Read flash information from EEFC.
        /// </summary>
        public void EefcReadFlashInfo()
        {
            if (Chip == null)
                return;

            // GETD queues its results in FRR. Each following read pops the next value, so the read
            // order must stay: flash ID, flash size, page size, plane count, each plane size, lock
            // count, then each lock region size.
            EefcSendCommand(EEFC_FCR_FCMD_GETD, 0);
            _FlashID = EefcReadResult();
            _FlashSize = EefcReadResult();
            _PageSize = EefcReadResult();
            _NumberOfPlanes = EefcReadResult();
            _PlaneSizes = new List<uint>();
            for (int idx = 0; idx < _NumberOfPlanes; ++idx)
            {
                uint? sz = EefcReadResult();
                if (sz.HasValue)
                    _PlaneSizes.Add(sz.Value);
            }
            _EefcLockCount = EefcReadResult();
            // A lock count above MAX_EEFC_LOCKS would overrun _EefcLockSizes. In that case the
            // remaining lock sizes are left unread.
            if (!_EefcLockCount.HasValue ||_EefcLockCount > MAX_EEFC_LOCKS)
                return;

            for (int idx = 0; idx < _EefcLockCount; ++idx)
            {
                uint? sz = EefcReadResult();
                // A missing result is stored as zero.
                _EefcLockSizes[idx] = sz ?? 0;
            }
        }

        public void SetPageLock(uint lockNumber, bool enable)
        {
            if (lockNumber > _EefcLockCount)
                return;

            // SLB sets a lock bit and CLB clears one. The argument is the first page of the lock
            // region.
            byte cmd = enable ? EEFC_FCR_FCMD_SLB : EEFC_FCR_FCMD_CLB;
            uint regionStart = 0;
            for (uint idx = 0; idx < lockNumber && idx < MAX_EEFC_LOCKS; ++idx)
                regionStart += _EefcLockSizes[idx];
            EefcSendCommand(cmd, (ushort)(regionStart / PAGE_SIZE));
        }

        /// <summary>
        /// Lock a page.
        /// </summary>
        /// <param name="lockNumber">The lock number.</param>
        public void LockPage(uint lockNumber)
        {
            SetPageLock(lockNumber, true);
        }

        /// <summary>
        /// Unlock a page.
        /// </summary>
        /// <param name="lockNumber">The lock number.</param>
        public void UnlockPage(uint lockNumber)
        {
            SetPageLock(lockNumber, false);
        }

        /// <summary>
        /// Lock all pages.
        /// </summary>
        public void Lock()
        {
            if (Chip == null)
                return;

            // When the lock count is unknown (null), the comparison is false, so no regions are
            // locked.
            for (uint lockNumber = 0; lockNumber < _EefcLockCount; lockNumber++)
                LockPage(lockNumber);
        }

        /// <summary>
        /// Unlock all pages.
        /// </summary>
        public void Unlock()
        {
            if (Chip == null)
                return;

            // When the lock count is unknown (null), the comparison is false, so no regions are
            // unlocked.
            for (uint lockNumber = 0; lockNumber < _EefcLockCount; lockNumber++)
                UnlockPage(lockNumber);
        }

        /// <summary>
        /// Erase all pages.
        /// </summary>
        public void EraseAll()
        {
            if (Chip == null)
                return;

            uint? status = EefcSendCommand(EEFC_FCR_FCMD_EA, 0);
            // The status is nullable. When it is null the masked value is also null, the
            // comparison is true, and the exception is thrown.
            if ((status & EEFC_FSR_FLOCKE) != (uint)0)
                throw new InvalidOperationException("At least one page is locked");
            if ((status & EEFC_FSR_FLERR) != (uint)0)
                throw new InvalidOperationException("Flash error");
        }
        /// <summary>
        /// Erase 16 pages.
        /// </summary>
        /// <param name="firstPage">First page to erase.</param>
        public void Erase16Pages(uint firstPage)
        {
            if (Chip == null)
                return;

            if ((firstPage & 0xF) != 0)
                throw new ArgumentException("First page must be multiple of 16");

            // The low bits of the erase argument select how many pages are erased, so the first
            // page must have its low four bits clear. For example, firstPage 0x20 becomes argument
            // 0x22. The check above throws before any command is sent if this does not hold.
            ushort cmdArg = (ushort)((firstPage & ~0xFUL) | (uint)0x2);
            uint? status = EefcSendCommand(EEFC_FCR_FCMD_EPA, cmdArg);

            if ((status & EEFC_FSR_FLOCKE) != (uint)0)
                throw new InvalidOperationException("At least one page is locked");
            if ((status & EEFC_FSR_FLERR) != (uint)0)
                throw new InvalidOperationException("Flash error");

        }

        /// <summary>
        /// Read flash memory.
        /// </summary>
        /// <param name="address">Address in flash.</param>
        /// <param name="size">Size in bytes.</param>
        /// <returns>The bytes.</returns>
        public byte[] FlashRead(uint address, uint size)
        {
            if (Chip == null)
                return null;

            // Only the size is checked against the flash size. The start address is passed through
            // unchanged.
            if (size > Chip.FlashSizeBytes)
                return null;

            return Read(address, size);
        }

        /// <summary>
        /// Write 32-bit data to flash memory.
        /// </summary>
        /// <param name="address">Address in flash.</param>
        /// <param name="data">The 32-bit words to write.</param>
        public void FlashWriteU32(uint address, uint[] data)
        {
            // Size is in bytes, while offset and progress count 32-bit words.
            uint size = (uint)(data.Length * 4);
            if (Chip == null)
                return;

            // Only the total length is compared with the flash size. The start address is not
            // checked against the end of flash.
            if (size > Chip.FlashSizeBytes)
                return;

            uint offset = 0;
            int total = data.Length;
            int prog = 0;
            while (size > 0)
            {
                // Page index and in-page offset are both taken relative to the flash base. With
                // PAGE_SIZE 0x200, address FlashAddr+0x410 gives page 2 at offset 0x10.
                ushort fPage = (ushort)((address - Chip.FlashAddr) / PAGE_SIZE);
                uint off = (address - Chip.FlashAddr) & (PAGE_SIZE - 1);
                // A chunk never crosses a page boundary, because each chunk is committed with one
                // page-write command for fPage. It is then turned into a word count, so a size
                // that is not a multiple of four loses its trailing bytes from the count.
                uint now = Math.Min(size, PAGE_SIZE - off);
                now >>= 2;

                for (uint cnt = 0; cnt < now; cnt++)
                {
                    WriteUInt32(address, data[offset + cnt]);
                    address += 4;
                }

                // The words written above only land in the page latch buffer. This command commits
                // them to page fPage, so it must follow the writes for that page and come before
                // the next page starts.
                uint? result = EefcSendCommand(EEFC_FCR_FCMD_WP, fPage);
                prog += (int)now;
                WriteProgress?.Invoke(this, new ProgressEventArgs((double)prog / total));

                if ((result & EEFC_FSR_FLOCKE) != (uint)0)
                    throw new InvalidOperationException("At least one page is locked");
                if ((result & EEFC_FSR_FLERR) != (uint)0)
                    throw new InvalidOperationException("Flash error");

                offset += now;
                size -= now * 4;
            }
        }

        /// <summary>
        /// Write data to flash memory.
        /// </summary>
        /// <param name="address">Address in flash.</param>
        /// <param name="data">The bytes to write.</param>
        public void FlashWrite(uint address, byte[] data)
        {
            if (Chip == null)
                return;

            // Data longer than the whole flash is ignored silently, with no exception.
            if (data.Length > Chip.FlashSizeBytes)
                return;

            uint size = (uint)data.Length;
            uint offset = 0;

            // From here on, address is an offset into flash. FlashAddr is added back for each word
            // write, and the page index is computed from the offset.
            address -= Chip.FlashAddr;
            while (size > 0)
            {
                ushort fPage = (ushort)(address / PAGE_SIZE);
                uint off = address & (PAGE_SIZE - 1);
                uint now = Math.Min(size, PAGE_SIZE - off);

                // The count is rounded up to whole words. For example, now = 5 writes two words,
                // and the second word holds one data byte with zero padding.
                for (uint cnt = 0; cnt < (now + 3) / 4; cnt++)
                {
                    uint pos = offset + cnt * 4;
                    byte[] word = new byte[4];
                    // Near the end of data fewer than four bytes remain. Only those are copied,
                    // and the rest of the word stays zero.
                    Array.Copy(data, (int)pos, word, 0, (int)Math.Min(4, (uint)data.Length - pos));
                    // BitConverter uses host byte order, which is little-endian on the platforms
                    // .NET 8 runs on. So data[pos] becomes the lowest byte of the word.
                    uint val = BitConverter.ToUInt32(word, 0);
                    WriteUInt32(Chip.FlashAddr + address + cnt * 4, val);
                }

                uint? result = EefcSendCommand(EEFC_FCR_FCMD_WP, fPage);

                if ((result & EEFC_FSR_FLOCKE) != (uint)0)
                    throw new InvalidOperationException("At least one page is locked");
                if ((result & EEFC_FSR_FLERR) != (uint)0)
                    throw new InvalidOperationException("Flash error");

                offset += now;
                address += now;
                size -= now;
            }
        }

        /// <summary>
        /// Set GPNVM to boot from flash.
        /// </summary>
        public void SetGpnvmBootFlash()
        {
            if (Chip == null)
                return;

            // GPNVM bit 1 selects boot from flash. The check here is for a command error rather
            // than a locked region.
            uint? result = EefcSendCommand(EEFC_FCR_FCMD_SGPB, 1);
            if ((result & EEFC_FSR_CMDE) != (uint)0)
                throw new InvalidOperationException("Command error");
            if ((result & EEFC_FSR_FLERR) != (uint)0)
                throw new InvalidOperationException("Flash error");
        }

        #endregion

        #region Public Events

        public event EventHandler<ProgressEventArgs> WriteProgress;
        public event EventHandler<ProgressEventArgs> ReadProgress;

        #endregion
    }
}
