// Stand-in for the SerilogTraceListener package, which no registry here serves: only the members
// LinLab 3 calls (Program.cs adds `new SerilogTraceListener.SerilogTraceListener()` to Trace.Listeners).
using System.Diagnostics;
using System.Text;
using Serilog;
using Serilog.Events;

namespace SerilogTraceListener;

/// <summary>
/// Forwards System.Diagnostics.Trace output to Serilog's static Log. Write collects text until
/// WriteLine ends the line.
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
}
