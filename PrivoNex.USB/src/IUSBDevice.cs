/*
 * Declares the contract for a USB device connection. It raises separate events for all received
 * data, unsolicited data and response data, and for unplug and reconnect. It exposes timeouts and
 * thread tick counters, and accepts writes as WriteInfo packets.
 */
using System;

namespace PrivoNex.USB {
    public interface IUSBDevice : IDisposable {
        event EventHandler<ReadInfoEventArgs> ReceivedAnyData;
        event EventHandler<ReadInfoEventArgs> ReceivedUnsolicitedData;
        event EventHandler<ReadInfoEventArgs> ReceivedResponseData;
        event EventHandler<EventArgs> DeviceUnplugged;
        event EventHandler<EventArgs> DeviceReconnected;

        uint ResponseTimeoutMilliSeconds { get; set; }
        int OutTimeoutMilliSeconds { get; set; }
        int InTimeoutMilliSeconds { get; set; }
        string SerialNumber { get; }
        bool Reconnecting { get; }
        uint WriteThreadTick { get; }
        uint ReadThreadTick { get; }

        void ResetDevice();

        void Write(WriteInfo data);


    }
}
