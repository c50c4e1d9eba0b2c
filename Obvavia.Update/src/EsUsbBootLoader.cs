/*
 * Drives a USB bootloader through an EsDevice. Each command is a two-byte frame, BASE_CMD plus a
 * code, sent one of two ways: straight through _Device.Write with no reply, or through the private
 * Write, which resends until a reply arrives. ProgramHexFile is the main path. It asks the device
 * for its buffer size and cuts the hex image into chunks of that size. For each chunk it fills the
 * buffer with WriteToBuffer (64-byte bulk writes checked by a buffer CRC), programs it at an
 * advancing address, and polls until the state byte is 0. At the end it compares the device's
 * flash CRC with HexFile.ExpectedCRC. The progress fields are shared by SetProgress,
 * IncrementProgress and Progress and are reported through ProgressChanged. Dispose cancels the
 * token that Write checks, so a pending request ends with TimeoutException.
 */
using PrivoNex.USB;

namespace Obvavia.Update
{
    public class EsUsbBootLoader : IDisposable
    {
        #region USB Bootloader Protocol

        // Base commands
        private const byte BASE_CMD = 0x01;
        // Command codes
        private const byte ERASE = 0x01;
        private const byte PROGRAM = 0x02;
        private const byte REMAINING = 0x03;
        private const byte GET_STATE = 0x04;
        private const byte GET_CRC = 0x05;
        private const byte CLEAR_ERROR = 0x06;
        private const byte EXIT_BOOT = 0x07;
        private const byte GET_BUFFER_CRC = 0x08;
        private const byte CLEAR_BUFFER = 0x09;
        private const byte GET_BUFFER_BYTE_COUNT = 0x0A;
        private const byte SET_GPNVM = 0x0B;
        private const byte RESET = 0x0C;
        private const byte ERASE_USER_SIGNATURE = 0x0D;
        private const byte WRITE_USER_SIGNATURE = 0x0E;
        private const byte LOAD_USER_SIGNATURE = 0x0F;
        private const byte GET_USER_SIGNATURE = 0x10;
        private const byte LOGO = 0x11;
        private const byte CLEAR_GPNVM = 0x12;
        private const byte LOAD_GPNVM = 0x13;
        private const byte GET_GPNVM = 0x14;

        #endregion

        /// <summary>
        /// The vendor and product ID pair that GetDevices passes to EsDevice.GetDevices to choose
        /// which attached devices get wrapped.
        /// </summary>
        private const ushort MOTION_8_LOADER_VID = 0x3592;
        private const ushort MOTION_8_LOADER_PID = 0x83F2;

        private readonly EsDevice _Device;

        /// <summary>
        /// Cancelled only by Dispose; the private Write checks it between resend attempts and
        /// passes its token to AwaitResponse.
        /// </summary>
        private readonly CancellationTokenSource _CancellationTokenSource = new();

        public event EventHandler<ProgressEventArgs>? ProgressChanged;

        /// <summary>
        /// Bytes placed in the device buffer for the current image; the total stays null until
        /// SetProgress sets it.
        /// </summary>
        private int _CurrentProgress;
        private int? _TotalProgress;

        public EsUsbBootLoader(EsDevice device)
        {
            _Device = device;
        }

        /// <summary>
        /// Fraction of the image loaded so far, 0 before SetProgress runs; for example 3000 of
        /// 12000 bytes gives 0.25.
        /// </summary>
        public double Progress =>
            _TotalProgress == null ? 0 : (double)_CurrentProgress / (double)_TotalProgress;

        /// <summary>
        /// Returns true once the CRC the device reports for its buffer equals FlashCrc.Compute over
        /// data. Each attempt clears the buffer, waits 200 ms, sends the data and reads the CRC
        /// back; a mismatch waits 500 ms before trying again. With retries at 0 nothing is sent and
        /// the result is false.
        /// </summary>
        public bool WriteToBuffer(byte[] data, int retries = 5)
        {
            int written = 0;

            // Bulk writes go out 64 bytes at a time: a 1000-byte chunk becomes 15 pieces of 64 and
            // a last one of 40.
            List<byte[]> chunks = data.Slice(64);
            uint computedCrc = FlashCrc.Compute(data);
            bool success = false;

            // retry until crc is written correctly or retries are exceeded
            for (int i = 0; i < retries; i++)
            {
                // Clearing first makes a retry start from an empty buffer instead of appending to
                // the bytes of the failed attempt.
                ClearBuffer();

                Thread.Sleep(200);

                foreach (byte[] chunk in chunks)
                {
                    written += _Device.WriteBulk(chunk);
                    IncrementProgress(chunk.Length);
                }

                uint? crc = GetBufferCRC();

                if (computedCrc == crc)
                {
                    success = true;
                    break;
                }

                // Takes back the progress this failed attempt added, so the next attempt counts
                // the same bytes again without passing the total.
                IncrementProgress(-data.Length);

                Thread.Sleep(500);
            }
            return success;
        }

        /// <summary>
        /// Returns true only when every chunk loaded and the device's flash CRC equals
        /// file.ExpectedCRC over 0x60000 bytes. A chunk that fails all WriteToBuffer retries stops
        /// the loop, and the result is false; chunks before it have already been sent to program.
        /// </summary>
        public bool ProgramHexFile(HexFile file, uint programAddress)
        {
            bool success = false;

            const uint flashSize = 0x60000;

            uint expectedCRC = file.ExpectedCRC(flashSize);

            // The value read here sets the chunk size, so each chunk fits in one buffer load.
            uint? sizeOfRam = BufferBytesRemaining();

            if (sizeOfRam != null)
            {
                byte[] data = file.ExtractData();

                List<byte[]> chunks = data.Slice((int)sizeOfRam);

                // The total is the whole image length, so a clean run ends with Progress at 1
                // after the last chunk's buffer CRC matches.
                SetProgress(data.Length);

                bool finishIt = true;

                foreach (byte[] chunk in chunks)
                {

                    if (WriteToBuffer(chunk))
                    {
                        ProgramContentsOfBuffer(programAddress);

                        // Chunks are programmed back to back: with a 4096-byte buffer and a start
                        // of 0x4000, chunks go to 0x4000, 0x5000, 0x6000 and so on.
                        programAddress += (uint)chunk.Length;

                        bool busy = false;

                        // Polls every 100 ms until a state reply has 0 as its first byte, and only
                        // then loads the next chunk; any other state keeps polling, with no count
                        // limit.
                        while (!busy)
                        {
                            Thread.Sleep(100);

                            Tuple<byte, byte>? stateAndStatus = GetStateAndStatus();

                            if (stateAndStatus != null && stateAndStatus.Item1 == 0)
                            {
                                busy = true;
                            }
                        }
                    }
                    else
                    {
                        //an error occured
                        finishIt = false;
                        break;
                    }
                }

                if (finishIt)
                {
                    // Runs only when all chunks were loaded; a mismatch or a null CRC leaves the
                    // result false.
                    uint? crc = GetFlashCRC();

                    if (crc == expectedCRC)
                    {
                        success = true;
                    }
                }
            }
            return success;
        }

        public void ExitBoot()
        {
            WriteInfo writeInfo = new(new byte[] { BASE_CMD, EXIT_BOOT });
            _Device.Write(writeInfo);
        }

        public void Erase()
        {
            WriteInfo writeInfo = new(new byte[] { BASE_CMD, ERASE });
            _Device.Write(writeInfo);
        }

        /// <summary>
        /// The address is appended after the command code. No reply is awaited, which is why
        /// ProgramHexFile polls GetStateAndStatus afterwards.
        /// </summary>
        public void ProgramContentsOfBuffer(uint address)
        {
            WriteInfo writeInfo = new(new byte[] { BASE_CMD, PROGRAM });
            writeInfo.Add(address);
            _Device.Write(writeInfo);
        }

        /// <summary>
        /// Returns the 32-bit value after the two status bytes, which ProgramHexFile uses as its
        /// chunk size.
        /// </summary>
        public uint? BufferBytesRemaining()
        {
            uint? value = null;

            WriteInfo writeInfo = new(new byte[] { BASE_CMD, REMAINING });
            ReadInfo? readInfo = Write(writeInfo);
            // Consumes the error code and ready bytes at the head of the reply, so the reads below
            // start at the payload.
            CommonReadInfoProcess(readInfo);

            if (readInfo != null)
            {
                value = readInfo.GetNextUInt32();
            }

            return value;
        }

        /// <summary>
        /// Returns the first two payload bytes as a pair; ProgramHexFile waits for the first one to
        /// be 0 before moving on.
        /// </summary>
        public Tuple<byte, byte>? GetStateAndStatus()
        {
            Tuple<byte, byte>? value = null;

            WriteInfo writeInfo = new(new byte[] { BASE_CMD, GET_STATE });
            ReadInfo? readInfo = Write(writeInfo);
            CommonReadInfoProcess(readInfo);

            if (readInfo != null)
            {
                byte b1 = readInfo.GetNextByte();
                byte b2 = readInfo.GetNextByte();

                value = new Tuple<byte, byte>(b1, b2);
            }

            return value;
        }

        public uint? GetFlashCRC()
        {
            uint? value = null;

            WriteInfo writeInfo = new(new byte[] { BASE_CMD, GET_CRC });

            ReadInfo? readInfo = Write(writeInfo);
            CommonReadInfoProcess(readInfo);

            if (readInfo != null)
            {
                value = readInfo.GetNextUInt32();
            }

            return value;
        }

        public uint? GetBufferCRC()
        {
            uint? value = null;

            WriteInfo writeInfo = new(new byte[] { BASE_CMD, GET_BUFFER_CRC });

            ReadInfo? readInfo = Write(writeInfo);
            CommonReadInfoProcess(readInfo);

            if (readInfo != null)
            {
                value = readInfo.GetNextUInt32();
            }

            return value;
        }

        public void ClearBuffer()
        {
            WriteInfo writeInfo = new(new byte[] { BASE_CMD, CLEAR_BUFFER });
            _Device.Write(writeInfo);
        }

        public uint? GetBufferByteCount()
        {
            uint? value = null;

            WriteInfo writeInfo = new(new byte[] { BASE_CMD, GET_BUFFER_BYTE_COUNT });

            ReadInfo? readInfo = Write(writeInfo);
            CommonReadInfoProcess(readInfo);

            if (readInfo != null)
            {
                value = readInfo.GetNextUInt32();
            }
            return value;
        }

        public void SetGPNVM(ushort value)
        {
            WriteInfo writeInfo = new(new byte[] { BASE_CMD, SET_GPNVM });
            writeInfo.Add(value);
            _Device.Write(writeInfo);
        }

        #region user saved values - not used

        public void Reset()
        {
            WriteInfo writeInfo = new(new byte[] { BASE_CMD, RESET });
            _Device.Write(writeInfo);
        }

        public void EraseUserSignature()
        {
            WriteInfo writeInfo = new(new byte[] { BASE_CMD, ERASE_USER_SIGNATURE });
            _Device.Write(writeInfo);
        }

        /// <summary>
        /// Loads data into the buffer with WriteToBuffer, then sends the write command with start
        /// and size appended; the overload below sends the command with no arguments. Data over 512
        /// bytes throws ArgumentException before anything is sent.
        /// </summary>
        public void WriteUserSignature(uint start, byte size, byte[] data)
        {
            if (data.Length > 512)
            {
                throw new ArgumentException("must be less than or equal to 512 bytes in length");
            }

            WriteToBuffer(data);

            WriteInfo writeInfo = new(new byte[] { BASE_CMD, WRITE_USER_SIGNATURE });
            writeInfo.Add(start);
            writeInfo.Add(size);
            _Device.Write(writeInfo);
        }

        public void WriteUserSignature(byte[] data)
        {
            if (data.Length > 512)
            {
                throw new ArgumentException("must be less than or equal to 512 bytes in length");
            }

            WriteToBuffer(data);

            WriteInfo writeInfo = new(new byte[] { BASE_CMD, WRITE_USER_SIGNATURE });
            _Device.Write(writeInfo);
        }

        public void LoadUserSignature()
        {
            WriteInfo writeInfo = new(new byte[] { BASE_CMD, LOAD_USER_SIGNATURE });
            _Device.Write(writeInfo);
        }

        /// <summary>
        /// Reads one 32-byte page chosen by value: eight rounds of four bytes after the two status
        /// bytes.
        /// </summary>
        public byte[] GetUserSignature(byte value)
        {
            WriteInfo writeInfo = new(new byte[] { BASE_CMD, GET_USER_SIGNATURE })
            {
                value
            };

            ReadInfo? readInfo = Write(writeInfo);
            CommonReadInfoProcess(readInfo);

            List<byte> result = new();

            if (readInfo != null)
            {
                for (int i = 0; i < 8; ++i)
                {
                    result.Add(readInfo.GetNextByte());
                    result.Add(readInfo.GetNextByte());
                    result.Add(readInfo.GetNextByte());
                    result.Add(readInfo.GetNextByte());
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Pages 0x00 to 0x0F at 32 bytes each give 16 × 32 = 512 bytes, the same size limit
        /// WriteUserSignature enforces.
        /// </summary>
        public byte[] GetUserSignature()
        {
            List<byte> result = new();

            result.AddRange(GetUserSignature(0x00));
            result.AddRange(GetUserSignature(0x01));
            result.AddRange(GetUserSignature(0x02));
            result.AddRange(GetUserSignature(0x03));
            result.AddRange(GetUserSignature(0x04));
            result.AddRange(GetUserSignature(0x05));
            result.AddRange(GetUserSignature(0x06));
            result.AddRange(GetUserSignature(0x07));
            result.AddRange(GetUserSignature(0x08));
            result.AddRange(GetUserSignature(0x09));
            result.AddRange(GetUserSignature(0x0A));
            result.AddRange(GetUserSignature(0x0B));
            result.AddRange(GetUserSignature(0x0C));
            result.AddRange(GetUserSignature(0x0D));
            result.AddRange(GetUserSignature(0x0E));
            result.AddRange(GetUserSignature(0x0F));
            return result.ToArray();
        }

        public void SetLogo(bool on)
        {
            WriteInfo writeInfo = new(new byte[] { BASE_CMD, LOGO });
            writeInfo.Add(on);
            _Device.Write(writeInfo);
        }

        #endregion

        public void ClearGPNVM(byte mask)
        {
            WriteInfo writeInfo = new(new byte[] { BASE_CMD, CLEAR_GPNVM });
            writeInfo.Add(mask);
            _Device.Write(writeInfo);
        }

        public void LoadGPNVM()
        {
            WriteInfo writeInfo = new(new byte[] { BASE_CMD, LOAD_GPNVM });
            _Device.Write(writeInfo);
        }

        public byte GetGPNVM()
        {
            WriteInfo writeInfo = new(new byte[] { BASE_CMD, GET_GPNVM });

            ReadInfo? readInfo = Write(writeInfo);
            CommonReadInfoProcess(readInfo);

            return readInfo.GetNextByte();
        }

        /// <summary>
        /// The third 16-bit value is the third Version constructor argument, so it shows as
        /// Version.Build while Version.Revision stays -1; 2, 1, 7 gives "2.1.7".
        /// </summary>
        public Version? GetVersion()
        {
            Version? version = null;

            WriteInfo writeInfo = new(new byte[] { 0x00, 0x01 });

            ReadInfo? readInfo = Write(writeInfo);
            CommonReadInfoProcess(readInfo);

            if (readInfo != null)
            {
                ushort major = readInfo.GetNextUInt16();
                ushort minor = readInfo.GetNextUInt16();
                ushort revision = readInfo.GetNextUInt16();

                version = new Version(major, minor, revision);
            }

            return version;
        }

        /// <summary>
        /// Returns every reply byte after the two status bytes.
        /// </summary>
        public byte[]? GetUID()
        {
            byte[]? data = null;

            WriteInfo writeInfo = new(new byte[] { 0x00, 0x02 });

            ReadInfo? readInfo = Write(writeInfo);
            CommonReadInfoProcess(readInfo);

            if (readInfo != null)
            {
                data = readInfo.GetRemainingData();
            }

            return data;
        }

        public string? GetUIDString()
        {
            byte[]? bytes = GetUID();

            if (bytes == null) return null;

            System.Text.StringBuilder hex = new(bytes.Length * 2);
            // Lowercase two-digit hex per byte, so { 0x0A, 0xFF } gives "0aff"; ToHexString in
            // ExtensionMethods writes uppercase.
            foreach (byte b in bytes) { hex.AppendFormat("{0:x2}", b); }
            return hex.ToString();
        }

        /// <summary>
        /// This method will wait for the ReadInfo object to be returned.
        /// This process will follow the setting in the WriteInfo object.
        /// </summary>
        /// <param name="writeInfo"></param>
        /// <returns></returns>
        private ReadInfo Write(WriteInfo writeInfo)
        {
            // Resends the same frame until writeInfo.ReadInfo is set. Each round resets the wait,
            // writes the frame, and waits with a 1000 timeout and the shared token. Without a
            // reply this loops until Dispose, after which it throws TimeoutException, so callers
            // never get null.
            while (writeInfo.ReadInfo == null && !_CancellationTokenSource.IsCancellationRequested)
            {
                writeInfo.ResetSemaphone();
                _Device.Write(writeInfo);
                writeInfo.AwaitResponse(1000, _CancellationTokenSource.Token);
            }

            if (writeInfo.ReadInfo == null)
                throw new TimeoutException();

            return writeInfo.ReadInfo;
        }

        public void ClearError()
        {
            WriteInfo writeInfo = new(new byte[] { BASE_CMD, CLEAR_ERROR });
            _Device.Write(writeInfo);
        }

        /// <summary>
        /// Skips the error code and ready bytes without checking their values; a null info is left
        /// alone.
        /// </summary>
        private static void CommonReadInfoProcess(ReadInfo? info)
        {
            info?.GetNextByte(); //errorCode
            info?.GetNextByte(); //ready
        }

        #region Progress

        /// <summary>
        /// Starts a new run: sets the total, zeroes the count and reports 0 at once.
        /// </summary>
        private void SetProgress(int totalProgres)
        {
            _TotalProgress = totalProgres;
            _CurrentProgress = 0;
            SendProgressEvent();
        }

        /// <summary>
        /// The count may be negative: WriteToBuffer passes minus the chunk length after a failed
        /// attempt.
        /// </summary>
        private void IncrementProgress(int count)
        {
            _CurrentProgress += count;
            SendProgressEvent();
        }

        private void SendProgressEvent()
        {
            // No event is raised before SetProgress has given a total.
            if (_TotalProgress != null)
                ProgressChanged?.Invoke(this, new ProgressEventArgs((double)_CurrentProgress / (double)_TotalProgress));
        }

        #endregion

        /// <summary>
        /// This will attempt to find devices with the Motion 8 bootloader VID/PID
        /// packed as devices.
        /// </summary>
        /// <returns>A list of EsUsbBootLoader</returns>
        public static List<EsUsbBootLoader> GetDevices()
        {
            List<EsUsbBootLoader> retList = new();

            List<EsDevice> devs = EsDevice.GetDevices(MOTION_8_LOADER_VID, MOTION_8_LOADER_PID);

            // Each found device gets its own wrapper, with its own cancellation source and
            // progress state.
            foreach (EsDevice dev in devs) { retList.Add(new EsUsbBootLoader(dev)); }

            return retList;
        }

        #region IDisposable Support

        /// <summary>
        /// Cancels first so that a Write loop waiting on the token ends with TimeoutException, then
        /// disposes the device; the disposing flag is not read.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _CancellationTokenSource.Cancel();
            _Device.Dispose();
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
