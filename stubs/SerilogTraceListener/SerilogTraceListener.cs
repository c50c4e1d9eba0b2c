// Stand-in for the SerilogTraceListener package, which no registry here serves: only the members
// LinLab 3 calls (Program.cs adds `new SerilogTraceListener.SerilogTraceListener()` to Trace.Listeners).
using System.Diagnostics;
using System.Text;
using Serilog;
using Serilog.Events;

namespace SerilogTraceListener;

/// <summary>
/// Forwards System.Diagnostics.Trace output to Serilog's static Log. Write collects text until
/// WriteLine ends the line; TraceEvent maps the event type to a Serilog level.
/// </summary>
public class SerilogTraceListener : TraceListener
{
    private readonly StringBuilder _Pending = new();

    public override void Write(string? message)
    {
        lock (_Pending)
            _Pending.Append(message);
    }

    public override void WriteLine(string? message)
    {
        string line;
        lock (_Pending)
        {
            _Pending.Append(message);
            line = _Pending.ToString();
            _Pending.Clear();
        }
        Log.Write(LogEventLevel.Debug, "{TraceMessage:l}", line);
    }

    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? message)
    {
        Log.Write(ToLevel(eventType), "{TraceSource:l} {TraceMessage:l}", source, message);
    }

    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? format, params object?[]? args)
    {
        string? message = args == null || args.Length == 0 || format == null ? format : string.Format(format, args);
        TraceEvent(eventCache, source, eventType, id, message);
    }

    public override void Flush()
    {
        string line;
        lock (_Pending)
        {
            line = _Pending.ToString();
            _Pending.Clear();
        }
        if (line.Length > 0)
            Log.Write(LogEventLevel.Debug, "{TraceMessage:l}", line);
    }

    private static LogEventLevel ToLevel(TraceEventType type) => type switch
    {
        TraceEventType.Critical => LogEventLevel.Fatal,
        TraceEventType.Error => LogEventLevel.Error,
        TraceEventType.Warning => LogEventLevel.Warning,
        TraceEventType.Information => LogEventLevel.Information,
        _ => LogEventLevel.Debug
    };
}
