// STAND-IN FOR THE HARDWARE: a simulated Motion 8 rack (USB 3592:03F2). No real device is opened;
// the rack lives in this process and is attached to the stand-in UsbBus the first time a
// UsbContext is created. Every byte layout below is the one the project's own encoders and
// decoders use (PrivoNex.USB's EsDevice, Obvavia's Motion8/Commands); nothing here describes the real firmware
// beyond what that code implies.
//
// Environment:
//   LINLAB_SIM_RACKS       number of racks to attach (default 1, 0 = none)
//   LINLAB_SIM_M8_VERSION  firmware version the racks report (default 0.11.18)
//   LINLAB_SIM_M8_SCOPE    C or F: the second device is a PatchScope Pro with a condenser C or filter axis F (SimulatedRack.Settings.cs)
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using LibUsbDotNet.LibUsb;

namespace LibUsbDotNet.Simulation
{
    /// <summary>Attaches the simulated racks once per process.</summary>
    public static class SimulatedHardware
    {
        private static readonly object _Lock = new();
        private static bool _Started;
        private static readonly List<SimulatedRack> _Racks = new();

        public static IReadOnlyList<SimulatedRack> Racks { get { lock (_Lock) { return _Racks.ToList(); } } }

        public static void EnsureStarted()
        {
            lock (_Lock)
            {
                if (_Started) return;
                _Started = true;
                int count = int.TryParse(Environment.GetEnvironmentVariable("LINLAB_SIM_RACKS"), out var c) ? Math.Max(0, c) : 1;
                var text = Environment.GetEnvironmentVariable("LINLAB_SIM_M8_VERSION");
                var version = System.Version.TryParse(string.IsNullOrWhiteSpace(text) ? "0.11.18" : text, out var v) ? v : new System.Version(0, 11, 18);
                for (int i = 0; i < count; i++)
                {
                    var rack = new SimulatedRack(i, version);
                    _Racks.Add(rack);
                    UsbBus.Attach(rack);
                }
            }
        }
    }

    /// <summary>
    /// One rack: requests written to OUT 0x01 are handled at once and the reply is queued for IN
    /// 0x82. Request: [slot][group][sub][args]. Reply: [status][slot][group][sub][payload].
    /// </summary>
    public sealed partial class SimulatedRack : IUsbBusDevice
    {
        // Status codes of the simulation (any non-zero status is a failure to the host).
        private const byte UnknownCommand = 1, BadLength = 2, BadArgument = 3, NotPossible = 4;
        private const int Channels = 8, AxisCount = 7, ProfileCount = 3, DeviceCount = 2;
        private const byte NoAxis = 0xFF;
        private const double Travel = 2_500_000; // ±25 mm in 0.01 µm units

        private readonly BlockingCollection<byte[]> _Replies = new();
        private readonly object _Lock = new();
        private readonly Stopwatch _Clock = Stopwatch.StartNew();
        private double _LastTime;
        private System.Version _Version;
        private readonly byte[] _Uid;

        public SimulatedRack(int index, System.Version version)
        {
            _Version = version;
            _Uid = new byte[] { 0x53, 0x49, 0x4D, 0x38, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, (byte)(index >> 8), (byte)index };
            SerialNumber = "SIM" + Convert.ToHexString(_Uid, 8, 4);
            Endpoints = new Dictionary<byte, IUsbEndpoint> { [0x82] = new InEndpoint(_Replies, Reset), [0x01] = new OutEndpoint(Handle, _Replies) };
            for (int i = 0; i < Channels; i++) _Ch[i] = new Channel();
            FactoryDefaults();
        }

        public ushort VendorId => 0x3592;
        public ushort ProductId => 0x03F2;
        public string SerialNumber { get; }
        public int InterfaceNumber => 0;
        public IReadOnlyDictionary<byte, IUsbEndpoint> Endpoints { get; }

        public void Reset()
        {
            while (_Replies.TryTake(out _)) { }
        }

        /// <summary>Host to device: each write is handed to the device, whose reply (if any) is queued.</summary>
        internal sealed class OutEndpoint : IUsbEndpoint
        {
            private readonly Func<byte[], byte[]?> _Handle;
            private readonly BlockingCollection<byte[]> _Replies;
            public OutEndpoint(Func<byte[], byte[]?> handle, BlockingCollection<byte[]> replies) { _Handle = handle; _Replies = replies; }
            public Error Write(byte[] buffer, int timeout, out int transferLength)
            {
                transferLength = buffer.Length;
                var reply = _Handle(buffer);
                if (reply != null) _Replies.Add(reply);
                return Error.Success;
            }
            public Error Read(byte[] buffer, int timeout, out int transferLength) { transferLength = 0; return Error.Io; }
            public void Flush() { }
        }

        /// <summary>Device to host: the next queued reply, or Timeout after the timeout.</summary>
        internal sealed class InEndpoint : IUsbEndpoint
        {
            private readonly BlockingCollection<byte[]> _Replies;
            private readonly Action _Flush;
            public InEndpoint(BlockingCollection<byte[]> replies, Action flush) { _Replies = replies; _Flush = flush; }
            public Error Write(byte[] buffer, int timeout, out int transferLength) { transferLength = 0; return Error.Io; }
            public Error Read(byte[] buffer, int timeout, out int transferLength)
            {
                transferLength = 0;
                if (!_Replies.TryTake(out var packet, Math.Max(0, timeout))) return Error.Timeout;
                transferLength = Math.Min(packet.Length, buffer.Length);
                Array.Copy(packet, buffer, transferLength);
                return Error.Success;
            }
            public void Flush() => _Flush();
        }

        // ------------------------------------------------------------------ dispatch

        /// <summary>A request's arguments, read little-endian from after the sub-command.</summary>
        private sealed class Args
        {
            private readonly byte[] _Data;
            private int _Pos;
            public Args(byte[] data, int start) { _Data = data; _Pos = start; }
            public int Length => _Data.Length - _Pos;
            public byte U8() => _Data[_Pos++];
            public ushort U16() { var v = BitConverter.ToUInt16(_Data, _Pos); _Pos += 2; return v; }
            public int I32() { var v = BitConverter.ToInt32(_Data, _Pos); _Pos += 4; return v; }
            public uint U32() { var v = BitConverter.ToUInt32(_Data, _Pos); _Pos += 4; return v; }
            public byte[] Rest() { var r = _Data[_Pos..]; _Pos = _Data.Length; return r; }
        }

        /// <summary>Thrown inside a handler to answer with a non-zero status.</summary>
        private sealed class Reject : Exception { public byte Status { get; } public Reject(byte status) => Status = status; }

        private byte[] Handle(byte[] request)
        {
            if (request.Length < 1) return null;
            byte slot = request[0];
            if (request.Length < 3) return new byte[] { BadLength, slot };
            byte group = request[1], sub = request[2];
            if (group == 1 && sub == 7) { EnterBootloader(); return null; } // Bootloader: the rack leaves its firmware and never answers (SimulatedBootloader.cs)
            var reply = new List<byte> { 0, slot, group, sub };
            lock (_Lock)
            {
                Advance();
                try
                {
                    var a = new Args(request, 3);
                    switch (group)
                    {
                        case 0: DeviceInfo(sub, a, reply); break;
                        case 1: Developer(sub, a, reply); break;
                        case 2: Move(sub, a, reply); break;
                        case 3: Settings(sub, a, reply); break;
                        case 4: StoredPoints(sub, a, reply); break;
                        case 5: Follow(sub, a, reply); break;
                        default: throw new Reject(UnknownCommand);
                    }
                }
                catch (Reject r) { reply.RemoveRange(4, reply.Count - 4); reply[0] = r.Status; }
                catch (IndexOutOfRangeException) { reply.RemoveRange(4, reply.Count - 4); reply[0] = BadLength; }
                catch (ArgumentException) { reply.RemoveRange(4, reply.Count - 4); reply[0] = BadLength; }
            }
            if (reply.Count > 100) throw new InvalidOperationException("simulated reply longer than one 100-byte packet");
            return reply.ToArray();
        }

        private static void Need(bool ok, byte status = BadArgument) { if (!ok) throw new Reject(status); }
        private static void Len(Args a, params int[] lengths) => Need(lengths.Contains(a.Length), BadLength);
        private static byte Dev(Args a) { var d = a.U8(); Need(d < DeviceCount); return d; }
        private static byte AxisArg(Args a) { var x = a.U8(); Need(x < AxisCount); return x; }
        private static void Put(List<byte> r, int v) => r.AddRange(BitConverter.GetBytes(v));
        private static void Put(List<byte> r, uint v) => r.AddRange(BitConverter.GetBytes(v));
        private static void Put(List<byte> r, ushort v) => r.AddRange(BitConverter.GetBytes(v));
        private static void Put(List<byte> r, float v) => r.AddRange(BitConverter.GetBytes(v));

        // ------------------------------------------------------------------ group 0: device info

        private void DeviceInfo(byte sub, Args a, List<byte> r)
        {
            Len(a, 0);
            switch (sub)
            {
                case 1: // Version: three u16
                    Put(r, (ushort)_Version.Major); Put(r, (ushort)_Version.Minor); Put(r, (ushort)Math.Max(0, _Version.Build));
                    break;
                case 2: Put(r, Thermistor(0)); Put(r, Thermistor(1)); break; // temperatures
                case 3: Put(r, 24000u); break;                               // PSU, mV
                case 4: // BoB: 8 × (u16 adc, u8 limit mode, u8 state)
                    for (int i = 0; i < Channels; i++) { Put(r, Adc(i)); r.Add(LimitMode); r.Add((byte)(_BobPower ? 1 : 0)); }
                    break;
                case 5: // DRO: 8 × (i32 position, u16 limit word, u8 flags)
                    for (int i = 0; i < Channels; i++) Dro(i, r);
                    break;
                case 6: r.AddRange(MapBytes); break;
                case 7: // Angles: 8 × (bool, float)
                    for (int i = 0; i < Channels; i++)
                    {
                        var angle = AngleOf(i);
                        r.Add((byte)(angle.HasValue ? 1 : 0)); Put(r, (float)(angle ?? 0));
                    }
                    break;
                case 8: // Axis currents: 8 × u16 mA
                    for (int i = 0; i < Channels; i++) Put(r, ChannelCurrent(i));
                    break;
                case 9: r.Add(DeviceCount); break;
                case 10: r.Add(Channels); break;
                case 11: r.Add(AxisCount); break;
                case 12: r.Add(ProfileCount); break;
                case 13: r.AddRange(_Uid); break;
                case 14: // BoB versions: loader (3 × u16), main (3 × u16), hardware revision
                    foreach (var v in new ushort[] { 1, 0, 2, 1, 4, 7 }) Put(r, v);
                    r.Add(3);
                    break;
                case 15: // Snail: 8 × (i32 remaining, u8 percent of 255)
                    for (int i = 0; i < Channels; i++)
                    {
                        var ch = _Ch[i];
                        Put(r, (int)Math.Round(ch.SnailRemaining) * ch.SnailDir);
                        r.Add(ch.SnailTotal == 0 ? (byte)0 : (byte)Math.Round(255 * (1 - ch.SnailRemaining / Math.Abs((double)ch.SnailTotal))));
                    }
                    break;
                case 16: DebugInfo(r); break;
                case 17: // Objective: per device 9 bytes
                    for (byte d = 0; d < DeviceCount; d++) ObjectiveRecord(d, r);
                    break;
                case 18: case 19: // ACC info per port: valid, u32 id, version, loader version, uid (none fitted)
                    r.Add(0); Put(r, 0u); for (int i = 0; i < 6; i++) Put(r, (ushort)0);
                    break;
                default: throw new Reject(UnknownCommand);
            }
        }

        private void DebugInfo(List<byte> r)
        {
            Put(r, Thermistor(0)); Put(r, Thermistor(1));
            byte fan = _Fan == 255 ? (byte)0 : _Fan;
            r.Add(fan);                                     // fan speed (Low..High)
            r.Add((byte)(_Fan == 255 ? 1 : 0));             // control mode: Manual 0 when set by hand, Low 1 on auto
            Put(r, 24000u);                                 // PSU
            Put(r, (ushort)0); Put(r, (ushort)0);           // ACC fitted 1/2
            Put(r, 0u); Put(r, _BobRx);                     // ACC / BoB CAN rx counts
            r.Add(0);                                       // linked bits
            r.Add((byte)(1 | (_BobPower ? 2 : 0) | (_Logo ? 16 : 0))); // motor, bob power, logo
            Put(r, 0u); Put(r, 0u); Put(r, 0u); Put(r, 0u); // ACC ECR, BoB ECR, id11/id12 counts
            Put(r, (uint)(1200 + 600 * fan));               // fan RPM
        }

        private int Thermistor(int i) => 32 - 2 * i + (int)(_Clock.Elapsed.TotalSeconds / 60 % 3);

        // ------------------------------------------------------------------ group 1: developer

        private byte _Fan = 255;
        private bool _BobPower = true, _Logo = true;
        private uint _BobRx;

        private void Developer(byte sub, Args a, List<byte> r)
        {
            switch (sub)
            {
                case 8: case 10: case 13: break; // accepted, nothing to model
                case 3: Len(a, 1); var f = a.U8(); Need(f <= 3 || f == 255); _Fan = f; break;
                case 4: Len(a, 1); _BobPower = a.U8() != 0; break;
                case 9: Len(a, 0); Put(r, (ushort)0); Put(r, (ushort)0); break;           // ACC fitted (none)
                case 11: Len(a, 1); break;                                                  // lost-traffic reconnect
                case 12: Len(a, 0, 1); if (a.Length == 1) _Logo = a.U8() != 0; else r.Add((byte)(_Logo ? 1 : 0)); break;
                case 14: Len(a, 0); r.AddRange(new byte[3]); Put(r, 0u); Put(r, 0u); r.AddRange(new byte[2]); break; // ACC update info
                case 16: Len(a, 0); r.AddRange(new byte[27]); break;                       // ACC link info: nothing linked
                case 17: Len(a, 0); BobUpdateInfo(r); break;                                // BoB update info (SimulatedBootloader.cs)
                case 18: Len(a, 0); FactoryDefaults(); break;
                default: throw new Reject(UnknownCommand);
            }
        }
    }
}
