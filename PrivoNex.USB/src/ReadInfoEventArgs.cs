/*
 * Carries one parsed ReadInfo to EsDevice's received-data event handlers.
 */
using System;

namespace PrivoNex.USB
{
    public class ReadInfoEventArgs : EventArgs
    {
        public ReadInfo ReadInfo { get; set; }

        public ReadInfoEventArgs(ReadInfo readInfo)
        {
            this.ReadInfo = readInfo;
        }
    }
}
