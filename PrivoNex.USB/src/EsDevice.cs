/*
 * Drives one USB device that exchanges tagged request and response packets. The constructor opens
 * the device, claims its interface, opens the endpoints, and starts read, write and cleanup
 * threads. These threads share 16 AwaitResponse slots plus _Reconnecting and _ErrorCount. The
 * write thread prefixes the first free slot index to each queued WriteInfo's data; when a reply is
 * expected, it parks the WriteInfo in that slot with a deadline. The read thread routes replies
 * back by their echoed index. After more than 10 counted errors, the I/O threads pause while the
 * device is found again by serial number and reinitialized.
 */
using LibUsbDotNet;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PrivoNex.USB
{
    public class EsDevice : IUSBDevice, IDisposable
    {
        #region Constants
        /// <summary>
        /// Number of response slots. Each index from 0 to 15 fits in the single leading byte of an
        /// outgoing packet and comes back as the reply's echo byte.
        /// </summary>
        private const int AWAIT_Response_SIZE = 16;
        #endregion Constants

        #region Private Property
        private IUsbDevice _Device;
        private readonly ConnectionParameters _ConnectionParameters;

        private LibUsbDotNet.Info.UsbInterfaceInfo _Interface;

        private LibUsbDotNet.Info.UsbEndpointInfo _InEndpoint;
        private UsbEndpointReader _In;

        private LibUsbDotNet.Info.UsbEndpointInfo _OutEndpoint;
        private UsbEndpointWriter _Out;

        private LibUsbDotNet.Info.UsbEndpointInfo _BulkOutEndpoint;
        private UsbEndpointWriter _BulkOut;

        private LibUsbDotNet.Info.UsbEndpointInfo _BulkInEndpoint;
        private UsbEndpointReader _BulkIn;

        /// <summary>
        /// ErrorHandler increments this from both I/O threads. It is reset to 0 by a successful
        /// read that returns data, or by a completed reconnect.
        /// </summary>
        private int _ErrorCount;
        /// <summary>
        /// While this is set, the read and write threads sleep in 500 ms steps instead of touching
        /// the device. Only ReconnectThread clears it, after finding a match.
        /// </summary>
        private bool _Reconnecting;
        /// <summary>
        /// One source feeds every thread's token, so a single Cancel in Dispose stops the read,
        /// write, cleanup and reconnect loops together.
        /// </summary>
        private readonly CancellationTokenSource _CancellationTokenSource = new CancellationTokenSource();
        private readonly CancellationToken _WriteThreadToken;
        private readonly CancellationToken _ReadThreadToken;
        private readonly CancellationToken _AwaitCleanupThreadToken;
        private CancellationToken _ReconnectThreadToken;
        private ConcurrentQueue<WriteInfo> _WriteQueue = new ConcurrentQueue<WriteInfo>();
        /// <summary>
        /// Write releases this once per queued item, so its count tracks items added to
        /// _WriteQueue. It starts at 0, so the write thread waits until something is queued.
        /// </summary>
        private readonly SemaphoreSlim _WriteSempahore;

        /// <summary>
        /// The slot index doubles as the request tag. A slot is busy from SetWriteInfo until the
        /// read thread empties it on a matching reply or the cleanup thread expires it.
        /// </summary>
        private readonly AwaitResponse[] _AwitingResponses = new AwaitResponse[AWAIT_Response_SIZE];
        
        /// <summary>
        /// These counters are incremented on every pass of the write and read loops and are exposed
        /// read-only, so a caller can see whether each loop is still advancing. As uint values they
        /// wrap to 0 after 4294967295.
        /// </summary>
        private uint _WriteThreadTick;
        private uint _ReadThreadTick;
        #endregion Private Properties

        #region Static Properties
        /// <summary>
        /// Shared by all static enumeration methods and by ReconnectThread; it is created on first
        /// use.
        /// </summary>
        private static UsbContext _Context;
        #endregion Static Properties

        #region Events
        /// <summary>
        /// ReceivedAnyData fires for every packet before it is classified. Exactly one of
        /// ReceivedResponseData or ReceivedUnsolicitedData follows it.
        /// </summary>
        public event EventHandler<ReadInfoEventArgs> ReceivedAnyData;
        public event EventHandler<ReadInfoEventArgs> ReceivedUnsolicitedData;
        public event EventHandler<ReadInfoEventArgs> ReceivedResponseData;
        public event EventHandler<EventArgs> DeviceUnplugged;
        public event EventHandler<EventArgs> DeviceReconnected;
        #endregion Event

        #region Constructors
        /// <summary>
        /// Throws if the device cannot be opened or the interface or pipes cannot be set up. In
        /// that case no threads have been started yet.
        /// </summary>
        public EsDevice(IUsbDevice device, ConnectionParameters parameters)
        {
            // Every slot is created up front, so code that indexes _AwitingResponses never sees a
            // null entry.
            for (int i = 0; i < AWAIT_Response_SIZE; i++)
            {
                _AwitingResponses[i] = new AwaitResponse();
            }

            _WriteSempahore = new SemaphoreSlim(0);


            _Device = device;
            // The device must be open before SetupInterface claims an interface.
            _Device.Open();
            _ConnectionParameters = parameters;
            ResponseTimeoutMilliSeconds = 500;
            OutTimeoutMilliSeconds = 100;
            InTimeoutMilliSeconds = 100;

            SetupInterface();
            SetupPipes();

            _ErrorCount = 0;
            _Reconnecting = false;
            _WriteThreadTick = 0;
            _ReadThreadTick = 0;
            // Each token is assigned before its thread starts, so each loop reads the shared
            // source's token rather than a default one.
            _ReadThreadToken = _CancellationTokenSource.Token;
            new Thread(new ThreadStart(ReadThread)) { IsBackground = true, Priority = ThreadPriority.Highest }.Start();
            _WriteThreadToken = _CancellationTokenSource.Token;
            new Thread(new ThreadStart(WriteThread)) { IsBackground = true, Priority = ThreadPriority.AboveNormal }.Start();
            _AwaitCleanupThreadToken = _CancellationTokenSource.Token;
            new Thread(new ThreadStart(AwaitCleanupThread)) { IsBackground = true, Priority = ThreadPriority.Normal }.Start();
        }
        #endregion Constructors

        #region Properties
        public IUsbDevice InnerDevice
        {
            get
            {
                return _Device;
            }
        }
        
        public uint ResponseTimeoutMilliSeconds { get; set; }
        public int OutTimeoutMilliSeconds { get; set; }
        public int InTimeoutMilliSeconds { get; set; }

        public String SerialNumber
        {
            get
            {
                return _Device.Info.SerialNumber;
            }
        }

        public bool Reconnecting
        {
            get
            {
                return _Reconnecting;
            }
        }

        public uint WriteThreadTick
        {
            get
            {
                return _WriteThreadTick;
            }
        }

        public uint ReadThreadTick
        {
            get
            {
                return _ReadThreadTick;
            }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Only the first configuration is searched. If no interface matches InterfaceNumber,
        /// nothing is claimed and _Interface keeps its previous value. On first setup that value is
        /// null, which makes SetupPipes throw.
        /// </summary>
        private void SetupInterface()
        {
            if (_ConnectionParameters == null)
            {
                throw new InvalidOperationException("No connection parameters");
            }
            if (_Device == null)
            {
                throw new InvalidOperationException("No internal USB device object");
            }

            var serialNumber = _Device.Info.SerialNumber;

            Log.Information("EsDevice SetupInterface SN: {SERIAL}", serialNumber);

            // Try opening USB interface
            if (_Device.Configs.Count > 0)
            {
                var config = _Device.Configs.First();
                foreach (var item in config.Interfaces)
                {
                    if (item.Number == _ConnectionParameters.InterfaceNumber)
                    {
                        _Device.ClaimInterface(item.Number);
                        _Interface = item;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Each endpoint of the claimed interface is matched against the four configured addresses
        /// in order. The byte-to-enum casts rely on LibUsbDotNet's ReadEndpointID and
        /// WriteEndpointID values being the raw endpoint addresses. A null bulk address never
        /// equals a byte, so an unconfigured bulk pipe stays unopened. Any pipe whose address the
        /// interface lacks keeps its previous value.
        /// </summary>
        private void SetupPipes()
        {
            if (_ConnectionParameters == null)
            {
                throw new InvalidOperationException("No connection parameters");
            }
            if (_Device == null)
            {
                throw new InvalidOperationException("No internal USB device object");
            }
            if (_Interface == null)
            {
                throw new InvalidOperationException("No interface object");
            }

            var serialNumber = _Device.Info.SerialNumber;

            Log.Information("EsDevice SetupPipes SN: {SERIAL}", serialNumber);

            // Try opening pipes
            foreach (var item in _Interface.Endpoints)
            {
                if (item.EndpointAddress == _ConnectionParameters.InPipeAddress)
                {
                    _InEndpoint = item;
                    _In = _Device.OpenEndpointReader((ReadEndpointID)_ConnectionParameters.InPipeAddress);
                }
                else if (item.EndpointAddress == _ConnectionParameters.OutPipeAddress)
                {
                    _OutEndpoint = item;
                    _Out = _Device.OpenEndpointWriter((WriteEndpointID)_ConnectionParameters.OutPipeAddress);
                }
                else if (item.EndpointAddress == _ConnectionParameters.BulkOutPipeAddress)
                {
                    _BulkOutEndpoint = item;
                    _BulkOut = _Device.OpenEndpointWriter((WriteEndpointID)_ConnectionParameters.BulkOutPipeAddress.Value);
                }
                else if (item.EndpointAddress == _ConnectionParameters.BulkInPipeAddress)
                {
                    _BulkInEndpoint = item;
                    _BulkIn = _Device.OpenEndpointReader((ReadEndpointID)_ConnectionParameters.BulkInPipeAddress.Value);
                }
            }
        }

        /// <summary>
        /// Because this method is async void, the loop moves to thread-pool threads after the first
        /// await that does not complete synchronously; the dedicated thread's priority applies only
        /// until then. Each outer pass picks the lowest free slot. The inner loop waits for a
        /// queued item and breaks after one write attempt, so the next item gets a fresh slot
        /// lookup.
        /// </summary>
        private async void WriteThread()
        {
            WriteInfo sendInfo = null;

            var token = _WriteThreadToken;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    _WriteThreadTick++;

                    if (_Reconnecting)
                    {
                        Thread.Sleep(500);
                        continue;
                    }

                    // When all 16 slots are busy, this logs an error and the outer loop retries at
                    // once, until the cleanup or read thread frees a slot.
                    var nextAwaitIndex = GetNextAvalibleAwaitIndex();
                    if (nextAwaitIndex != null)
                    {
                        while (!token.IsCancellationRequested)
                        {
                            if (_Reconnecting)
                            {
                                Thread.Sleep(500);
                                continue;
                            }

                            // Returns false after 5 seconds without a Release, but the code
                            // continues anyway; an empty queue then makes TryDequeue fail, so the
                            // loop simply waits again. Cancellation throws
                            // OperationCanceledException, which the outer handler catches before
                            // the loop ends.
                            await _WriteSempahore.WaitAsync(5000, token);

                            try
                            {

                                if (_OutEndpoint == null)
                                {
                                    continue;
                                }

                                sendInfo = null;
                                if (_WriteQueue.TryDequeue(out sendInfo))
                                {
                                    var dataToSend = sendInfo.Data;
                                    // An item with null Data is dropped without occupying the
                                    // slot.
                                    if (dataToSend != null)
                                    {
                                        // The slot is filled before sending, so a fast reply can
                                        // already find its WriteInfo. No deadline is set yet, so
                                        // the slot cannot expire during the write.
                                        if (sendInfo.ResponseExpected)
                                        {
                                            _AwitingResponses[nextAwaitIndex.Value].SetWriteInfo(sendInfo);
                                        }

                                        // The frame is the slot index followed by the payload:
                                        // payload {0x10, 0x20} in slot 3 goes out as {0x03, 0x10,
                                        // 0x20}. The index is added even when no reply is
                                        // expected.
                                        var data = new byte[dataToSend.Count + 1];
                                        data[0] = nextAwaitIndex.Value;
                                        dataToSend.CopyTo(data, 1);

                                        if (_Device.IsOpen)
                                        {
                                            // Through ?. the error is nullable. A null _Out yields
                                            // null, which is not Success, so it is handled as a
                                            // failed write.
                                            var error = _Out?.Write(data, OutTimeoutMilliSeconds, out var _);
                                            if (error != Error.Success)
                                            {
                                                if (sendInfo != null)
                                                {
                                                    Log.Error("EsDevice Write Failed SN: {SERIAL} Error: {error} Data: {DATA}", _Device.Info.SerialNumber, error, sendInfo.Data.ToArray().ToHexString());
                                                }
                                                else
                                                {
                                                    Log.Error("EsDevice Write Failed SN: {SERIAL} Error: {error}", _Device.Info.SerialNumber, error);
                                                }
                                                ErrorHandler();
                                            }

                                            // The deadline is set after the write returns, even on
                                            // failure. The response timeout therefore counts from
                                            // the end of the write, and a failed request is later
                                            // reported through Timedout by the cleanup thread.
                                            if (sendInfo != null && sendInfo.ResponseExpected)
                                            {
                                                _AwitingResponses[nextAwaitIndex.Value].SetExpiry(ResponseTimeoutMilliSeconds);
                                            }

                                            // Only an actual write attempt ends the inner loop.
                                            // Otherwise the loop waits for the next item with the
                                            // same slot index.
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                if (sendInfo != null)
                                {
                                    Log.Error(ex, "EsDevice WriteThread Exception SN: {SERIAL} Data: {DATA}", _Device.Info.SerialNumber, sendInfo.Data.ToArray().ToHexString());
                                }
                                else
                                {
                                    Log.Error(ex, "EsDevice WriteThread Exception SN: {SERIAL}", _Device.Info.SerialNumber);
                                }
                            }
                        }
                    }
                    else
                    {
                        Log.Error("EsDevice Await Index Null SN: {SERIAL}", _Device.Info.SerialNumber);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "EsDevice Write Thread SN: {SERIAL} Exception", _Device.Info.SerialNumber);
                }
            }

            Log.Error("EsDevice Close Write Thread");
        }

        /// <summary>
        /// Polls the in endpoint with a fixed 250 ms timeout into a 100-byte buffer. A timeout is a
        /// normal idle pass and does not count as an error.
        /// </summary>
        private void ReadThread()
        {
            var token = _ReadThreadToken;

            while (!token.IsCancellationRequested)
            {
                _ReadThreadTick++;

                if (_Reconnecting)
                {
                    Thread.Sleep(500);
                    continue;
                }

                try
                {
                    if (_InEndpoint == null)
                    {
                        continue;
                    }

                    var data = new byte[100];
                    int length = 0;

                    if (_Device.IsOpen)
                    {
                        var error = _In?.Read(data, 250, out length);
                        if (error != Error.Success && error != Error.Timeout)
                        {
                            Log.Error("EsDevice Read Failed SN: {SERIAL} Error: {error}", _Device.Info.SerialNumber, error);
                            ErrorHandler();
                        }
                        else if (error != Error.Timeout && length != 0)
                        {
                            // Only a successful read that returned data clears the count. Errors
                            // from both threads therefore accumulate toward a reconnect across any
                            // stretch with no received data.
                            _ErrorCount = 0;
                        }
                        if (length > 0)
                        {
                            // The same ReadInfo, with a single shared read cursor, is wrapped in
                            // each event raised for this packet. A handler that reads from it
                            // moves the position seen by later handlers.
                            var readInfo = new ReadInfo(data, length);
                            ReceivedAnyData?.Invoke(this, new ReadInfoEventArgs(readInfo));
                            if (readInfo.IsResponseToRequest)
                            {
                                var echo = readInfo.Echo;
                                if (echo != null)
                                {
                                    // The echo byte indexes the slot array directly. A value of 16
                                    // or more throws IndexOutOfRangeException, which the catch
                                    // below logs.
                                    var index = echo.Value;
                                    var response = _AwitingResponses[index];
                                    var info = response.WriteInfo;
                                    // The slot is emptied before the callback runs, so the write
                                    // thread can reuse the index and the cleanup thread no longer
                                    // holds the request. A reply for a slot that is already free
                                    // finds a null WriteInfo and only raises the events.
                                    response.Empty();
                                    info?.ReceivedResponse(readInfo);
                                }

                                // Raised for every response, including one without an echo byte.
                                ReceivedResponseData?.Invoke(this, new ReadInfoEventArgs(readInfo));
                            }
                            else
                            {
                                ReceivedUnsolicitedData?.Invoke(this, new ReadInfoEventArgs(readInfo));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "EsDevice ReadThread SN: {SERIAL} Exception", _Device.Info.SerialNumber);
                }
            }

            Log.Error("EsDevice Close Read Thread");
        }

        /// <summary>
        /// Checks every slot each 50 ms. With the default 500 ms timeout, a missing reply is
        /// reported roughly 500 to 550 ms after its write returned.
        /// </summary>
        private void AwaitCleanupThread()
        {
            var token = _AwaitCleanupThreadToken;

            while (!token.IsCancellationRequested)
            {
                for (int i = 0; i < AWAIT_Response_SIZE; i++)
                {
                    _AwitingResponses[i].CleanupIfExpired();
                }

                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The old handle's serial number, VID and PID are captured before the handle is disposed.
        /// With a blank serial number no search runs and _Reconnecting stays set, so both I/O
        /// threads stay paused. Otherwise, matching VID/PID devices are scanned every 3 seconds
        /// until one opens with the same serial number. Its interface and pipes are then set up
        /// again, and the I/O threads resume after a further 500 ms.
        /// </summary>
        private void ReconnectThread(CancellationToken token)
        {
            Task.Run(() =>
            {
                var serial = _Device.Info.SerialNumber;
                var vid = _Device.Info.VendorId;
                var pid = _Device.Info.ProductId;

                Log.Information("EsDevice Reconnect SN: {SERIAL}", serial);

                if (!string.IsNullOrWhiteSpace(serial))
                {
                    bool found = false;
                    try
                    {
                        _Device.ResetDevice();
                        _Device.Close();
                        _Device.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "EsDevice Reconnect Dispose SN: {SERIAL} Exception", serial);
                    }
                    while (!token.IsCancellationRequested && !found)
                    {
                        var rawDevicesList = GetRawDevices(vid, pid);
                        foreach (var device in rawDevicesList)
                        {
                            try
                            {
                                if (vid == device.Info.VendorId)
                                {
                                    if (pid == device.Info.ProductId)
                                    {
                                        // A device that opens but does not match is closed again.
                                        // A matched device becomes _Device and stays open.
                                        if (device.TryOpen())
                                        {
                                            if (device.Info.SerialNumber != null && device.Info.SerialNumber.Equals(serial))
                                            {
                                                Log.Information("EsDevice Found Match SN: {SERIAL}", serial);

                                                // Found A Match
                                                _Device = device;
                                                SetupInterface();
                                                SetupPipes();

                                                Thread.Sleep(500);

                                                _ErrorCount = 0;
                                                found = true;
                                                // The flag is cleared only after the interface and
                                                // pipes are reopened, so the I/O threads resume on
                                                // the new endpoints.
                                                _Reconnecting = false;

                                                DeviceReconnected?.Invoke(this, EventArgs.Empty);

                                                break;
                                            }
                                            else
                                            {
                                                device.Close();
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Information("EsDevice ReconnectThread Exception SN: {SERIAL} EX: {Exception}", serial, ex.ToString());
                            }
                        }

                        // This sleep also runs once after a match, before the while condition ends
                        // the loop.
                        Thread.Sleep(3000);
                    }
                }
            }, token);
        }

        /// <summary>
        /// Returns the lowest free index, or null when all 16 slots are busy. For example, with
        /// slots 0 and 1 busy it returns 2.
        /// </summary>
        private byte? GetNextAvalibleAwaitIndex()
        {
            byte? ret = null;

            for (int i = 0; i < AWAIT_Response_SIZE; i++)
            {
                if (_AwitingResponses[i].IsFree)
                {
                    ret = (byte)i;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Called from both I/O threads. The 11th error triggers a reconnect, since the count must
        /// exceed 10. Further errors while reconnecting only raise the count, which a completed
        /// reconnect resets.
        /// </summary>
        private void ErrorHandler()
        {
            _ErrorCount++;

            if (!_Reconnecting)
            {
                if (_ErrorCount > 10)
                {
                    _Reconnecting = true;

                    DeviceUnplugged?.Invoke(this, EventArgs.Empty);

                    StartReconnect();
                }
            }
        }

        /// <summary>
        /// The token comes from the shared source, so Dispose also stops the reconnect search.
        /// ReconnectThread starts another task itself, so this call returns at once.
        /// </summary>
        private void StartReconnect()
        {
            _ReconnectThreadToken = _CancellationTokenSource.Token;
            Task.Run(() =>
            {
                ReconnectThread(_ReconnectThreadToken);
            });
        }
        #endregion Methods

        #region Public Functions
        public void ResetDevice()
        {
            _Device.ResetDevice();
        }

        /// <summary>
        /// Writes on the bulk-out pipe with a fixed 1 second timeout. The transfer's error code is
        /// discarded, and 0 is returned when no bulk-out pipe was opened.
        /// </summary>
        public int WriteBulk(byte[] data)
        {
            int transLength = 0;
            _BulkOut?.Write(data, 1000 /* 1sec Timeout*/, out transLength);
            return transLength;
        }

        /// <summary>
        /// The enqueue must come before the semaphore release, so a woken write thread finds the
        /// item.
        /// </summary>
        public void Write(WriteInfo data)
        {
            _WriteQueue.Enqueue(data);
            _WriteSempahore.Release();
        }

        /// <summary>
        /// Works like WriteBulk but takes a caller-supplied timeout and also requires the endpoint
        /// info. Only the transferred byte count is returned.
        /// </summary>
        public int BulkWrite(byte[] data, int timeout = 1000)
        {
            int transLength = 0;
            if (_BulkOutEndpoint != null)
            {
                _BulkOut?.Write(data, timeout, out transLength);
            }
            return transLength;
        }
        /// <summary>
        /// Returns how many bytes went into buffer, or 0 when no bulk-in pipe exists. A read error
        /// is not reported.
        /// </summary>
        public int BulkRead(byte[] buffer, int timeout = 1000)
        {
            int readLength = 0;
            if (_BulkInEndpoint != null)
            {
                _BulkIn?.Read(buffer, timeout, out readLength);
            }
            return readLength;
        }

        public void BulkReadFlush()
        {
            _BulkIn?.ReadFlush();
        }
        #endregion Public Functions

        #region Static Functions

        /// <summary>
        /// An unsupported VID/PID pair returns 0 without enumerating. Otherwise this counts
        /// matching devices without opening them.
        /// </summary>
        public static int GetDeviceCount(ushort vid, ushort pid)
        {
            int deviceCount = 0;

            // Do we support the device we are looking for?
            var connectionParamters = ConnectionParameters.GetConnectionParameters(vid, pid);

            if (connectionParamters != null)
            {
                if (_Context == null)
                {
                    _Context = new UsbContext();
                }
                var usbDeviceCollection = _Context.List();
                foreach (var device in usbDeviceCollection)
                {
                    if (device.VendorId == vid && device.ProductId == pid)
                    {
                        deviceCount++;
                    }
                }
            }

            return deviceCount;
        }

        /// <summary>
        /// Each match becomes a running EsDevice with its own threads. A device that fails to open
        /// is logged and skipped, so the list can be shorter than GetDeviceCount.
        /// </summary>
        public static List<EsDevice> GetDevices(ushort vid, ushort pid)
        {
            var deviceList = new List<EsDevice>();

            Stopwatch timeElapsed = Stopwatch.StartNew();

            // Do we support the device we are looking for?
            var connectionParamters = ConnectionParameters.GetConnectionParameters(vid, pid);

            if (connectionParamters != null)
            {
                if (_Context == null)
                {
                    _Context = new UsbContext();
                }
                var usbDeviceCollection = _Context.List();
                foreach (var device in usbDeviceCollection)
                {
                    Log.Information("USB {VendorID}:{ProductID}", device.VendorId.ToString("X4"), device.ProductId.ToString("X4"));
                    if (device.VendorId == vid && device.ProductId == pid)
                    {
                        // This is our VID/PID
                        try
                        {
                            deviceList.Add(new EsDevice(device, connectionParamters));
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "EsDevice Error opening device");
                        }
                    }
                }
            }

            timeElapsed.Stop();

            return deviceList;
        }

        /// <summary>
        /// Unlike GetDevices, this neither checks support nor opens devices; callers open what they
        /// use.
        /// </summary>
        public static List<IUsbDevice> GetRawDevices(ushort vid, ushort pid)
        {
            var deviceList = new List<IUsbDevice>();

            if (_Context == null)
            {
                _Context = new UsbContext();
            }
            var usbDeviceCollection = _Context.List();
            foreach (var device in usbDeviceCollection)
            {
                if (device.VendorId == vid && device.ProductId == pid)
                {
                    // This is our VID/PID
                    try
                    {
                        deviceList.Add(device);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "EsDevice Error opening device");
                    }
                }
            }

            return deviceList;
        }
        #endregion Static Functions

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Cancels the shared token, waits 100 ms for the loops to notice, then closes the device.
        /// Later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _CancellationTokenSource.Cancel();

                    Thread.Sleep(100);

                    _Device.Close();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable Support
    }

    public static class ExtensionMethods
    {
        /// <summary>
        /// Writes two uppercase hex digits per byte with no separators: {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        public static string ToHexString(this byte[] array)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < array.Length; i++)
            {
                sb.AppendFormat("{0:X2}", array[i]);
            }
            return sb.ToString();
        }
    }
}
