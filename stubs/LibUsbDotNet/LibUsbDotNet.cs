// Stand-in for the LibUsbDotNet 3 library (not served by any registry here): only the types and
// members that PrivoNex.USB's EsDevice and the program's Program.cs call. Devices come from UsbBus, where the
// simulated hardware of this folder (SimulatedRack*.cs, a stand-in Motion 8 rack) registers itself
// when the first UsbContext is created; no real USB device is ever opened.
using System.Runtime.InteropServices;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public enum Error { Success = 0, Io = -1, NoDevice = -4, Timeout = -7 }

    [StructLayout(LayoutKind.Sequential)]
    public struct Version
    {
        public ushort Major;
        public ushort Minor;
        public ushort Micro;
        public ushort Nano;
    }

    public static unsafe class LibUsbVersion
    {
        private static readonly Version* _Version = CreateVersion();

        private static Version* CreateVersion()
        {
            var v = (Version*)NativeMemory.Alloc((nuint)sizeof(Version));
            *v = new Version { Major = 1, Minor = 0, Micro = 0, Nano = 0 };
            return v;
        }

        public static Version* GetVersion() => _Version;
    }

    /// <summary>One endpoint of a device, as the device's own code sees it.</summary>
    public interface IUsbEndpoint
    {
        /// <summary>Host to device: the device handles the data.</summary>
        Error Write(byte[] buffer, int timeout, out int transferLength);
        /// <summary>Device to host: the next packet the device has queued, or Timeout after timeout ms.</summary>
        Error Read(byte[] buffer, int timeout, out int transferLength);
        void Flush();
    }

    public class UsbEndpointReader
    {
        private readonly IUsbEndpoint _Endpoint;
        internal UsbEndpointReader(IUsbEndpoint endpoint) => _Endpoint = endpoint;
        public Error Read(byte[] buffer, int timeout, out int transferLength) => _Endpoint.Read(buffer, timeout, out transferLength);
        public void ReadFlush() => _Endpoint.Flush();
    }

    public class UsbEndpointWriter
    {
        private readonly IUsbEndpoint _Endpoint;
        internal UsbEndpointWriter(IUsbEndpoint endpoint) => _Endpoint = endpoint;
        public Error Write(byte[] buffer, int timeout, out int transferLength) => _Endpoint.Write(buffer, timeout, out transferLength);
    }
}

namespace LibUsbDotNet.Main
{
    public enum ReadEndpointID : byte { Ep01 = 0x81, Ep02 = 0x82, Ep03 = 0x83 }
    public enum WriteEndpointID : byte { Ep01 = 0x01, Ep02 = 0x02, Ep03 = 0x03 }
}

namespace LibUsbDotNet.Info
{
    public class UsbEndpointInfo
    {
        public UsbEndpointInfo(byte address) => EndpointAddress = address;
        public byte EndpointAddress { get; }
    }

    public class UsbInterfaceInfo
    {
        public UsbInterfaceInfo(int number, IEnumerable<UsbEndpointInfo> endpoints)
        {
            Number = number;
            Endpoints = endpoints.ToList().AsReadOnly();
        }
        public int Number { get; }
        public IReadOnlyCollection<UsbEndpointInfo> Endpoints { get; }
    }

    public class UsbConfigInfo
    {
        public UsbConfigInfo(IEnumerable<UsbInterfaceInfo> interfaces) => Interfaces = interfaces.ToList().AsReadOnly();
        public IReadOnlyCollection<UsbInterfaceInfo> Interfaces { get; }
    }

    public class UsbDeviceInfo
    {
        public ushort VendorId { get; init; }
        public ushort ProductId { get; init; }
        public string SerialNumber { get; init; }
    }
}

namespace LibUsbDotNet.LibUsb
{
    public interface IUsbDevice : IDisposable
    {
        ushort VendorId { get; }
        ushort ProductId { get; }
        UsbDeviceInfo Info { get; }
        IReadOnlyCollection<UsbConfigInfo> Configs { get; }
        bool IsOpen { get; }
        void Open();
        bool TryOpen();
        void Close();
        Error ResetDevice();
        bool ClaimInterface(int interfaceID);
        UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID);
        UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID);
    }

    /// <summary>What a simulated device gives the stand-in: its ids, its endpoints and its reset.</summary>
    public interface IUsbBusDevice
    {
        ushort VendorId { get; }
        ushort ProductId { get; }
        string SerialNumber { get; }
        int InterfaceNumber { get; }
        /// <summary>Endpoint address to endpoint.</summary>
        IReadOnlyDictionary<byte, IUsbEndpoint> Endpoints { get; }
        /// <summary>A USB reset from the host.</summary>
        void Reset();
    }

    /// <summary>The devices plugged in now; the stand-in hardware adds and removes itself here.</summary>
    public static class UsbBus
    {
        private static readonly List<IUsbBusDevice> _Devices = new();
        private static readonly object _Lock = new();

        public static void Attach(IUsbBusDevice device)
        {
            lock (_Lock) { _Devices.Add(device); }
        }

        public static void Detach(IUsbBusDevice device)
        {
            lock (_Lock) { _Devices.Remove(device); }
        }

        internal static List<IUsbBusDevice> Snapshot()
        {
            lock (_Lock) { return _Devices.ToList(); }
        }

        internal static bool IsAttached(IUsbBusDevice device)
        {
            lock (_Lock) { return _Devices.Contains(device); }
        }
    }

    public class UsbContext : IDisposable
    {
        /// <summary>The first context attaches the simulated hardware (Simulation.SimulatedHardware).</summary>
        public UsbContext() => Simulation.SimulatedHardware.EnsureStarted();

        public List<IUsbDevice> List() => UsbBus.Snapshot().Select(d => (IUsbDevice)new UsbDevice(d)).ToList();

        /// <summary>
        /// Disposing does nothing here, whereas the real context shuts down its libusb session.
        /// </summary>
        public void Dispose() { }
    }

    internal class UsbDevice : IUsbDevice
    {
        private readonly IUsbBusDevice _Device;

        public UsbDevice(IUsbBusDevice device)
        {
            _Device = device;
            Info = new UsbDeviceInfo { VendorId = device.VendorId, ProductId = device.ProductId, SerialNumber = device.SerialNumber };
            Configs = new[] { new UsbConfigInfo(new[] { new UsbInterfaceInfo(device.InterfaceNumber, device.Endpoints.Keys.Select(k => new UsbEndpointInfo(k))) }) };
        }

        public ushort VendorId => _Device.VendorId;
        public ushort ProductId => _Device.ProductId;
        public UsbDeviceInfo Info { get; }
        public IReadOnlyCollection<UsbConfigInfo> Configs { get; }
        public bool IsOpen { get; private set; }

        public void Open()
        {
            if (!TryOpen())
            {
                throw new InvalidOperationException("Device not attached");
            }
        }

        public bool TryOpen()
        {
            IsOpen = UsbBus.IsAttached(_Device);
            return IsOpen;
        }

        public void Close() => IsOpen = false;

        public void Dispose() => Close();

        /// <summary>
        /// The stub always reports Success, whereas the real reset passes on libusb's result, which
        /// can be an error.
        /// </summary>
        public Error ResetDevice()
        {
            _Device.Reset();
            return Error.Success;
        }

        /// <summary>
        /// The stub only compares the interface number, whereas the real call claims the interface
        /// through libusb.
        /// </summary>
        public bool ClaimInterface(int interfaceID) => interfaceID == _Device.InterfaceNumber;

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID) => new(Endpoint((byte)readEndpointID));

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID) => new(Endpoint((byte)writeEndpointID));

        private IUsbEndpoint Endpoint(byte address) => new Guarded(this, _Device.Endpoints[address]);

        /// <summary>An endpoint of a device that was unplugged or closed answers NoDevice.</summary>
        private class Guarded : IUsbEndpoint
        {
            private readonly UsbDevice _Owner;
            private readonly IUsbEndpoint _Inner;
            public Guarded(UsbDevice owner, IUsbEndpoint inner) { _Owner = owner; _Inner = inner; }

            private bool Alive => _Owner.IsOpen && UsbBus.IsAttached(_Owner._Device);

            public Error Write(byte[] buffer, int timeout, out int transferLength)
            {
                transferLength = 0;
                return Alive ? _Inner.Write(buffer, timeout, out transferLength) : Error.NoDevice;
            }

            public Error Read(byte[] buffer, int timeout, out int transferLength)
            {
                transferLength = 0;
                if (!Alive)
                {
                    Thread.Sleep(Math.Min(timeout, 50));
                    return Error.NoDevice;
                }
                return _Inner.Read(buffer, timeout, out transferLength);
            }

            public void Flush() => _Inner.Flush();
        }
    }
}
