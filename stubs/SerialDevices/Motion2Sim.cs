// Stand-in for the hardware: a simulated Motion 2 stage controller (TYPE 3.05 = PatchStar, not a
// condenser). Formats follow the parsing in Obvavia's Motion2Interface.cs, M2VolatileInfo.cs and
// M2StoredPointCollection.cs. Positions are in device units (0.01 um); axes move toward their
// targets at TOP/TOPZ mm/s (100000 units per mm), with the moving flag set meanwhile.
using System.Globalization;

namespace LinLab.SerialDevices;

public sealed partial class Motion2Sim : SimDevice
{
    const double UnitsPerMm = 100000, Range = 2500000; // soft limits at +-25 mm

    const string Table = @"
!UID=4D325349-4D000001
!VER=3.82
TYPE=3.05
STYPE=3.05
$DESC=Motion 2 stand-in
!HWREV=2
!SERIAL=M2SIM001
!ID=1
!PPLTYPE=104740
!PPLUID=50504C53494D01
!PPLSERIAL=PPLSIM01
!PPLVER=1 30 0
!AXISTYPE X=0
!AXISTYPE Y=0
!AXISTYPE Z=0
TOP=3
ACC=10
TOPZ=2
ACCZ=8
FIRST=0.1
FIRSTZ=0.1
JERK=50
JERKZ=50
TRAPEZOID=0
PPLMAP=0
JDX=0
JDY=0
JDZ=0
JSSPEED=0.2
JSPEED=2
JACC=5
JACCZ=5
JTOP=3
JTOPZ=2
JOYDEADZONE=5
JOYSCALES=1 0.1
JOYCENTER=2048 2048 2048
JOYRANGE=0 0 0 4095 4095 4095
REVMU=0
VJENABLE X=1
VJENABLE Y=1
VJENABLE Z=1
SETSTEP=1000
SSX=100
SSY=100
SSZ=100
SSA=100
INSET=0
OFFSET=0 0 0
SET=0 0 0
ANGLE=45
ANGLE A=1
ANGLE S=0
APPROACH=0
NEGANGLES=0
XLEFTR=0
LOWL=0
HIGHL=4095
INTOL=10
OUTTOL=10
LIMPOL X=0
LIMPOL Y=0
LIMPOL Z=0
CURRENT X=100 50
CURRENT Y=100 50
CURRENT Z=100 50
CURRENT A=100 50
RTIME X=500
RTIME Y=500
RTIME Z=500
RTIME A=500
USTEP X=16
USTEP Y=16
USTEP Z=16
USTEP A=16
SCALE X=1
SCALE Y=1
SCALE Z=1
SCALE A=1
REVU X=0
REVU Y=0
REVU Z=0
REVU A=0
REVM X=0
REVM Y=0
REVM Z=0
REVM A=0
REVS=0
OBJS=2
OBJSS=0.5
OBJSD=100000
OBJ=1
OBJLIFT=500000
OBJDISP=1000000
$OBJ1DESC=4x
$OBJ2DESC=40x
!FQ P=0 0 0
!FQ O=0 0 0
!FQ Z=0
ABCD=1 0 0 1
TTLON 0=0
TTLON 1=0
TTLON 2=0
TTL 0=I
TTL 1=I
TTL 2=O
TTLINE 0=R
TTLINE 1=R
TTLINE 2=R
$TTLINF 0=None
$TTLINF 1=None
$TTLINF 2=None
TTLOUTE 0=R
TTLOUTE 1=R
TTLOUTE 2=R
TTLOUTF 0=0
TTLOUTF 1=0
TTLOUTF 2=0
TTLOUTT 0=100
TTLOUTT 1=100
TTLOUTT 2=100
$SAURON1DESC=Position 1
$SAURON2DESC=Position 2
$SAURON3DESC=Position 3
SAURONSPEED=1
SAURONPOS=0
!SAURONSTATE=0 0
!TEMPS=31.5 42.0
";

    readonly double[] _Pos = new double[4], _Target = new double[4], _Vel = new double[4];
    readonly double?[] _Creep = new double?[4];          // creep speed (units/s) of a running creep move
    readonly int[] _CreepSpeed = { 1000, 1000, 1000, 1000 };
    bool _VelocityMode;
    int[] _HomeIn = new int[3];
    readonly List<int[]> _Points = new();                // id x y z
    int _NextPointId = 1, _MemoryGeneration, _MemoryGoto;

    public Motion2Sim() : base("m2", Table)
    {
        for (int b = 0; b < 6; b++) { Set($"VSLOW {b}", "1000"); Set($"VFAST {b}", "10000"); }
        Commands["V"] = _ => VRecord();
        Commands["P ?"] = _ => string.Join(' ', _Pos.Select(p => F(Math.Round(p), "0")));
        Commands["S"] = _ => Moving ? "1" : "0";
        Commands["LIMITS"] = _ => Limits().ToString("X", CultureInfo.InvariantCulture);
        Commands["RAWL"] = _ => string.Join(' ', _Pos.Take(3).Select(p => F(2048 + p / Range * 2047, "0")));
        Commands["POSINFO"] = _ => PosInfo();

        // Moves
        Commands["ABS"] = a => MoveTo(I(a[0]), I(a[1]), I(a[2]), null, a.Length == 3);
        Commands["ABSZ"] = a => MoveTo(null, null, I(a[0]), null, a.Length == 1);
        Commands["ABSA"] = a => MoveTo(null, null, null, I(a[0]), a.Length == 1);
        Commands["REL"] = a => a.Length == 3 ? MoveTo(_Target[0] + I(a[0]), _Target[1] + I(a[1]), _Target[2] + I(a[2]), null, true) : BadArgs;
        Commands["RELZ"] = a => MoveTo(null, null, _Target[2] + I(a[0]), null, a.Length == 1);
        Commands["RELA"] = a => MoveTo(null, null, null, _Target[3] + I(a[0]), a.Length == 1);
        Commands["VEL"] = a =>
        {
            if (a.Length != 4) return BadArgs;
            for (int i = 0; i < 4; i++) { _Vel[i] = I(a[i]); _Creep[i] = null; }
            _VelocityMode = true;
            return Ack;
        };
        Commands["STOP"] = _ => { StopAll(); return Ack; };
        Commands["STEP"] = _ => MoveTo(null, null, _Target[2] - Num("SETSTEP"), null, true);
        Commands["STEP B"] = _ => MoveTo(null, null, _Target[2] + Num("SETSTEP"), null, true);
        Commands["IN"] = _ => MoveTo(_HomeIn[0], _HomeIn[1], _HomeIn[2], null, true);
        Commands["OUT"] = _ => { var s = Get("SET").Split(' '); return MoveTo(I(s[0]), I(s[1]), I(s[2]), null, true); };
        FollowCommands(); // FOLLOW, FQ P, FCAL (Motion2Follow.cs)
        foreach (var (axis, i) in new[] { ("X", 0), ("Y", 1), ("Z", 2), ("A", 3) })
        {
            Commands[$"CREEP {axis}"] = a => Creep(i, a);
            Commands[$"P{axis}"] = a => { if (a.Length != 1) return BadArgs; _Pos[i] = _Target[i] = I(a[0]); return Ack; };
        }
        Commands["CREEP S"] = _ => { for (int i = 0; i < 4; i++) if (_Creep[i] != null) { _Target[i] = _Pos[i]; _Creep[i] = null; } return Ack; };

        // Position counters
        Commands["P"] = a =>
        {
            if (a.Length is not (3 or 4)) return BadArgs;
            var v = a.Select(I).ToArray();
            StopAll();
            for (int i = 0; i < v.Length; i++) _Pos[i] = _Target[i] = v[i];
            return Ack;
        };
        Commands["ZERO"] = _ => { StopAll(); Array.Clear(_Pos); Array.Clear(_Target); return Ack; };

        // Home positions
        Commands["SET"] = a =>
        {
            if (a.Length == 0) { Set("SET", string.Join(' ', _Pos.Take(3).Select(p => F(Math.Round(p), "0")))); return Ack; }
            if (a.Length != 3) return BadArgs;
            Set("SET", string.Join(' ', a.Select(I))); return Ack;
        };
        Commands["INSET"] = a =>
        {
            if (a.Length == 0) return Get("INSET");
            if (a.Length == 3) { _HomeIn = a.Select(I).ToArray(); Set("INSET", "1"); return Ack; }
            if (a.Length != 1) return BadArgs;
            bool on = I(a[0]) != 0;
            if (on) _HomeIn = _Pos.Take(3).Select(p => (int)Math.Round(p)).ToArray();
            Set("INSET", on ? "1" : "0");
            return Ack;
        };
        Commands["INSET 2"] = _ => { Set("INSET", "1"); return Ack; };
        Commands["INSET ?"] = _ => string.Join(' ', _HomeIn);

        // Angle
        Commands["ANGLE"] = a =>
        {
            if (a.Length == 0) return Get("ANGLE");
            if (a.Length != 1) return BadArgs;
            int v = I(a[0]);
            if (v < (Flag("NEGANGLES") ? -90 : 0) || v > 90) return OutOfRange;
            Set("ANGLE", v.ToString(CultureInfo.InvariantCulture)); Set("ANGLE A", "0");
            return Ack;
        };
        Commands["ANGLE A"] = _ => { Set("ANGLE A", "1"); return Ack; };
        Commands["ANGLE C"] = a => a.Length <= 1 ? Ack : BadArgs;

        // Per-button velocity profiles: "VSLOW b" reads, "VSLOW b v" writes
        foreach (var name in new[] { "VSLOW", "VFAST" })
            Commands[name] = a =>
            {
                if (a.Length is 0 or > 2 || I(a[0]) is < 0 or > 5) return BadArgs;
                if (a.Length == 1) return Get($"{name} {I(a[0])}");
                Set($"{name} {I(a[0])}", I(a[1]).ToString(CultureInfo.InvariantCulture)); return Ack;
            };

        // Actions that only acknowledge
        foreach (var name in new[] { "ZCAL", "SAURONCAL", "PPLRESET", "JOYCALC", "JOYCALR", "OBJU", "OBJD", "FCAL 5" })
            Commands[name] = _ => Ack;

        // Stored points
        Commands["SAVE"] = _ => { AddPoint(_Pos.Take(3).Select(p => (int)Math.Round(p)).ToArray(), _Points.Count); return Ack; };
        Commands["PNTADD"] = a =>
        {
            int[] xyz = a.Length == 3 ? a.Select(I).ToArray() : a.Length == 0 ? _Pos.Take(3).Select(p => (int)Math.Round(p)).ToArray() : throw new FormatException();
            return $"A {AddPoint(xyz, _Points.Count)}";
        };
        Commands["PNTINSERT"] = a =>
        {
            if (a.Length != 4) return BadArgs;
            int at = I(a[0]);
            if (at < 0 || at > _Points.Count) return OutOfRange;
            return AddPoint(a.Skip(1).Select(I).ToArray(), at).ToString(CultureInfo.InvariantCulture);
        };
        Commands["PNTGET"] = a =>
        {
            int i = I(a[0]);
            if (i < 0 || i >= _Points.Count) return OutOfRange;
            var p = _Points[i];
            return $"{p[0]} {p[1]} {p[2]} {p[3]} {PointHash(p)}";
        };
        Commands["PNTEDIT"] = a => EditPoint(I(a[0]), a);
        Commands["PNTEDITID"] = a => EditPoint(_Points.FindIndex(p => p[0] == I(a[0])), a);
        Commands["PNTDELETE"] = a => DeletePoint(I(a[0]));
        Commands["PNTDELETEID"] = a => DeletePoint(_Points.FindIndex(p => p[0] == I(a[0])));
        Commands["PNTMOVE"] = a =>
        {
            int from = I(a[0]), to = I(a[1]);
            if (from < 0 || from >= _Points.Count || to < 0 || to >= _Points.Count) return OutOfRange;
            var p = _Points[from]; _Points.RemoveAt(from); _Points.Insert(to, p); _MemoryGeneration++;
            return Ack;
        };
        Commands["PNTCLEAR"] = Commands["CLEAR"] = _ => { _Points.Clear(); _MemoryGoto = 0; _MemoryGeneration++; return Ack; };
        Commands["PNTGOTO"] = a => GotoPoint(I(a[0]));
        Commands["GOTO"] = _ => _Points.Count == 0 ? OutOfRange : GotoPoint((_MemoryGoto + 1) % _Points.Count);
        Commands["GOTO 1"] = _ => _Points.Count == 0 ? OutOfRange : GotoPoint((_MemoryGoto - 1 + _Points.Count) % _Points.Count);
    }

    bool Moving => _VelocityMode && _Vel.Any(v => v != 0) || Enumerable.Range(0, 4).Any(i => _Pos[i] != _Target[i]);

    void StopAll()
    {
        _VelocityMode = false;
        for (int i = 0; i < 4; i++) { _Vel[i] = 0; _Target[i] = _Pos[i]; _Creep[i] = null; }
    }

    string MoveTo(double? x, double? y, double? z, double? a, bool argsOk)
    {
        if (!argsOk) return BadArgs;
        _VelocityMode = false;
        Array.Clear(_Vel);
        var v = new[] { x, y, z, a };
        for (int i = 0; i < 4; i++)
            if (v[i] is double t) { _Target[i] = Math.Clamp(t, -Range, Range); _Creep[i] = null; }
        return Ack;
    }

    string Creep(int axis, string[] a)
    {
        switch (a.Length)
        {
            case 0: return F(_Creep[axis] != null ? Math.Round(_Target[axis] - _Pos[axis]) : 0, "0");
            case 1: _CreepSpeed[axis] = Math.Max(1, I(a[0])); return Ack;
            case 2:
                _CreepSpeed[axis] = Math.Max(1, I(a[1]));
                MoveTo(null, null, null, null, true);
                _Target[axis] = Math.Clamp(_Pos[axis] + I(a[0]), -Range, Range);
                _Creep[axis] = _CreepSpeed[axis];
                return Ack;
            default: return BadArgs;
        }
    }

    protected override void Advance(double dt)
    {
        for (int i = 0; i < 4; i++)
        {
            if (_VelocityMode)
            {
                _Pos[i] = Math.Clamp(_Pos[i] + _Vel[i] * dt, -Range, Range);
                _Target[i] = _Pos[i];
                continue;
            }
            double speed = _Creep[i] ?? Num(i == 2 ? "TOPZ" : "TOP") * UnitsPerMm;
            double step = Math.Max(1, speed) * dt, d = _Target[i] - _Pos[i];
            if (Math.Abs(d) <= step) { _Pos[i] = _Target[i]; _Creep[i] = null; }
            else _Pos[i] += Math.Sign(d) * step;
        }
        if (_VelocityMode && _Vel.All(v => v == 0)) _VelocityMode = false;
    }

    int Limits()
    {
        int bits = 0;
        for (int i = 0; i < 4; i++)
        {
            if (_Pos[i] >= Range) bits |= 1 << (2 * i);        // upper limit: low bit of the pair
            if (_Pos[i] <= -Range) bits |= 2 << (2 * i);       // lower limit: high bit
        }
        return bits;
    }

    string VRecord()
    {
        string pct(int i) => F((_Pos[i] + Range) / (2 * Range) * 100, "0.0");
        return string.Join(' ',
            F(Math.Round(_Pos[0]), "0"), F(Math.Round(_Pos[1]), "0"), F(Math.Round(_Pos[2]), "0"), F(Math.Round(_Pos[3]), "0"),
            Get("APPROACH"), Get("ANGLE"), Limits().ToString(CultureInfo.InvariantCulture), Moving ? "1" : "0",
            pct(0), pct(1), pct(2), pct(3),
            _Points.Count.ToString(CultureInfo.InvariantCulture), MemoryHash().ToString(CultureInfo.InvariantCulture),
            _MemoryGoto.ToString(CultureInfo.InvariantCulture), SettingsHash().ToString("X4", CultureInfo.InvariantCulture));
    }

    string PosInfo()
    {
        var scales = new[] { "X", "Y", "Z", "A" }.Select(a => Math.Max(1, (int)Num($"SCALE {a}"))).ToArray();
        uint h = 17;
        foreach (var s in scales) h = h * 31 + (uint)s;
        return $"{_Points.Count} {string.Join(' ', scales)} 0 0 0 0 {h:X}";
    }

    static int PointHash(int[] p) => (int)(((uint)p[0] * 73856093u ^ (uint)p[1] * 19349663u ^ (uint)p[2] * 83492791u ^ (uint)p[3] * 2654435761u) & 0x7FFFFFFF);

    /// <summary>Changes on every change of the stored points (the generation is folded in).</summary>
    uint MemoryHash()
    {
        uint h = 2166136261u ^ (uint)_MemoryGeneration * 2654435761u;
        foreach (var p in _Points) h = (h ^ (uint)PointHash(p)) * 16777619u;
        return h;
    }

    int AddPoint(int[] xyz, int at)
    {
        int id = _NextPointId++;
        _Points.Insert(at, new[] { id, xyz[0], xyz[1], xyz[2] });
        _MemoryGeneration++;
        return id;
    }

    string EditPoint(int index, string[] a)
    {
        if (a.Length != 4) return BadArgs;
        if (index < 0 || index >= _Points.Count) return OutOfRange;
        _Points[index] = new[] { _Points[index][0], I(a[1]), I(a[2]), I(a[3]) };
        _MemoryGeneration++;
        return Ack;
    }

    string DeletePoint(int index)
    {
        if (index < 0 || index >= _Points.Count) return OutOfRange;
        _Points.RemoveAt(index);
        _MemoryGeneration++;
        return Ack;
    }

    string GotoPoint(int index)
    {
        if (index < 0 || index >= _Points.Count) return OutOfRange;
        _MemoryGoto = index;
        var p = _Points[index];
        return MoveTo(p[1], p[2], p[3], null, true);
    }

    /// <summary>Current position (for tests), after advancing the motion.</summary>
    public int[] Position { get { Handle("S"); lock (Sync) return _Pos.Select(p => (int)Math.Round(p)).ToArray(); } }
}
