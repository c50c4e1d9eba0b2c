/*
 * Event data that carries one volatile-state snapshot to NewVolatileData subscribers.
 */
using System;

namespace Obvavia.Motion2
{
    public class M2VolatileInfoEventArgs : EventArgs
    {
        public M2VolatileInfo VolatileInfo { get; }

        public M2VolatileInfoEventArgs(M2VolatileInfo info)
        {
            VolatileInfo = info;
        }
    }
}
