// Stand-in for the hardware: the common part of the simulated serial devices (Motion 2, Heater 2,
// PatchPad Evo). Reads "\r"-terminated, TAB-separated requests from a pty and answers one
// "\r"-terminated line (no "\n") each: "A" for an accepted command, "E,<n>" for one it can't take
// (1 unknown command, 2 bad or missing arguments, 3 value out of range, or a code set by Reject).
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace LinLab.SerialDevices;

public abstract partial class SimDevice : IDisposable
{
    protected static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public const string Ack = "A";
    public const string Unknown = "E,1", BadArgs = "E,2", OutOfRange = "E,3";

    readonly Pty _Pty;
    readonly Thread _Thread;
    readonly Dictionary<string, string> _Settings = new();
    readonly HashSet<string> _ReadOnly = new(), _Text = new();
    readonly ConcurrentDictionary<string, int> _Rejects = new();
    protected readonly Dictionary<string, Func<string[], string>> Commands = new();
    protected readonly object Sync = new();
    readonly System.Diagnostics.Stopwatch _Clock = System.Diagnostics.Stopwatch.StartNew();
    double _LastTime;
    static int _Played;

    /// <summary>Short name used in environment variables and logs: m2, h2, ppe.</summary>
    public string Kind { get; }
    /// <summary>The device path a SerialPort opens (the pty slave, /dev/pts/N).</summary>
    public string PortName => _Pty.SlavePath;
    /// <summary>Raised for every request and its reply (from the device's reader thread).</summary>
    public event Action<SimDevice, string, string>? Traffic;
    /// <summary>Counts settings writes; folded into the settings hash.</summary>
    protected int SettingsGeneration { get; private set; }

    protected SimDevice(string kind, string table)
    {
        Kind = kind;
        // Table lines: NAME=default. Prefix ! = read only, $ = free text. Names may contain spaces.
        foreach (var raw in table.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            bool ro = false, text = false;
            while (line[0] is '!' or '$') { ro |= line[0] == '!'; text |= line[0] == '$'; line = line[1..]; }
            int eq = line.IndexOf('=');
            string name = line[..eq].Trim();
            _Settings[name] = line[(eq + 1)..].Trim();
            if (ro) _ReadOnly.Add(name);
            if (text) _Text.Add(name);
        }
        // each device played has a UID of its own: the table's, its last digits counting the devices
        _Settings["UID"] = _Settings["UID"][..^4] + Interlocked.Increment(ref _Played).ToString("X4", Inv);
        RememberShipped();
        Commands["W8KE"] = _ => Ack;
        Commands["OBVAVIA"] = _ => "Y519";
        ApplyEnvironment();
        AddLoaderCommands();
        _Pty = new Pty();
        _Thread = new Thread(ReadLoop) { IsBackground = true, Name = $"sim-{kind}" };
    }

    public void Start() => _Thread.Start();

    /// <summary>LINLAB_SIM_&lt;KIND&gt;_&lt;SETTING&gt; (spaces as _) overrides any table value,
    /// e.g. LINLAB_SIM_M2_VER=3.70; LINLAB_SIM_REJECT="m2:ABS=4,h2:TARGET=5" makes commands fail.</summary>
    void ApplyEnvironment()
    {
        string prefix = $"LINLAB_SIM_{Kind.ToUpperInvariant()}_";
        foreach (var key in _Settings.Keys.ToList())
        {
            var v = Environment.GetEnvironmentVariable(prefix + key.Replace(' ', '_'));
            if (v != null) _Settings[key] = v;
        }
        foreach (var item in (Environment.GetEnvironmentVariable("LINLAB_SIM_REJECT") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var s = item.Trim();
            int colon = s.IndexOf(':');
            if (colon > 0) { if (!s[..colon].Equals(Kind, StringComparison.OrdinalIgnoreCase)) continue; s = s[(colon + 1)..]; }
            int eq = s.LastIndexOf('=');
            if (eq > 0 && int.TryParse(s[(eq + 1)..], out var code)) Reject(s[..eq], code);
        }
    }

    /// <summary>Makes every later request named <paramref name="command"/> answer E,code.</summary>
    public void Reject(string command, int code) => _Rejects[command.Trim()] = code;

    /// <summary>Reads a setting as the device holds it (space separated tokens).</summary>
    public string Get(string name) { lock (Sync) return _Settings[name]; }
    public void Set(string name, string value) { lock (Sync) { _Settings[name] = value; SettingsGeneration++; } }
    protected bool Has(string name) => _Settings.ContainsKey(name);
    protected double Num(string name, int index = 0) => double.Parse(_Settings[name].Split(' ')[index], Inv);
    protected bool Flag(string name) => Num(name) != 0;

    /// <summary>16-bit hash of every setting, changing whenever one is written.</summary>
    protected ushort SettingsHash()
    {
        uint h = 2166136261;
        foreach (var kv in _Settings.OrderBy(k => k.Key, StringComparer.Ordinal))
            foreach (char c in kv.Key + "=" + kv.Value + ";") h = (h ^ c) * 16777619;
        return (ushort)(h ^ (h >> 16));
    }

    /// <summary>Answers one request line (without its "\r").</summary>
    public string? Handle(string line)
    {
        var parts = line.Split('\t');
        string name = parts[0].Trim();
        string[] args = parts.Skip(1).ToArray();
        if (_Rejects.TryGetValue(name, out int code)) return $"E,{code}";
        lock (Sync)
        {
            if (_Loader != null) return _Loader.Handle(line);
            double now = _Clock.Elapsed.TotalSeconds;
            Advance(now - _LastTime);
            _LastTime = now;
            try
            {
                if (Commands.TryGetValue(name, out var handler)) return handler(args);
                return Setting(name, args);
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or OverflowException or ArgumentException)
            {
                return BadArgs;
            }
        }
    }

    /// <summary>Generic settings: "NAME" or "NAME ?" reads, "NAME\targs..." writes and answers A.</summary>
    string Setting(string name, string[] args)
    {
        string key = name.EndsWith(" ?") ? name[..^2] : name;
        if (!_Settings.TryGetValue(key, out var current)) return Unknown;
        if (args.Length == 0 || name != key) return current;
        if (_ReadOnly.Contains(key)) return BadArgs;
        if (!_Text.Contains(key))
        {
            var old = current.Split(' ');
            if (args.Length != old.Length) return BadArgs;
            for (int i = 0; i < args.Length; i++)
                if (double.TryParse(old[i], NumberStyles.Float, Inv, out _) != double.TryParse(args[i], NumberStyles.Float, Inv, out _))
                    return BadArgs;
        }
        var value = string.Join(' ', args).Trim();
        var check = Validate(key, value);
        if (check != null) return check;
        _Settings[key] = value;
        SettingsGeneration++;
        return Ack;
    }

    /// <summary>Returns an error reply to refuse a settings write, or null to accept it.</summary>
    protected virtual string? Validate(string key, string value) => null;

    /// <summary>Moves the simulated physics on by dt seconds (called before each request).</summary>
    protected virtual void Advance(double dt) { }

    protected static string F(double v, string format = "0.###") => v.ToString(format, Inv);
    protected static int I(string s) => int.Parse(s, NumberStyles.Integer, Inv);
    protected static double D(string s) => double.Parse(s, NumberStyles.Float, Inv);

    void ReadLoop()
    {
        var buffer = new byte[4096];
        var line = new StringBuilder();
        while (true)
        {
            int n = _Pty.Read(buffer, 100);
            if (n < 0) return;
            for (int i = 0; i < n; i++)
            {
                char c = (char)buffer[i];
                if (c == '\n') continue;
                if (c != '\r') { line.Append(c); continue; }
                var request = line.ToString();
                line.Clear();
                string? reply;
                try { reply = Handle(request); }
                catch (Exception) { reply = BadArgs; }
                if (reply != null) _Pty.Write(reply + "\r");
                Traffic?.Invoke(this, request, reply ?? "");
            }
        }
    }

    public virtual void Dispose() => _Pty.Dispose();

    /// <summary>Creates and starts a device: "m2" (Motion 2), "h2" (Heater 2), "ppe" (PatchPad Evo).</summary>
    public static SimDevice Start(string kind)
    {
        SimDevice d = kind.Trim().ToLowerInvariant() switch
        {
            "m2" or "motion2" => new Motion2Sim(),
            "h2" or "heater2" => new Heater2Sim(),
            "ppe" or "patchpadevo" => new PatchPadEvoSim(),
            _ => throw new ArgumentException($"unknown device kind '{kind}' (m2, h2, ppe)"),
        };
        d.Start();
        return d;
    }
}
