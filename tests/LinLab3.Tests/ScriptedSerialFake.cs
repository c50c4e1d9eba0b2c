using System.IO.Ports;
using System.Text;
using Obvavia;

namespace LinLab3.Tests.Library;

/// <summary>
/// An IBasicConnection that behaves like SerialBasicConnection over a device that answers from a
/// script: each sent line goes to Respond, whose text (with its own "\r" line ends) is queued as
/// received bytes. ReadLine returns up to "\r" without it, like SerialPort with NewLine "\r", and
/// throws TimeoutException when no complete line is waiting. Setting BaudRate reopens the port,
/// as SerialBasicConnection does; sending on a closed port throws like SerialPort.
/// </summary>
public sealed class ScriptedSerialFake : IBasicConnection
{
    private readonly StringBuilder _Input = new();
    private readonly Func<string, string?> _Respond;

    public ScriptedSerialFake(Func<string, string?> respond, int baud = 38400)
    {
        _Respond = respond;
        BaudRate = baud;
        BaudHistory.Clear();
    }

    public List<string> Sent { get; } = new();
    public List<int> BaudHistory { get; } = new();
    public bool IsOpen { get; private set; }
    public int CloseCount { get; private set; }

    public string ConnectionName => "FAKE0";
    public uint BytesToRead => (uint)_Input.Length;
    public int ReadTimeout { get; set; } = 300;
    public int WriteTimeout { get; set; } = 200;
    public StopBits StopBits { get; set; } = StopBits.One;
    public Parity Parity { get; set; } = Parity.None;

    private int _Baud;
    public int BaudRate
    {
        get => _Baud;
        set
        {
            _Baud = value;
            BaudHistory.Add(value);
            IsOpen = true;
        }
    }

    public event EventHandler<ConnectionDataEventArgs>? ConnectionData;

    public void SendLine(string line)
    {
        if (!IsOpen)
            throw new InvalidOperationException("The port is closed.");
        Sent.Add(line);
        ConnectionData?.Invoke(this, new ConnectionDataEventArgs(line, null));
        string? reply = _Respond(line);
        if (reply != null)
            _Input.Append(reply);
    }

    public string ReadLine()
    {
        if (!IsOpen)
            throw new InvalidOperationException("The port is closed.");
        string buffered = _Input.ToString();
        int end = buffered.IndexOf('\r');
        if (end < 0)
            throw new TimeoutException();
        _Input.Remove(0, end + 1);
        string line = buffered.Substring(0, end);
        ConnectionData?.Invoke(this, new ConnectionDataEventArgs(null, line));
        return line;
    }

    public string SendLineGetLine(string line)
    {
        SendLine(line);
        return ReadLine();
    }

    public void SetTimeouts(int readTimeout, int writeTimeout)
    {
        ReadTimeout = readTimeout;
        WriteTimeout = writeTimeout;
    }

    public void ClearBuffers() => _Input.Clear();

    public bool TryOpen()
    {
        IsOpen = true;
        return true;
    }

    public void Close()
    {
        IsOpen = false;
        CloseCount++;
    }

    public void Dispose() => Close();

    public void WriteBytes(byte[] data, int offset, int count) => throw new NotSupportedException();
    public void WriteBytes(byte[] data) => throw new NotSupportedException();
    public void ReadBytes(byte[] data, int offset, int count) => throw new NotSupportedException();
    public void ReadBytes(byte[] data) => throw new NotSupportedException();
    public int ReadByte() => throw new NotSupportedException();
}
