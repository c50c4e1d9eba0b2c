// Stand-in for the hardware: a simulated Heater 2 (TYPE 4.01, VER 1.11). Formats follow the parsing
// in Obvavia's Heater2Interface.cs and H2VolatileInfo.cs. While enabled, the heater and bath
// temperatures drift toward the target (first order, a few seconds); when disabled, toward 21 C.
namespace LinLab.SerialDevices;

public sealed class Heater2Sim : SimDevice
{
    const double Ambient = 21.0;

    const string Table = @"
!UID=48325349-4D000001
!VER=1.11
TYPE=4.01
$DESC=Heater 2 stand-in
!HWREV=1
!SERIAL=H2SIM001
!PPLVER=0
TARGET=35
ENABLE=0
MAXH=60
MAXDIF=15
MAXC=2000
PIDGAINS=20 0.5 5
BOFFSET=0
PIDTICK=100
VALVE R=0
!VPRESENT=63
VLOW=0
VHIGH=0
VTIME=0
VMODE=O
VONSTATE=0
VTTL=0
SENSTIME=100
";

    double _Bath = Ambient, _Heater = Ambient, _Integral, _LastBath = Ambient;

    public Heater2Sim() : base("h2", Table)
    {
        Commands["V"] = _ => VRecord();
        Commands["VMODE O"] = _ => { Set("VMODE", "O"); return Ack; };
        Commands["VMODE P"] = _ => { Set("VMODE", "P"); return Ack; };
        Commands["VMODE S"] = _ => { Set("VMODE", "S"); return Ack; };
        Commands["BOFFSET R"] = a => { if (a.Length != 1) return BadArgs; Set("BOFFSET", F(D(a[0]))); return Ack; };
        Commands["BCAL"] = a => a.Length == 6 ? Ack : BadArgs;
    }

    protected override string? Validate(string key, string value) => key switch
    {
        "TARGET" when D(value) < 0 || D(value) > Num("MAXH") => OutOfRange,
        "ENABLE" when value is not ("0" or "1") => OutOfRange,
        "VMODE" when value is not ("O" or "P" or "S") => OutOfRange,
        _ => null,
    };

    bool Enabled => Flag("ENABLE");
    double Target => Num("TARGET");

    protected override void Advance(double dt)
    {
        if (dt <= 0) return;
        double heaterGoal = Enabled ? Math.Min(Num("MAXH"), Target + Math.Min(Num("MAXDIF"), 3 + (Target - _Bath))) : Ambient;
        _LastBath = _Bath;
        _Heater += (heaterGoal - _Heater) * (1 - Math.Exp(-dt / 2.0));
        _Bath += ((Enabled ? Target : Ambient) - _Bath) * (1 - Math.Exp(-dt / 4.0));
        if (Enabled) _Integral = Math.Clamp(_Integral + (Target - _Bath) * dt, -100, 100); else _Integral = 0;
        _Rate = (_Bath - _LastBath) / dt;
    }
    double _Rate;

    string VRecord()
    {
        double err = Enabled ? Target - _Bath : 0;
        double p = Num("PIDGAINS", 0) * err, i = Num("PIDGAINS", 1) * _Integral, d = -Num("PIDGAINS", 2) * _Rate;
        int current = Enabled ? (int)Math.Clamp(p + i + d, 0, Num("MAXC")) : 0;
        int stable = !Enabled ? 0 : Math.Abs(err) < 0.1 ? 2 : Math.Abs(_Rate) < 0.01 ? 1 : 0;
        return string.Join(' ',
            F(_Bath + Num("BOFFSET"), "0.00"), F(_Heater, "0.00"), current.ToString(), current.ToString(),
            Get("VALVE R"), "0", F(Target, "0.0"), Enabled ? "1" : "0",
            F(_Bath * 100, "0"), F(p, "0.00"), F(i, "0.00"), F(d, "0.00"), stable.ToString(), "0");
    }
}
