// STAND-IN FOR THE HARDWARE: settings (group 3) and stored points (group 4) of the simulated
// Motion 8 rack (see SimulatedRack.cs). Settings are a table keyed by (sub-command, key bytes):
// a read sends the key and gets key + value back, a write sends key + value (SettingsCommand.cs,
// SettingsConvert.cs).
using System.Text;

namespace LibUsbDotNet.Simulation
{
    public sealed partial class SimulatedRack
    {
        private enum Key { None, Dev, DevAxis, DevProfile }
        private const int Text = -1; // ASCII, at most 32 bytes

        /// <summary>Sub-command → key and value length, for every plain stored setting.</summary>
        private static readonly Dictionary<byte, (Key key, int len)> Spec = new()
        {
            [1] = (Key.Dev, 4), [3] = (Key.Dev, 1), [5] = (Key.DevProfile, 8), [6] = (Key.DevProfile, 8),
            [7] = (Key.DevAxis, 2), [8] = (Key.DevAxis, 2), [9] = (Key.DevAxis, 4), [10] = (Key.DevAxis, 2),
            [11] = (Key.DevAxis, 2), [12] = (Key.DevAxis, 1), [13] = (Key.DevAxis, 1), [14] = (Key.DevAxis, 1),
            [15] = (Key.DevAxis, 1), [16] = (Key.DevAxis, 1), [17] = (Key.DevProfile, 1), [18] = (Key.Dev, 1),
            [19] = (Key.Dev, Text), [20] = (Key.Dev, 1), [23] = (Key.Dev, 1), [24] = (Key.None, 16),
            [25] = (Key.Dev, 4), [26] = (Key.DevAxis, 1), [27] = (Key.DevAxis, 8), [29] = (Key.DevAxis, 1),
            [30] = (Key.DevAxis, 1), [31] = (Key.DevAxis, 1), [32] = (Key.Dev, 12), [33] = (Key.Dev, Text),
            [34] = (Key.Dev, Text), [35] = (Key.DevAxis, 4), [36] = (Key.Dev, 32), [37] = (Key.Dev, 1),
            [38] = (Key.Dev, 12), [39] = (Key.Dev, 1), [40] = (Key.Dev, 8), [41] = (Key.Dev, Text),
            [42] = (Key.Dev, Text), [43] = (Key.Dev, Text), [44] = (Key.Dev, 1), [45] = (Key.None, 1),
            [46] = (Key.None, 1), [49] = (Key.None, 48),
        };

        private readonly Dictionary<(byte sub, int key), byte[]> _Store = new();

        private static int KeyCode(byte[] key) => key.Length switch { 0 => -1, 1 => key[0], _ => key[0] << 8 | key[1] };

        private byte[] Value(byte sub, params byte[] key)
        {
            if (!_Store.TryGetValue((sub, KeyCode(key)), out var v)) _Store[(sub, KeyCode(key))] = v = Default(sub, key);
            return v;
        }

        private void Store(byte sub, byte[] key, byte[] value) => _Store[(sub, KeyCode(key))] = value;

        private static byte[] B(params byte[] b) => b;
        private static byte[] I32s(params int[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();
        private static byte[] F64s(params double[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();
        private static byte[] U16s(params ushort[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();
        private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

        /// <summary>LINLAB_SIM_M8_SCOPE=C or F: device 1 is a PatchScope Pro (objective changer, filter cubes) with a condenser C or a filter axis F on channel 8.</summary>
        private static readonly string ScopeAxis = Environment.GetEnvironmentVariable("LINLAB_SIM_M8_SCOPE") ?? "";
        private static readonly bool Scope = ScopeAxis is "C" or "F";

        /// <summary>Factory values: device 0 a PatchStar on channels 1-4 (X, Y, Z, A), device 1 an MMTP on 5-7.</summary>
        private static byte[] Default(byte sub, byte[] key)
        {
            byte dev = key.Length > 0 ? key[0] : (byte)0, k = key.Length > 1 ? key[1] : (byte)0;
            return sub switch
            {
                1 => I32s(1000),                                     // step size 10 µm
                5 => F64s(5000), 6 => F64s(20000),                   // top speed µm/s, acceleration µm/s²
                7 => U16s(800), 8 => U16s(200), 9 => BitConverter.GetBytes(1000u), 10 => U16s(500), 11 => U16s(256),
                12 => B(2), 13 => B((byte)(k <= AxisA ? 1 : 0)),     // tenths; Normal for X-A, Disabled for the rest
                14 or 15 or 16 => B(NoAxis),
                17 => B(k switch { 0 => 0x03, 1 => 0x04, _ => 0x18 }), // profiles: XY, Z, A+C
                18 => B(dev == 0 ? (byte)5 : Scope ? (byte)20 : (byte)3), // PatchStar, MMTP (or PatchScopePro)
                19 => Ascii(dev == 0 ? "Simulated PatchStar" : Scope ? "Simulated PatchScope" : "Simulated MMTP"),
                20 => B(dev == 0 ? (byte)0x0F : (byte)(0x07 | (ScopeAxis == "C" ? 0x10 : ScopeAxis == "F" ? 0x40 : 0))),
                24 => B(0, AxisX, 0, AxisY, 0, AxisZ, 0, AxisA, 1, AxisX, 1, AxisY, 1, AxisZ, 1, ScopeAxis == "C" ? AxisC : ScopeAxis == "F" ? (byte)6 : NoAxis),
                27 => F64s(0),
                28 => B(0, 0, 0, 0, 0).Concat(BitConverter.GetBytes(1f)).Concat(BitConverter.GetBytes(1f)).Concat(I32s(1000, 10000)).ToArray(),
                32 => I32s(1000, 200000, 0),
                33 => Ascii("x4"), 34 => Ascii("x40"),
                35 => I32s(1000),
                36 => F64s(1, 0, 0, 1),
                38 => I32s(0, 0, 0),
                40 => I32s(1000, 100000),
                41 => Ascii("Cube 1"), 42 => Ascii("Cube 2"), 43 => Ascii("Cube 3"),
                45 => B(0), 46 => B(128),                            // auto-configuration off: the map above stays
                49 => Enumerable.Range(0, Channels).SelectMany(_ => U16s(2048, 1148, 2948)).ToArray(), // zero, -90°, +90° readings
                _ => new byte[Spec.TryGetValue(sub, out var s) && s.len > 0 ? s.len : 0],
            };
        }

        private void FactoryDefaults()
        {
            _Store.Clear();
            for (int d = 0; d < DeviceCount; d++)
            {
                _Home[d, 0] = new int?[] { 0, 0, 0, 0, null, null, null };
                _Home[d, 1] = new int?[] { null, null, 1_500_000, null, null, null, null }; // home out lifts Z 15 mm
                _CondenserHome[d, 0] = 0; _CondenserHome[d, 1] = 1_000_000; // condenser home in at 0, out 10 mm up
                _FollowEnable[d] = false;
                _HomeOutFrom[d] = null;
            }
            _Fan = 255; _BobPower = true; _Logo = true;
        }

        private (ushort zero, ushort m90, ushort p90) Calibration(int ch)
        {
            var c = Value(49);
            return (BitConverter.ToUInt16(c, 6 * ch), BitConverter.ToUInt16(c, 6 * ch + 2), BitConverter.ToUInt16(c, 6 * ch + 4));
        }

        // ------------------------------------------------------------------ group 3: settings

        private void Settings(byte sub, Args a, List<byte> r)
        {
            switch (sub)
            {
                case 0: Len(a, 0); return; // reload
                case 2: case 4: // home in / out position := where the device stands now
                {
                    Len(a, 1);
                    byte dev = Dev(a);
                    var home = new int?[AxisCount];
                    foreach (int ch in ChannelsOf(dev)) home[MapAt(ch).axis] = (int)Math.Round(_Ch[ch].Pos);
                    _Home[dev, sub / 2 - 1] = home;
                    return;
                }
                case 47: case 48: // condenser home in / out := where C stands now
                {
                    Len(a, 1);
                    byte dev = Dev(a);
                    _CondenserHome[dev, sub - 47] = _Ch[NeedChannel(dev, AxisC)].Pos;
                    return;
                }
                case 21: // axis settings combined from the single ones (SettingsConvert.AxisCombined)
                {
                    Len(a, 2);
                    byte dev = Dev(a), x = AxisArg(a);
                    r.Add(dev); r.Add(x);
                    foreach (byte s in new byte[] { 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 30, 27, 29 }) r.AddRange(Value(s, dev, x));
                    r.Add(0); // swap piezos: no such setting on its own
                    r.AddRange(Value(31, dev, x));
                    return;
                }
                case 22: // profile settings combined: assignment, top speed, acceleration
                {
                    Len(a, 2);
                    byte dev = Dev(a), p = a.U8();
                    Need(p < ProfileCount);
                    r.Add(dev); r.Add(p);
                    r.AddRange(Value(17, dev, p)); r.AddRange(Value(5, dev, p)); r.AddRange(Value(6, dev, p));
                    return;
                }
                case 28: // Control: [dev][map][second map][rx][ry][rz][f32 slow][f32 fast][i32][i32] both ways (22);
                         // a write without the second map (21) keeps the stored one
                {
                    Len(a, 1, 21, 22);
                    byte dev = Dev(a);
                    var v = Value(28, dev);
                    if (a.Length == 0) { r.Add(dev); r.AddRange(v); return; }
                    var control = a.Length == 21 ? a.Rest() : new[] { a.U8(), v[1] }.Concat(a.Rest()).ToArray();
                    Need(control[0] <= 5 && control[1] <= 5); // PplMap
                    Store(28, new[] { dev }, control);
                    return;
                }
                case 50: // calibrate the angle sensor of the device's A axis: [dev] at 0°, [dev][angle] at that angle
                {
                    Len(a, 1, 3, 5);
                    byte dev = Dev(a);
                    int ch = NeedChannel(dev, AxisA);
                    int angle = a.Length == 2 ? (short)a.U16() : a.Length == 4 ? a.I32() : 0;
                    Need(Math.Abs(angle) <= 90);
                    var cal = Value(49).ToArray();
                    int adc = Adc(ch), zero = BitConverter.ToUInt16(cal, 6 * ch);
                    if (angle == 0) BitConverter.GetBytes((ushort)adc).CopyTo(cal, 6 * ch);
                    else BitConverter.GetBytes((ushort)Math.Clamp(zero + (adc - zero) * 90 / Math.Abs(angle), 0, 4095)).CopyTo(cal, 6 * ch + (angle > 0 ? 4 : 2));
                    Store(49, Array.Empty<byte>(), cal);
                    return;
                }
            }

            if (!Spec.TryGetValue(sub, out var spec)) throw new Reject(UnknownCommand);
            int keyLen = spec.key switch { Key.None => 0, Key.Dev => 1, _ => 2 };
            Need(a.Length >= keyLen, BadLength);
            var key = new byte[keyLen];
            if (keyLen > 0) key[0] = Dev(a);
            if (spec.key == Key.DevAxis) key[1] = AxisArg(a);
            if (spec.key == Key.DevProfile) { key[1] = a.U8(); Need(key[1] < ProfileCount); }

            if (a.Length == 0)
            {
                r.AddRange(key);
                r.AddRange(Value(sub, key));
                return;
            }
            var value = a.Rest();
            if (spec.len == Text) Need(value.Length <= 32 && value.All(b => b < 0x80), BadLength);
            else Need(value.Length == spec.len, BadLength);
            Validate(sub, value);
            Store(sub, key, value);
            if (sub == 24) foreach (var ch in _Ch) ch.Mode = Idle; // a new map stops everything
        }

        private static void Validate(byte sub, byte[] v)
        {
            switch (sub)
            {
                case 5: case 6: var d = BitConverter.ToDouble(v); Need(double.IsFinite(d) && d > 0); break;
                case 27: Need(double.IsFinite(BitConverter.ToDouble(v))); break;
                case 3: Need(v[0] <= 1); break;
                case 12: Need(v[0] <= 2); break;
                case 13: Need(v[0] <= 5); break;
                case 14: case 15: case 16: Need(v[0] < AxisCount || v[0] == NoAxis); break;
                case 39: Need(v[0] <= 2); break;
                case 24:
                    var used = new HashSet<int>();
                    for (int i = 0; i < Channels; i++)
                    {
                        byte dev = v[2 * i], axis = v[2 * i + 1];
                        Need(dev < DeviceCount && (axis < AxisCount || axis == NoAxis));
                        if (axis != NoAxis) Need(used.Add(dev << 8 | axis));
                    }
                    break;
            }
        }

        // ------------------------------------------------------------------ group 4: stored points

        private sealed class Point
        {
            public uint Id;
            public int[] P = new int[4]; // internal positions of the point's first four axes
            public byte Flags, Category;
            public uint Other;
        }

        private readonly List<Point>[] _Points = { new(), new() };
        private readonly List<uint>[] _History = { new(), new() };
        private readonly ushort[] _SyncId = new ushort[DeviceCount];
        private readonly int[] _NextHistoryId = new int[DeviceCount];
        private readonly int[] _GotoIndex = { -1, -1 };
        private uint _NextPointId = 1;

        private static byte[] AxesOf(byte flags) => Enumerable.Range(0, AxisCount).Where(x => (flags & 1 << x) != 0).Select(x => (byte)x).Take(4).ToArray();

        /// <summary>The collection's axes are the device's AxesUsed setting.</summary>
        private byte CollectionFlags(byte dev) => Value(20, dev)[0];

        /// <summary>History word: type (bits 31-29), 13-bit id (28-16), index (15-0) (StoredPointHistory.cs).</summary>
        private void Record(byte dev, int type, int index)
        {
            int id = _NextHistoryId[dev];
            _NextHistoryId[dev] = (id + 1) % 8192;
            _SyncId[dev] = (ushort)id;
            _History[dev].Add((uint)type << 29 | (uint)id << 16 | (ushort)index);
            if (_History[dev].Count > 24) _History[dev].RemoveAt(0); // 24 words fill one reply
        }

        /// <summary>Same 30-byte layout as StoredPoint.CalculateCRC, over the internal positions.</summary>
        private static ushort PointCrc(Point p)
        {
            var b = new List<byte> { 0, 0 };
            b.AddRange(BitConverter.GetBytes(p.Id));
            foreach (var v in p.P) b.AddRange(BitConverter.GetBytes(v));
            b.AddRange(new byte[] { p.Flags, 0, p.Category, 0 });
            b.AddRange(BitConverter.GetBytes(p.Other));
            return Crc16(b.ToArray());
        }

        /// <summary>Collection CRC: CRC-16 over each point's CRC, high byte first (StoredPointCollection.CalculateCrc).</summary>
        private ushort CollectionCrc(byte dev) => Crc16(_Points[dev].SelectMany(p => { var c = PointCrc(p); return new[] { (byte)(c >> 8), (byte)c }; }).ToArray());

        private Point ReadPoint(byte dev, Args a, Point p)
        {
            p.Flags = a.U8();
            var axes = AxesOf(p.Flags);
            for (int i = 0; i < 4; i++)
            {
                int v = a.I32(), ch = i < axes.Length ? ChannelOf(dev, axes[i]) : -1;
                p.P[i] = v + (ch >= 0 ? _Ch[ch].Offset : 0);
            }
            p.Category = a.U8();
            p.Other = a.U32();
            return p;
        }

        private int IndexOfId(byte dev, uint id)
        {
            int i = _Points[dev].FindIndex(p => p.Id == id);
            Need(i >= 0);
            return i;
        }

        private void GotoPoint(byte dev, int index)
        {
            Need(index >= 0 && index < _Points[dev].Count);
            var p = _Points[dev][index];
            var axes = AxesOf(p.Flags);
            for (int i = 0; i < axes.Length; i++)
                if (ChannelOf(dev, axes[i]) is int ch && ch >= 0) MoveTo(ch, p.P[i]);
            _GotoIndex[dev] = index;
        }

        private void StoredPoints(byte sub, Args a, List<byte> r)
        {
            if (sub == 1) // info: per device [count][crc][axis flags][4 × offset][sync id]
            {
                Len(a, 0);
                for (byte d = 0; d < DeviceCount; d++)
                {
                    Put(r, (ushort)_Points[d].Count); Put(r, CollectionCrc(d));
                    byte flags = CollectionFlags(d);
                    r.Add(flags);
                    var axes = AxesOf(flags);
                    for (int i = 0; i < 4; i++) Put(r, i < axes.Length && ChannelOf(d, axes[i]) is int ch && ch >= 0 ? _Ch[ch].Offset : 0);
                    Put(r, _SyncId[d]);
                }
                return;
            }
            Need(a.Length >= 1, BadLength);
            byte dev = Dev(a);
            var points = _Points[dev];
            switch (sub)
            {
                case 2: // add: [dev] = here, or [dev][flags][4 × i32][category][u32 other]; replies the new id
                {
                    Len(a, 0, 22);
                    var p = new Point { Id = _NextPointId++ };
                    if (a.Length == 0)
                    {
                        p.Flags = CollectionFlags(dev);
                        var axes = AxesOf(p.Flags);
                        for (int i = 0; i < axes.Length; i++)
                            if (ChannelOf(dev, axes[i]) is int ch && ch >= 0) p.P[i] = (int)Math.Round(_Ch[ch].Pos);
                    }
                    else ReadPoint(dev, a, p);
                    points.Add(p);
                    Record(dev, 1, points.Count - 1);
                    Put(r, p.Id);
                    break;
                }
                case 3: case 4: // delete by index / by id
                {
                    Len(a, sub == 3 ? 2 : 4);
                    int i = sub == 3 ? a.U16() : IndexOfId(dev, a.U32());
                    Need(i < points.Count);
                    points.RemoveAt(i);
                    Record(dev, 3, i);
                    break;
                }
                case 5: // edit by id
                {
                    Len(a, 26);
                    int i = IndexOfId(dev, a.U32());
                    ReadPoint(dev, a, points[i]);
                    Record(dev, 2, i);
                    break;
                }
                case 6: // move [old][new]
                {
                    Len(a, 4);
                    int from = a.U16(), to = a.U16();
                    Need(from < points.Count && to < points.Count);
                    var p = points[from];
                    points.RemoveAt(from);
                    points.Insert(to, p);
                    // MoveFrom takes the point out, MoveTo puts it back in
                    Record(dev, 4, from);
                    Record(dev, 5, to);
                    break;
                }
                case 7: case 8: // get by index / by id: [crc u16][id u32][4 × i32][flags][category][other u32]
                {
                    Len(a, sub == 7 ? 2 : 4);
                    int i = sub == 7 ? a.U16() : IndexOfId(dev, a.U32());
                    Need(i < points.Count);
                    var p = points[i];
                    Put(r, PointCrc(p)); Put(r, p.Id);
                    foreach (var v in p.P) Put(r, v);
                    r.Add(p.Flags); r.Add(p.Category); Put(r, p.Other);
                    break;
                }
                case 9: Len(a, 0); points.Clear(); Record(dev, 6, 0); _GotoIndex[dev] = -1; break;
                case 10: Len(a, 2); GotoPoint(dev, a.U16()); break;
                // next / previous with no points: nothing to go to, nothing moves (the host's DRO buttons send them unchecked)
                case 11: Len(a, 0); if (points.Count > 0) GotoPoint(dev, (_GotoIndex[dev] + 1) % points.Count); break;
                case 12: Len(a, 0); if (points.Count > 0) GotoPoint(dev, _GotoIndex[dev] <= 0 ? points.Count - 1 : _GotoIndex[dev] - 1); break;
                case 13: Len(a, 4); GotoPoint(dev, IndexOfId(dev, a.U32())); break;
                case 14: Len(a, 0); foreach (var h in _History[dev]) Put(r, h); break;
                default: throw new Reject(UnknownCommand);
            }
        }

        // ------------------------------------------------------------------ CRC-16 (EsCRC: poly 0xC867, MSB first, init 0xFFFF)

        private static readonly ushort[] CrcTable = Enumerable.Range(0, 256).Select(i =>
        {
            int c = i << 8;
            for (int b = 0; b < 8; b++) c = (c & 0x8000) != 0 ? (c << 1) ^ 0xC867 : c << 1;
            return (ushort)c;
        }).ToArray();

        private static ushort Crc16(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte v in data) crc = (ushort)((crc << 8) ^ CrcTable[(byte)((crc >> 8) ^ v)]);
            return crc;
        }
    }
}
