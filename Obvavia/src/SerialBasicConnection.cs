/*
 * Wraps a SerialPort as a connection for text lines ending in a carriage return and for raw bytes.
 * Line reads and writes, and buffer reads and writes, run under one lock so exchanges from
 * different threads don't interleave. Each completed line operation raises ConnectionData with the
 * text sent and received. Static helpers list the machine's serial ports or find those of a given
 * USB vendor and product id, through the Windows registry or the /sys/class/tty tree. They return
 * connections the caller must dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using Microsoft.Win32;
using Serilog;

namespace Obvavia {
    [ExcludeFromCodeCoverage]
    public class SerialBasicConnection : IBasicConnection, IDisposable {
        /// <summary>
        /// The port belongs to this object and is released by Dispose.
        /// </summary>
        private readonly SerialPort _Port;
        /// <summary>
        /// Held for a whole exchange, so a reply read by SendLineGetLine can't be taken by a
        /// ReadLine on another thread.
        /// </summary>
        private readonly object _Lock;
        private bool _Disposed = false;

        /// <summary>
        /// Opens the port at once. If Open throws because the port is missing or busy, no object is
        /// created; GetAvailablePorts relies on this to skip such ports.
        /// </summary>
        public SerialBasicConnection(string portName, int baud = 38400) {
            _Lock = new object();

            // With NewLine set to "\r", WriteLine appends a carriage return and ReadLine returns
            // the text before one. ReadLine throws TimeoutException after 300 ms without a full
            // line.
            _Port = new SerialPort(portName) {
                BaudRate = baud,
                Parity = Parity.None,
                StopBits = StopBits.One,
                NewLine = "\r",
                ReadTimeout = 300,
                WriteTimeout = 200,

            };

            var portOpenWatch = new Stopwatch();
            portOpenWatch.Start();
            _Port.Open();
            portOpenWatch.Stop();

            Log.Information("Opening port {port} took {time}ms", portName, portOpenWatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Takes the port with whatever settings it already has and doesn't open it; TryOpen or the
        /// BaudRate setter does.
        /// </summary>
        public SerialBasicConnection(SerialPort port) {
            _Lock = new object();
            _Port = port;
        }
        #region Public Properties

        /// <summary>
        /// Sent and received text are passed as a pair, with null for the missing side. The event
        /// is raised on the calling thread, inside the lock, and only after the I/O succeeded.
        /// </summary>
        public event EventHandler<ConnectionDataEventArgs> ConnectionData;

        public string ConnectionName { get => _Port.PortName; }

        public int ReadTimeout { get => _Port.ReadTimeout; set => _Port.ReadTimeout = value; }
        public int WriteTimeout { get => _Port.WriteTimeout; set => _Port.WriteTimeout = value; }

        public StopBits StopBits { get => _Port.StopBits; set => _Port.StopBits = value; }

        public Parity Parity { get => _Port.Parity; set => _Port.Parity = value; }

        /// <summary>
        /// A negative count from the port is clamped to 0 before the cast to uint.
        /// </summary>
        public uint BytesToRead {
            get {
                if (_Port.BytesToRead < 0) {
                    return 0;
                }
                else {
                    return (uint)_Port.BytesToRead;
                }
            }
        }

        public int BaudRate {
            get {
                return _Port.BaudRate;
            }
            // The port is closed, the rate is changed and the port is opened again, so after a
            // successful set it is open even if it was closed before. If Open throws, the
            // exception propagates and the port stays closed.
            set {
                if (_Port.IsOpen) {
                    _Port.Close();
                }

                _Port.BaudRate = value;
                _Port.Open();
            }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Any exception from Open is swallowed, so the caller learns of failure only through the
        /// false result.
        /// </summary>
        public bool TryOpen() {
            if (!_Port.IsOpen) {
                try {
                    _Port.Open();
                }
                catch {
                }
            }

            return _Port.IsOpen;
        }

        public void Close() {
            _Port.Close();
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _Disposed flag makes a second Dispose call return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (_Disposed) return;

            if (disposing) {
                _Port?.Dispose();
                _Disposed = true;
            }
        }

        public void SetTimeouts(int readTimeout, int writeTimeout) {
            _Port.ReadTimeout = readTimeout;
            _Port.WriteTimeout = writeTimeout;
        }

        /// <summary>
        /// Discards unread received bytes and unsent output, so a following ReadLine sees only data
        /// that arrives afterwards.
        /// </summary>
        public void ClearBuffers() {
            _Port.DiscardInBuffer();
            _Port.DiscardOutBuffer();
        }

        public string ReadLine() {
            lock (_Lock) {
                var line = _Port.ReadLine();
                ConnectionData?.Invoke(this, new ConnectionDataEventArgs(null, line));
                return line;
            }
        }

        public void SendLine(string line) {
            lock (_Lock) {
                _Port.WriteLine(line);
                ConnectionData?.Invoke(this, new ConnectionDataEventArgs(line, null));
            }
        }

        /// <summary>
        /// Write and read happen under one lock, so the line returned is the first one received
        /// after this command. On a read timeout the command has been sent, the TimeoutException
        /// propagates and ConnectionData is not raised.
        /// </summary>
        public string SendLineGetLine(string line) {
            lock (_Lock) {
                _Port.WriteLine(line);
                var response = _Port.ReadLine();
                ConnectionData?.Invoke(this, new ConnectionDataEventArgs(line, response));
                return response;
            }
        }

        /// <summary>
        /// A null or empty array throws ArgumentNullException. A range past the end is rejected:
        /// with a length of 8, offset 6 and count 3 end at 9, so this throws.
        /// </summary>
        public void WriteBytes(byte[] data, int offset, int count) {
            if (data == null || data.Length == 0) {
                throw new ArgumentNullException("data", "cannot be null");
            }

            if (data.Length == 0) {
                throw new ArgumentException("must have length greater than 0", "data");
            }

            if (offset + count > data.Length) {
                throw new ArgumentException("end index of the write is past the end of the data array");
            }

            lock (_Lock) {
                _Port.Write(data, offset, count);
            }
        }

        public void WriteBytes(byte[] data) {
            if (data == null || data.Length == 0) {
                throw new ArgumentNullException("data", "cannot be null");
            }

            if (data.Length == 0) {
                throw new ArgumentException("must have length greater than 0", "data");
            }

            lock (_Lock) {
                _Port.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Read may return fewer bytes than asked, so the loop asks again for the rest. For a count
        /// of 10, if the first Read returns 4, the next asks for 6 at offset + 4. If data stops,
        /// Read throws TimeoutException and the buffer stays partly filled.
        /// </summary>
        public void ReadBytes(byte[] data, int offset, int count) {
            if (data == null || data.Length == 0) {
                throw new ArgumentNullException("data", "cannot be null");
            }

            if (data.Length == 0) {
                throw new ArgumentException("must have length greater than 0", "data");
            }

            if (offset + count > data.Length) {
                throw new ArgumentException("end index of the read is past the end of the data array");
            }

            lock (_Lock) {
                var length = 0;
                while (length < count) {
                    length += _Port.Read(data, offset + length, count - length);
                }
            }
        }

        public void ReadBytes(byte[] data) {
            if (data == null || data.Length == 0) {
                throw new ArgumentNullException("data", "cannot be null");
            }

            if (data.Length == 0) {
                throw new ArgumentException("must have length greater than 0", "data");
            }

            lock (_Lock) {
                // Reads until the whole buffer is filled; the port throws a timeout if data stops arriving.
                var length = 0;
                while (length < data.Length) {
                    length += _Port.Read(data, length, data.Length - length);
                }
            }
        }

        /// <summary>
        /// Returns one byte as an int, or throws TimeoutException after ReadTimeout.
        /// </summary>
        public int ReadByte() {
            return _Port.ReadByte();
        }

        /// <summary>
        /// Opens every serial port except those of the PatchPad Evo's USB device (3592:03F2);
        /// callers own and must dispose the returned connections.
        /// </summary>
        public static List<SerialBasicConnection> GetAvailablePorts() {
            // GetUsbPortNames runs once to build the names to exclude, and List.Contains compares
            // them exactly, case included.
            List<SerialBasicConnection> connections = new();

            //get the port names from serial port helper
            List<string> portNames = SerialPort.GetPortNames().ToList();

            // leave out the ports of the PatchPad Evo USB device, which GetAvailablePatchPadEvoPorts lists
            portNames.RemoveAll(GetUsbPortNames("3592", "03F2").Contains);

            //iterate over the remaining ports
            foreach (string name in portNames) {
                // The constructor opens each port at 38400 baud. A port that throws is logged by
                // exception type only and left out, so every connection in the list was opened.
                try {
                    SerialBasicConnection serial = new(name);
                    connections.Add(serial);
                }
                catch (Exception ex) {
                    Log.Information("{port} not avalible ({type})", name, ex.GetType().ToString());
                }
            }
            return connections;
        }

        /// <summary>
        /// Port names of the serial ports that belong to the USB device with this vendor and product
        /// id: from the Windows registry, or from sysfs elsewhere (a tty's device folder or one of
        /// the folders above it holds idVendor and idProduct).
        /// </summary>
        private static List<string> GetUsbPortNames(string vid, string pid) {
            // Stays empty on a platform that is neither Windows nor has /sys/class/tty.
            List<string> portNames = new();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                // Anchored only at the start, so key names with more text after the product id
                // also match. The unescaped dot allows any one character between the two ids, and
                // case is ignored.
                var vidRegex =
                    new Regex(string.Format("^VID_{0}.PID_{1}",
                    vid, pid),
                    RegexOptions.IgnoreCase);
                // Walks Enum, then each bus key, then the matching id key, then each instance key,
                // and reads PortName under its Device Parameters key. Any missing key along the
                // way is skipped rather than thrown on.
                RegistryKey USBKey =
                    Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");
                if (USBKey != null) {
                    foreach (String earlyGenDev in USBKey.GetSubKeyNames()) {
                        RegistryKey earlyGenKey = USBKey.OpenSubKey(earlyGenDev);
                        if (earlyGenKey != null) {
                            foreach (string genKey in earlyGenKey.GetSubKeyNames()) {
                                if (vidRegex.Match(genKey).Success) {
                                    RegistryKey vidkey = earlyGenKey.OpenSubKey(genKey);
                                    if (vidkey != null) {
                                        foreach (string sn in vidkey.GetSubKeyNames()) {
                                            RegistryKey serialkey = vidkey.OpenSubKey(sn);
                                            if (serialkey != null) {
                                                RegistryKey paramSubKey = serialkey.OpenSubKey("Device Parameters");
                                                if (paramSubKey != null) {
                                                    string portName = (string)paramSubKey.GetValue("PortName");

                                                    if (portName != null) {
                                                        portNames.Add(portName);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            else if (Directory.Exists("/sys/class/tty")) {
                foreach (string tty in Directory.GetDirectories("/sys/class/tty")) {
                    // the tty and its device are links into the device tree, whose parents hold
                    // the ids; each is resolved from the real folder of the one before
                    var ttyDir = new DirectoryInfo(tty);
                    // ResolveLinkTarget returns null for a folder that is not a link, so the
                    // folder itself is kept.
                    ttyDir = ttyDir.ResolveLinkTarget(true) as DirectoryInfo ?? ttyDir;
                    var device = new DirectoryInfo(Path.Combine(ttyDir.FullName, "device"));
                    // A tty with no device folder gets a null dir, so the loop below never runs
                    // for it.
                    var dir = device.Exists ? device.ResolveLinkTarget(true) as DirectoryInfo ?? device : null;
                    // Checks the device folder and up to three of its parents, stopping early at
                    // the top of the tree.
                    for (int i = 0; i < 4 && dir != null && dir.Exists; i++, dir = dir.Parent) {
                        string vidFile = Path.Combine(dir.FullName, "idVendor");
                        if (File.Exists(vidFile)) {
                            // The id files are compared after Trim and ignoring case, so a file
                            // holding "03f2" plus a newline matches "03F2". The product file is
                            // only read once the vendor matches.
                            if (File.ReadAllText(vidFile).Trim().Equals(vid, StringComparison.OrdinalIgnoreCase)
                                && File.ReadAllText(Path.Combine(dir.FullName, "idProduct")).Trim().Equals(pid, StringComparison.OrdinalIgnoreCase)) {
                                // The device path is rebuilt from the tty folder name, so ttyACM0
                                // becomes /dev/ttyACM0.
                                portNames.Add("/dev/" + Path.GetFileName(tty));
                            }
                            // The first folder that holds an idVendor file decides; searching
                            // stops there whether or not it matched.
                            break;
                        }
                    }
                }
            }
            return portNames;
        }

        /// <summary>
        /// The PatchPad Evo's ports, unopened: those of USB device 3592:03F2, or of its loader,
        /// 3592:83F2; callers own and must dispose the returned connections.
        /// </summary>
        public static List<SerialBasicConnection> GetAvailablePatchPadEvoPorts(bool loader) {
            // loader only selects which product id is searched. Each port gets the same settings
            // as the name constructor, so a later TryOpen opens it with the same framing, line
            // ending and timeouts.
            return GetUsbPortNames("3592", loader ? "83F2" : "03F2")
                .Select(name => new SerialBasicConnection(new SerialPort(name) {
                    BaudRate = 38400,
                    Parity = Parity.None,
                    StopBits = StopBits.One,
                    NewLine = "\r",
                    ReadTimeout = 300,
                    WriteTimeout = 200,
                }))
                .ToList();
        }
        #endregion Public Methods
    }
}
