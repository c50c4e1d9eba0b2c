// STAND-IN FOR THE HARDWARE: the USB bootloader (3592:83F2) of the simulated Motion 8 rack (see
// SimulatedRack.cs), and the rack's first boot after it. The layouts are the ones Obvavia.Update's
// EsUsbBootLoader and FlashCrc and Obvavia's DeveloperConvert.BobUpdateInfo use; nothing here
// describes the real firmware beyond what that code implies.
//
// On the "go to bootloader" command (1,7) the rack drops off the bus and comes back as its
// bootloader: a 0x60000-byte flash from 0x420000 holding the rack's firmware, a RAM buffer filled
// by 64-byte bulk writes on OUT 0x03, and requests [slot][group][sub][args] on OUT 0x01 answered on
// IN 0x82 as [status][slot][error][ready][payload]. On exit it boots what the flash holds: a flash
// programmed since its erase is new firmware (the rack then reports 0.11.18, the version the
// placeholder images stand for; they carry no version of their own), rebuilds its settings from
// factory values on a first boot that the BoB update info (1,17) reports for a few seconds; an
// erased flash stays in the bootloader; an untouched one boots the old firmware again.
//
// Environment:
//   LINLAB_SIM_M8_NO_BOOTLOADER=1   the rack ignores the "go to bootloader" command
using System.Collections.Concurrent;
using System.Diagnostics;
using LibUsbDotNet.LibUsb;

namespace LibUsbDotNet.Simulation
{
    public sealed partial class SimulatedRack
    {
        /// <summary>The version of the firmware a programmed flash holds.</summary>
        private static readonly System.Version ProgrammedVersion = new(0, 11, 18);
        private const double FirstBootSeconds = 12; // longer than the program's 5 s wait before it finds the rack again
        private const uint FirstBootTotal = 120;

        private readonly Stopwatch _FirstBoot = new();

        /// <summary>(1,7): leaves the firmware, drops off the bus and comes back as the bootloader.</summary>
        private void EnterBootloader()
        {
            if (Environment.GetEnvironmentVariable("LINLAB_SIM_M8_NO_BOOTLOADER") is "1" or "true") return;
            Task.Run(async () =>
            {
                await Task.Delay(200);
                UsbBus.Detach(this);
                await Task.Delay(800);
                UsbBus.Attach(new Bootloader(this));
            });
        }

        /// <summary>(1,17) BoB update info: state, remaining, total; FirstBoot (24) while settings are rebuilt, else Running (22).</summary>
        private void BobUpdateInfo(List<byte> r)
        {
            double left = FirstBootSeconds - _FirstBoot.Elapsed.TotalSeconds;
            if (_FirstBoot.IsRunning && left > 0)
            {
                r.Add(24); Put(r, (uint)Math.Ceiling(FirstBootTotal * left / FirstBootSeconds)); Put(r, FirstBootTotal);
            }
            else
            {
                _FirstBoot.Reset();
                r.Add(22); Put(r, 0u); Put(r, 0u);
            }
        }

        /// <summary>Back from the bootloader with new firmware: factory settings, first boot running.</summary>
        private void BootNewFirmware()
        {
            lock (_Lock)
            {
                _Version = ProgrammedVersion;
                FactoryDefaults();
                _FirstBoot.Restart();
            }
        }

        private sealed class Bootloader : IUsbBusDevice
        {
            private const uint FlashStart = 0x420000, FlashSize = 0x60000;
            private const int BufferSize = 1024;
            private const byte UnknownCommand = 1, BadLength = 2;
            // error byte of a reply
            private const byte NoError = 0, BadAddress = 1, BufferOverflow = 2;

            private readonly SimulatedRack _Rack;
            private readonly BlockingCollection<byte[]> _Replies = new();
            private readonly List<byte> _Buffer = new();
            private readonly object _Lock = new();
            private byte[] _Flash;
            private bool _Erased, _Programmed;
            private byte _Error;
            private DateTime _BusyUntil;

            public Bootloader(SimulatedRack rack)
            {
                _Rack = rack;
                // the flash holds the rack's running firmware, stood in for by its UID repeated
                _Flash = Enumerable.Range(0, (int)FlashSize).Select(i => rack._Uid[i % rack._Uid.Length]).ToArray();
                SerialNumber = rack.SerialNumber;
                Endpoints = new Dictionary<byte, IUsbEndpoint> { [0x82] = new InEndpoint(_Replies, Reset), [0x01] = new OutEndpoint(Handle, _Replies), [0x03] = new OutEndpoint(data => { Bulk(data); return null; }, _Replies) };
            }

            public ushort VendorId => 0x3592;
            public ushort ProductId => 0x83F2;
            public string SerialNumber { get; }
            public int InterfaceNumber => 0;
            public IReadOnlyDictionary<byte, IUsbEndpoint> Endpoints { get; }

            public void Reset()
            {
                while (_Replies.TryTake(out _)) { }
            }

            private byte[] Handle(byte[] request)
            {
                if (request.Length < 1) return null;
                byte slot = request[0];
                if (request.Length < 3) return new byte[] { BadLength, slot };
                byte group = request[1], sub = request[2];
                var args = request[3..];
                var r = new List<byte> { 0, slot, 0, 0 };
                lock (_Lock)
                {
                    bool busy = DateTime.UtcNow < _BusyUntil;
                    switch ((group, sub))
                    {
                        case (0, 1): foreach (ushort v in new ushort[] { 1, 2, 0 }) Put(r, v); break; // bootloader version
                        case (0, 2): r.AddRange(_Rack._Uid); break;
                        case (1, 1): Array.Fill(_Flash, (byte)0xFF); _Erased = true; _Programmed = false; break;
                        case (1, 2): // program the buffer at [u32 address]
                            if (args.Length != 4) return new byte[] { BadLength, slot };
                            uint address = BitConverter.ToUInt32(args);
                            if (address < FlashStart || address - FlashStart + (uint)_Buffer.Count > FlashSize) { _Error = BadAddress; break; }
                            // flash bits only go from 1 to 0 until the next erase
                            for (int i = 0; i < _Buffer.Count; i++) _Flash[address - FlashStart + i] &= _Buffer[i];
                            _Programmed |= _Erased && _Buffer.Count > 0;
                            _BusyUntil = DateTime.UtcNow.AddMilliseconds(150);
                            break;
                        case (1, 3): Put(r, (uint)(BufferSize - _Buffer.Count)); break;
                        case (1, 4): r.Add((byte)(busy ? 1 : 0)); r.Add(_Error); break;      // state (0 idle), status
                        case (1, 5): Put(r, Crc(_Flash)); break;
                        case (1, 6): _Error = NoError; break;
                        case (1, 7): Exit(); break;
                        case (1, 8): Put(r, Crc(_Buffer.ToArray())); break;
                        case (1, 9): _Buffer.Clear(); break;
                        case (1, 10): Put(r, (uint)_Buffer.Count); break;
                        default: return new byte[] { UnknownCommand, slot };
                    }
                    r[2] = _Error;
                    r[3] = (byte)(busy ? 0 : 1);
                }
                return r.ToArray();
            }

            private void Bulk(byte[] data)
            {
                lock (_Lock)
                {
                    if (_Buffer.Count + data.Length > BufferSize) _Error = BufferOverflow;
                    else _Buffer.AddRange(data);
                }
            }

            /// <summary>(1,7): leaves the bulk bus and boots whatever the flash now holds.</summary>
            private void Exit()
            {
                bool programmed = _Programmed, erased = _Erased;
                Task.Run(async () =>
                {
                    await Task.Delay(200);
                    UsbBus.Detach(this);
                    await Task.Delay(800);
                    if (programmed) _Rack.BootNewFirmware();
                    if (erased && !programmed) UsbBus.Attach(new Bootloader(_Rack)); // no firmware to run
                    else
                    {
                        _Rack.Reset();
                        UsbBus.Attach(_Rack);
                    }
                });
            }

            private static void Put(List<byte> r, ushort v) => r.AddRange(BitConverter.GetBytes(v));
            private static void Put(List<byte> r, uint v) => r.AddRange(BitConverter.GetBytes(v));

            /// <summary>CRC-32, polynomial 0x04C11DB7, MSB first, initial value 0, no final XOR.</summary>
            private static uint Crc(byte[] data)
            {
                uint crc = 0;
                foreach (byte b in data)
                {
                    crc ^= (uint)b << 24;
                    for (int i = 0; i < 8; i++) crc = (crc & 0x80000000) != 0 ? crc << 1 ^ 0x04C11DB7 : crc << 1;
                }
                return crc;
            }
        }
    }
}
