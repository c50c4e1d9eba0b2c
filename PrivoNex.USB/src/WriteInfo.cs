/*
 * Builds an outgoing byte packet and lets a caller wait for its reply. The Add overloads append
 * values as bytes. A caller blocks in AwaitResponse or AwaitResponseAsync on a semaphore that
 * ReceivedResponse or Timedout releases. ReceivedResponse stores the reply in ReadInfo before
 * waking the waiter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PrivoNex.USB {
    /// <summary>
    /// Implementing IEnumerable together with the Add overloads lets C# collection-initializer
    /// syntax build a packet, for example new WriteInfo { (byte)1, true }.
    /// </summary>
    public class WriteInfo : System.Collections.IEnumerable {
        readonly List<byte> _Data;
        /// <summary>
        /// Count starts at 0 with a maximum of 1, so a waiter blocks until exactly one release
        /// occurs.
        /// </summary>
        SemaphoreSlim _Semaphore;
        ReadInfo _ReadInfo;

        public WriteInfo() {
            ResponseExpected = true;
            _Data = new List<byte>();
            _Semaphore = new SemaphoreSlim(0, 1);
            ResetSemaphone();
        }
        public WriteInfo(byte[] data) : this() {
            _Data.AddRange(data);
        }

        public bool ResponseExpected {
            get; set;
        }

        public List<byte> Data {
            get { return _Data; }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _Data.GetEnumerator();

        public ReadInfo ReadInfo {
            get { return _ReadInfo; }
            set { _ReadInfo = value; }
        }

        /// <summary>
        /// Swaps in a fresh zero-count semaphore, so the next wait blocks until a new signal
        /// arrives.
        /// </summary>
        public void ResetSemaphone() {
            _Semaphore = new SemaphoreSlim(0, 1);
        }

        public void Add(byte value) {
            _Data.Add(value);
        }

        public void Add(bool value) {
            _Data.Add((byte)(value ? 1 : 0));
        }

        /// <summary>
        /// BitConverter uses machine byte order, so on a little-endian host 0x0102 appends 0x02
        /// then 0x01.
        /// </summary>
        public void Add(UInt16 value) {
            _Data.AddRange(BitConverter.GetBytes(value));
        }
        public void Add(UInt32 value) {
            _Data.AddRange(BitConverter.GetBytes(value));
        }
        public void Add(UInt64 value) {
            _Data.AddRange(BitConverter.GetBytes(value));
        }
        public void Add(Int16 value) {
            _Data.AddRange(BitConverter.GetBytes(value));
        }
        public void Add(Int32 value) {
            _Data.AddRange(BitConverter.GetBytes(value));
        }
        public void Add(Int64 value) {
            _Data.AddRange(BitConverter.GetBytes(value));
        }
        public void Add(float value) {
            _Data.AddRange(BitConverter.GetBytes(value));
        }
        public void Add(double value) {
            _Data.AddRange(BitConverter.GetBytes(value));
        }

        /// <summary>
        /// ReadInfo is set before the release, so a woken waiter sees it. A second signal overflows
        /// the maximum of 1 and is silently dropped.
        /// </summary>
        public void ReceivedResponse(ReadInfo readInfo) {
            _ReadInfo = readInfo;
            try {
                _Semaphore.Release();
            }
            catch (SemaphoreFullException) { }
        }

        /// <summary>
        /// Wakes the waiter without touching ReadInfo, which keeps any earlier value or stays null.
        /// </summary>
        public void Timedout() {
            try {
                _Semaphore.Release();
            }
            catch (SemaphoreFullException) { }
        }

        /// <summary>
        /// The bool from Wait is discarded and cancellation is swallowed. The method returns
        /// normally whether a signal arrived, the timeout elapsed or the token was cancelled.
        /// </summary>
        public void AwaitResponse(int timeout, CancellationToken token) {
            try {
                _Semaphore.Wait(timeout, token);
            }
            catch (OperationCanceledException) { }
        }

        public async Task AwaitResponseAsync(int timeout, CancellationToken token) {
            try {
                await _Semaphore.WaitAsync(timeout, token);
            }
            catch (OperationCanceledException) { }
        }
    }
}
