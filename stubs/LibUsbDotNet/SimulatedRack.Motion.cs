// STAND-IN FOR THE HARDWARE: motion of the simulated Motion 8 rack (see SimulatedRack.cs).
// Positions are in 0.01 µm, as the project's DRO decoder reads them; a displayed position is the
// internal one minus the channel's offset (StoredPoint.cs: Position = internal - offset).
namespace LibUsbDotNet.Simulation
{
    public sealed partial class SimulatedRack
    {
        private const byte AxisX = 0, AxisY = 1, AxisZ = 2, AxisA = 3, AxisC = 4;
        private const byte Idle = 1, PointToPoint = 2, VelocityMode = 3; // AxisState values
        private const byte LimitMode = 1;                              // BobLimitMode.Switch
        private const double PhysicalAngle = 30.0;                     // what the simulated angle sensors see

        private sealed class Channel
        {
            public double Pos, Target, Speed, Velocity;
            public int Offset;
            public byte Mode = Idle;
            public bool Snail;
            public double SnailRemaining, SnailStart = double.NaN;
            public int SnailTotal, SnailDir = 1;
        }

        private readonly Channel[] _Ch = new Channel[Channels];
        private readonly int?[,][] _Home = new int?[DeviceCount, 2][];      // [dev, in/out][axis], internal positions
        private readonly double?[,] _CondenserHome = new double?[DeviceCount, 2];
        private readonly Dictionary<int, double>[] _HomeOutFrom = new Dictionary<int, double>[DeviceCount]; // where the last home out began

        // Objective and filter changers, per device.
        private readonly byte[] _Objective = { 0, 0 }, _ObjectiveTarget = { 0, 0 }, _Filter = { 0, 0 }, _FilterTarget = { 0, 0 };
        private readonly double[] _ObjectiveStart = { double.NaN, double.NaN }, _FilterStart = { double.NaN, double.NaN };

        // Follow, per device.
        private readonly bool[] _FollowEnable = new bool[DeviceCount];
        private readonly int[][] _LastMaster = { new int[3], new int[3] };
        private readonly int[][][] _FollowCalibration = { new int[4][], new int[4][] }; // reference (SetOffset), points 1-3: master xyz + own xyz

        private byte[] MapBytes => Value(24);
        private (byte dev, byte axis) MapAt(int ch) => (MapBytes[2 * ch], MapBytes[2 * ch + 1]);
        private bool Mapped(int ch) { var (d, x) = MapAt(ch); return d < DeviceCount && x < AxisCount; }

        private int ChannelOf(byte dev, byte axis)
        {
            var map = MapBytes;
            for (int i = 0; i < Channels; i++) if (map[2 * i] == dev && map[2 * i + 1] == axis) return i;
            return -1;
        }

        private int NeedChannel(byte dev, byte axis)
        {
            int ch = ChannelOf(dev, axis);
            Need(ch >= 0, NotPossible);
            return ch;
        }

        private int Display(int ch) => (int)Math.Round(_Ch[ch].Pos) - _Ch[ch].Offset;

        /// <summary>Point-to-point speed: the top speed (µm/s) of the first profile holding the axis.</summary>
        private double SpeedOf(int ch)
        {
            var (d, x) = MapAt(ch);
            for (byte p = 0; p < ProfileCount; p++)
                if ((Value(17, d, p)[0] & (1 << x)) != 0) return BitConverter.ToDouble(Value(5, d, p)) * 100;
            return 500_000;
        }

        private void Advance()
        {
            double now = _Clock.Elapsed.TotalSeconds, dt = now - _LastTime;
            _LastTime = now;
            _BobRx += (uint)(dt * 100);
            foreach (var ch in _Ch)
            {
                if (ch.Mode == PointToPoint)
                {
                    double d = ch.Target - ch.Pos, step = ch.Speed * dt;
                    if (Math.Abs(d) <= step) { ch.Pos = ch.Target; ch.Mode = Idle; }
                    else ch.Pos += Math.Sign(d) * step;
                }
                else if (ch.Mode == VelocityMode)
                {
                    if (ch.Snail)
                    {
                        double move = Math.Min(Math.Abs(ch.Velocity) * dt, ch.SnailRemaining);
                        ch.Pos += ch.SnailDir * Math.Sign(ch.Velocity) * move; // a negative speed runs it backwards
                        ch.SnailRemaining -= move;
                        if (ch.SnailRemaining <= 0) { ch.SnailRemaining = 0; ch.Snail = false; ch.Mode = Idle; }
                    }
                    else ch.Pos += ch.Velocity * dt;
                }
                if (Math.Abs(ch.Pos) >= Travel)
                {
                    ch.Pos = Math.Clamp(ch.Pos, -Travel, Travel);
                    if (ch.Mode == VelocityMode) { ch.Mode = Idle; ch.Snail = false; }
                }
            }
            for (int d = 0; d < DeviceCount; d++)
            {
                if (!double.IsNaN(_ObjectiveStart[d]) && now - _ObjectiveStart[d] >= 1.5) { _Objective[d] = _ObjectiveTarget[d]; _ObjectiveStart[d] = double.NaN; }
                if (!double.IsNaN(_FilterStart[d]) && now - _FilterStart[d] >= 0.8) { _Filter[d] = _FilterTarget[d]; _FilterStart[d] = double.NaN; }
            }
        }

        private void MoveTo(int ch, double target)
        {
            var c = _Ch[ch];
            c.Target = Math.Clamp(target, -Travel, Travel);
            c.Speed = SpeedOf(ch);
            c.Mode = c.Target == c.Pos ? Idle : PointToPoint;
        }

        private void Stop(int ch) { _Ch[ch].Mode = Idle; _Ch[ch].Snail = false; }

        private IEnumerable<int> ChannelsOf(byte dev) => Enumerable.Range(0, Channels).Where(i => MapAt(i).dev == dev && Mapped(i));

        private void Dro(int i, List<byte> r)
        {
            var ch = _Ch[i];
            var (d, x) = MapAt(i);
            bool mapped = Mapped(i);
            Put(r, Display(i));
            int limit = ch.Pos <= -Travel ? 1 : ch.Pos >= Travel ? 2 : 0;
            Put(r, (ushort)(limit | LimitMode << 2 | Adc(i) << 4));
            int flags = mapped ? 1 | (ch.Mode << 2) : 0;
            if (ch.Snail) flags |= 2;
            if (mapped && x == AxisZ && HasObjectiveChanger(d)) flags |= 16;
            r.Add((byte)flags);
        }

        /// <summary>12-bit angle sensor of an A axis: 2048 at 0°, 10 counts per degree.</summary>
        private ushort Adc(int ch) => MapAt(ch).axis == AxisA && Mapped(ch) ? (ushort)(2048 + PhysicalAngle * 10) : (ushort)0;

        private double? AngleOf(int ch)
        {
            var (d, x) = MapAt(ch);
            if (!Mapped(ch) || x != AxisA) return null;
            if (Value(26, d, x)[0] != 0) return BitConverter.ToDouble(Value(27, d, x));
            var (zero, m90, p90) = Calibration(ch);
            return p90 > m90 ? (Adc(ch) - zero) * 180.0 / (p90 - m90) : PhysicalAngle;
        }

        private ushort ChannelCurrent(int ch)
        {
            if (!Mapped(ch)) return 0;
            var (d, x) = MapAt(ch);
            return BitConverter.ToUInt16(Value(_Ch[ch].Mode == Idle ? (byte)8 : (byte)7, d, x));
        }

        // ------------------------------------------------------------------ group 2: moves

        /// <summary>[dev][axis][i32], [dev][x][y][z] or [dev][x][y][z][a], told apart by length.</summary>
        private List<(int ch, int value)> AxisValues(Args a)
        {
            Len(a, 6, 13, 17);
            var list = new List<(int, int)>();
            if (a.Length == 6)
            {
                byte dev = Dev(a), axis = AxisArg(a);
                list.Add((NeedChannel(dev, axis), a.I32()));
            }
            else
            {
                byte dev = Dev(a);
                int n = a.Length / 4;
                for (byte x = 0; x < n; x++)
                {
                    int v = a.I32(), ch = ChannelOf(dev, x);
                    if (ch >= 0) list.Add((ch, v));
                }
            }
            return list;
        }

        private void Move(byte sub, Args a, List<byte> r)
        {
            switch (sub)
            {
                case 1: // Velocity, 0.01 µm/s
                    foreach (var (ch, v) in AxisValues(a))
                    {
                        var c = _Ch[ch];
                        c.Velocity = v;
                        if (v != 0) c.Mode = VelocityMode;
                        else if (c.Mode == VelocityMode) c.Mode = Idle;
                    }
                    break;
                case 2: foreach (var (ch, v) in AxisValues(a)) MoveTo(ch, _Ch[ch].Pos + v); break;
                case 3: foreach (var (ch, v) in AxisValues(a)) MoveTo(ch, (double)v + _Ch[ch].Offset); break;
                case 4: // Step: [dev], [dev][direction], [dev][direction][i32 size] along the approach axis (A, else Z)
                {
                    Len(a, 1, 2, 6);
                    byte dev = Dev(a);
                    byte dir = a.Length >= 1 ? a.U8() : (byte)0;
                    Need(dir <= 1);
                    int size = a.Length == 4 ? a.I32() : BitConverter.ToInt32(Value(1, dev));
                    int ch = ChannelOf(dev, AxisA);
                    if (ch < 0) ch = NeedChannel(dev, AxisZ);
                    MoveTo(ch, _Ch[ch].Pos + (dir == 0 ? -size : size)); // forward steps in (down), backward out (up, as home out)
                    break;
                }
                case 5: case 6: // HomeIn / HomeOut
                {
                    Len(a, 1);
                    byte dev = Dev(a);
                    var home = _Home[dev, sub - 5];
                    if (sub == 6) _HomeOutFrom[dev] = ChannelsOf(dev).ToDictionary(ch => ch, ch => _Ch[ch].Pos);
                    else if (Value(3, dev)[0] == 0 && _HomeOutFrom[dev] != null) // dynamic home in: back to where home out began, Z above it by the offset
                    {
                        foreach (var (ch, p) in _HomeOutFrom[dev]) MoveTo(ch, MapAt(ch).axis == AxisZ ? p + BitConverter.ToInt32(Value(25, dev)) : p);
                        break;
                    }
                    foreach (int ch in ChannelsOf(dev))
                        if (home[MapAt(ch).axis] is int p) MoveTo(ch, p);
                    break;
                }
                case 7: case 8: { Len(a, 1); byte dev = Dev(a); foreach (int ch in ChannelsOf(dev)) Stop(ch); break; }
                case 9: // Snail distance: [dev][axis] reads the remaining distance, [dev][axis][i32] arms a snail move
                {
                    Len(a, 2, 6);
                    byte dev = Dev(a), axis = AxisArg(a);
                    var c = _Ch[NeedChannel(dev, axis)];
                    if (a.Length == 0) { Put(r, (int)Math.Round(c.SnailRemaining) * c.SnailDir); break; }
                    int d = a.I32();
                    Need(d != 0);
                    c.Snail = true; c.SnailTotal = d; c.SnailRemaining = Math.Abs(d); c.SnailDir = Math.Sign(d); c.SnailStart = c.Pos;
                    if (c.Mode == VelocityMode) c.Mode = Idle;
                    break;
                }
                case 10: { Len(a, 1); byte dev = Dev(a); foreach (int ch in ChannelsOf(dev)) if (_Ch[ch].Snail) Stop(ch); break; }
                case 11: // back to where the last snail move started
                {
                    Len(a, 1);
                    byte dev = Dev(a);
                    var chs = ChannelsOf(dev).Where(ch => !double.IsNaN(_Ch[ch].SnailStart)).ToList();
                    Need(chs.Count > 0, NotPossible);
                    foreach (int ch in chs) { _Ch[ch].Snail = false; MoveTo(ch, _Ch[ch].SnailStart); }
                    break;
                }
                case 12: // set position; an axis the device lacks is passed over (the host's Zero All sets X, Y, Z, A and C)
                {
                    var rest = a.Rest();
                    if (rest.Length == 6 && rest[0] < DeviceCount && ChannelOf(rest[0], rest[1]) < 0) break;
                    foreach (var (ch, v) in AxisValues(new Args(rest, 0))) _Ch[ch].Offset = (int)Math.Round(_Ch[ch].Pos) - v;
                    break;
                }
                case 13: // Objective: [dev] reads it, [dev][objective] changes it
                {
                    Len(a, 1, 2);
                    byte dev = Dev(a);
                    if (a.Length == 0) { r.Add(dev); r.Add(HasObjectiveChanger(dev) ? _Objective[dev] : (byte)0xFF); break; }
                    byte o = a.U8();
                    Need(o <= 1);
                    Need(HasObjectiveChanger(dev) && double.IsNaN(_ObjectiveStart[dev]), NotPossible);
                    if (o != _Objective[dev]) { _ObjectiveTarget[dev] = o; _ObjectiveStart[dev] = _Clock.Elapsed.TotalSeconds; }
                    break;
                }
                case 14: // Filter: [dev][cube]
                {
                    Len(a, 2);
                    byte dev = Dev(a), f = a.U8();
                    Need(f <= 2);
                    Need(HasObjectiveChanger(dev) && double.IsNaN(_FilterStart[dev]), NotPossible);
                    if (f != _Filter[dev]) { _FilterTarget[dev] = f; _FilterStart[dev] = _Clock.Elapsed.TotalSeconds; }
                    break;
                }
                case 15: { Len(a, 1); byte dev = Dev(a); r.Add(dev); r.Add((byte)(ChannelsOf(dev).Any(ch => _Ch[ch].Mode != Idle) ? 1 : 0)); break; }
                case 16: case 17: // condenser home in / out, on the C axis
                {
                    Len(a, 1);
                    byte dev = Dev(a);
                    int ch = NeedChannel(dev, AxisC);
                    Need(_CondenserHome[dev, sub - 16].HasValue, NotPossible);
                    MoveTo(ch, _CondenserHome[dev, sub - 16].Value);
                    break;
                }
                default: throw new Reject(UnknownCommand);
            }
        }

        // ------------------------------------------------------------------ objectives

        /// <summary>Device types with an objective changer: SliceScope, SliceScope2, PatchScopePro(Turret).</summary>
        private bool HasObjectiveChanger(byte dev) => Value(18, dev)[0] is 11 or 18 or 20 or 21;

        private void ObjectiveRecord(byte dev, List<byte> r)
        {
            double now = _Clock.Elapsed.TotalSeconds;
            bool fitted = HasObjectiveChanger(dev);
            byte state = 0;
            if (!double.IsNaN(_ObjectiveStart[dev])) state = (now - _ObjectiveStart[dev]) switch { < 0.5 => 1, < 1.0 => 3, _ => 5 }; // Lift, Change, Lower
            r.Add(fitted ? _Objective[dev] : (byte)0xFF);
            r.Add(state);
            r.Add(TextCrc(33, dev)); r.Add(TextCrc(34, dev));
            r.Add(fitted ? _Filter[dev] : (byte)0xFF);
            r.Add((byte)(double.IsNaN(_FilterStart[dev]) ? 0 : 4)); // Idle or Changing
            r.Add(TextCrc(41, dev)); r.Add(TextCrc(42, dev)); r.Add(TextCrc(43, dev));
        }

        private byte TextCrc(byte sub, byte dev) => (byte)Crc16(Value(sub, dev));

        // ------------------------------------------------------------------ group 5: follow

        private int[] Own(byte dev) => new[] { AxisX, AxisY, AxisZ }.Select(x => ChannelOf(dev, x) is int ch && ch >= 0 ? Display(ch) : 0).ToArray();

        /// <summary>Master position through the follow settings: XY by the ABCD matrix, Z reversed if set.</summary>
        private double[] Transform(byte dev, int[] m)
        {
            var abcd = Value(36, dev);
            double A = BitConverter.ToDouble(abcd, 0), B = BitConverter.ToDouble(abcd, 8), C = BitConverter.ToDouble(abcd, 16), D = BitConverter.ToDouble(abcd, 24);
            return new[] { A * m[0] + B * m[1], C * m[0] + D * m[1], Value(37, dev)[0] != 0 ? -m[2] : m[2] };
        }

        private void SetFollowOffset(byte dev, int[] master)
        {
            var own = Own(dev);
            var t = Transform(dev, master);
            var v = new List<byte>();
            for (int i = 0; i < 3; i++) Put(v, own[i] - (int)Math.Round(t[i]));
            Store(38, new[] { dev }, v.ToArray());
        }

        private void Follow(byte sub, Args a, List<byte> r)
        {
            switch (sub)
            {
                case 1: { Len(a, 1); byte dev = Dev(a); r.Add(dev); foreach (var p in Own(dev)) Put(r, p); break; }
                case 2: // follow the master: only while enabled (the host sends it to every non-master)
                {
                    Len(a, 13);
                    byte dev = Dev(a);
                    var m = new[] { a.I32(), a.I32(), a.I32() };
                    _LastMaster[dev] = m;
                    if (!_FollowEnable[dev]) break;
                    var t = Transform(dev, m);
                    var off = Value(38, dev);
                    byte mode = Value(39, dev)[0];
                    for (byte x = 0; x < 3; x++)
                    {
                        if (mode == 1 && x == AxisZ || mode == 2 && x != AxisZ) continue;
                        int ch = ChannelOf(dev, x);
                        if (ch >= 0) MoveTo(ch, t[x] + BitConverter.ToInt32(off, 4 * x) + _Ch[ch].Offset);
                    }
                    break;
                }
                case 3: { Len(a, 1); byte dev = Dev(a); SetFollowOffset(dev, _LastMaster[dev]); _FollowCalibration[dev][0] = _LastMaster[dev].Concat(Own(dev)).ToArray(); break; }
                case 4: case 5: case 6:
                {
                    Len(a, 13);
                    byte dev = Dev(a);
                    _FollowCalibration[dev][sub - 3] = new[] { a.I32(), a.I32(), a.I32() }.Concat(Own(dev)).ToArray();
                    if (sub == 6) FollowCalibrate(dev);
                    break;
                }
                case 7:
                {
                    Len(a, 1, 2);
                    byte dev = Dev(a);
                    if (a.Length == 1) _FollowEnable[dev] = a.U8() != 0;
                    else { r.Add(dev); r.Add((byte)(_FollowEnable[dev] ? 1 : 0)); }
                    break;
                }
                case 8:
                {
                    Len(a, 13);
                    byte dev = Dev(a);
                    _LastMaster[dev] = new[] { a.I32(), a.I32(), a.I32() };
                    SetFollowOffset(dev, _LastMaster[dev]);
                    break;
                }
                default: throw new Reject(UnknownCommand);
            }
        }
    }
}
