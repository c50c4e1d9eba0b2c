// Stand-in for the hardware: a simulated PatchPad Evo (TYPE 51; 52 = loader). Formats follow the
// parsing in Obvavia's PatchPadEvoInterface.cs and BasicConnectionSearch.CheckPatchPadEvoConnection
// (VER is "x.y.z"). Holds a light and a dark theme (THEME: 8 colours, read back as ARGB hex;
// THEME1: brightness hex, sound, LED mode, grid lines) and the wheel settings (WHEELS action
// time); DEFAULT restores the factory set.
namespace LinLab.SerialDevices;

public sealed class PatchPadEvoSim : SimDevice
{
    const string Table = @"
!UID=50504553-494D0001
!VER=0.1.40
!LOADVER=0.0.5
!TYPE=51
!SERIAL=PPESIM01
!PPLVER=0
$DESC=PatchPad Evo stand-in
!MAGNETS=120 2100 118 2080 121 2120
WHEELS=2 30
THEME 0=FF000000 FF000000 FF0000C0 FF00A000 FFE0E0E0 FFFF0000 FF808080 FFFFFFFF
THEME 1=FFFFFFFF FFFFFF00 FF40A0FF FF00FF00 FF303030 FFFF4040 FF606060 FF000000
THEME1 0=C8 1 2 1
THEME1 1=64 1 1 1
";

    readonly Dictionary<string, string> _Factory = new();
    static readonly string[] Stored = { "WHEELS", "THEME 0", "THEME 1", "THEME1 0", "THEME1 1", "DESC" };

    public PatchPadEvoSim() : base("ppe", Table)
    {
        foreach (var k in Stored) _Factory[k] = Get(k);
        Commands["V"] = _ => "0 0 0 0 0";
        Commands["THEME"] = a =>
        {
            if (a.Length == 0 || a[0] is not ("0" or "1")) return BadArgs;
            if (a.Length == 1) return Get($"THEME {a[0]}");
            if (a.Length != 9) return BadArgs;
            var colours = a.Skip(1).Select(c => c.Length == 6 ? "FF" + c : c).ToArray();
            if (colours.Any(c => c.Length != 8 || !uint.TryParse(c, System.Globalization.NumberStyles.HexNumber, Inv, out _))) return BadArgs;
            Set($"THEME {a[0]}", string.Join(' ', colours.Select(c => c.ToUpperInvariant())));
            return Ack;
        };
        Commands["THEME1"] = a =>
        {
            if (a.Length == 0 || a[0] is not ("0" or "1")) return BadArgs;
            if (a.Length == 1) return Get($"THEME1 {a[0]}");
            if (a.Length != 5 || !byte.TryParse(a[1], System.Globalization.NumberStyles.HexNumber, Inv, out var b)) return BadArgs;
            if (I(a[3]) is < 0 or > 5) return OutOfRange;
            Set($"THEME1 {a[0]}", $"{b:X2} {(I(a[2]) != 0 ? 1 : 0)} {I(a[3])} {(I(a[4]) != 0 ? 1 : 0)}");
            return Ack;
        };
        Commands["SAVE"] = _ => Ack;
        Commands["DEFAULT"] = _ => { foreach (var k in Stored) Set(k, _Factory[k]); return Ack; };
    }

    protected override string? Validate(string key, string value) =>
        key == "WHEELS" && (I(value.Split(' ')[0]) is < 0 or > 2) ? OutOfRange : null;
}
