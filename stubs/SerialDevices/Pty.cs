// Stand-in for the hardware: a pseudo-terminal whose master side this process holds, so the
// program under test can open the slave (/dev/pts/N) as if it were a USB serial port.
using System.Runtime.InteropServices;
using System.Text;

namespace LinLab.SerialDevices;

public sealed unsafe class Pty : IDisposable
{
    const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0, POLLIN = 1, EINTR = 4, EAGAIN = 11;

    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int ptsname_r(int fd, byte* buf, nint len);
    [DllImport("libc", SetLastError = true)] static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);
    [DllImport("libc", SetLastError = true)] static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte* buf, nint count);
    [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte* buf, nint count);
    [DllImport("libc", SetLastError = true)] static extern int poll(PollFd* fds, nuint nfds, int timeout);
    [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte* termios);
    [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int action, byte* termios);
    [DllImport("libc")] static extern void cfmakeraw(byte* termios);

    [StructLayout(LayoutKind.Sequential)] struct PollFd { public int Fd; public short Events, Revents; }

    readonly int _Master, _Slave;
    volatile bool _Closed;

    /// <summary>The slave device path, e.g. /dev/pts/7: the name a SerialPort opens.</summary>
    public string SlavePath { get; }

    public Pty()
    {
        _Master = posix_openpt(O_RDWR | O_NOCTTY);
        if (_Master < 0) throw new IOException($"posix_openpt failed ({Marshal.GetLastPInvokeError()})");
        if (grantpt(_Master) != 0 || unlockpt(_Master) != 0) throw new IOException("grantpt/unlockpt failed");
        byte* buf = stackalloc byte[256];
        if (ptsname_r(_Master, buf, 256) != 0) throw new IOException("ptsname_r failed");
        SlavePath = Marshal.PtrToStringUTF8((nint)buf)!;
        // Holding the slave open keeps the master readable (no EIO) while the program has the
        // port closed, and lets raw mode (no echo, no CR/NL translation) be set once here.
        _Slave = open(SlavePath, O_RDWR | O_NOCTTY);
        if (_Slave < 0) throw new IOException($"open {SlavePath} failed");
        byte* t = stackalloc byte[256];
        if (tcgetattr(_Slave, t) != 0) throw new IOException("tcgetattr failed");
        cfmakeraw(t);
        if (tcsetattr(_Slave, TCSANOW, t) != 0) throw new IOException("tcsetattr failed");
    }

    /// <summary>Reads what the program wrote; returns 0 bytes after timeoutMs, -1 once closed.</summary>
    public int Read(byte[] buffer, int timeoutMs)
    {
        if (_Closed) return -1;
        var p = new PollFd { Fd = _Master, Events = POLLIN };
        int r = poll(&p, 1, timeoutMs);
        if (_Closed) return -1;
        if (r <= 0) return 0;
        fixed (byte* b = buffer)
        {
            nint n = read(_Master, b, buffer.Length);
            if (n < 0)
            {
                int e = Marshal.GetLastPInvokeError();
                if (e == EINTR || e == EAGAIN) return 0;
                Thread.Sleep(20); // EIO: no slave open (should not happen while _Slave is held)
                return 0;
            }
            return (int)n;
        }
    }

    public void Write(string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        fixed (byte* b = bytes)
        {
            int off = 0;
            while (off < bytes.Length && !_Closed)
            {
                nint n = write(_Master, b + off, bytes.Length - off);
                if (n <= 0) { if (Marshal.GetLastPInvokeError() == EINTR) continue; return; }
                off += (int)n;
            }
        }
    }

    public void Dispose()
    {
        if (_Closed) return;
        _Closed = true;
        Thread.Sleep(120); // let a reader blocked in poll (100 ms) notice
        close(_Slave);
        close(_Master);
    }
}
