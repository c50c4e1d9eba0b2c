/*
 * Decodes stored-point replies: a per-device summary list, a single point, a filtered and sorted
 * history, and a bare id. Each method reads fields in order from the ReadInfo cursor, so the
 * sequence of GetNext calls is the reply layout.
 */
using Obvavia.Motion2;
using PrivoNex.USB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvavia.Motion8.Commands
{
    public class StoredPointsConvert
    {
        /// <summary>
        /// Each summary record is 23 bytes: 2 for current, 2 for capacity, 1 for flags, 16 for four
        /// positions and 2 for history. Records are read while at least that many bytes remain, and
        /// any shorter tail is ignored.
        /// </summary>
        public List<StoredPointCollectionInfo> StoredPointCollectionInfo(ReadInfo info)
        {
            List<StoredPointCollectionInfo> collectionInfo = new List<StoredPointCollectionInfo>();
            byte index = 0;

            while (info.RemainingBytes >= 23)
            {
                ushort current = info.GetNextUInt16();
                ushort capacity = info.GetNextUInt16();
                AxisFlags flags = (AxisFlags)info.GetNextByte();
                Int32 p0 = info.GetNextInt32();
                Int32 p1 = info.GetNextInt32();
                Int32 p2 = info.GetNextInt32();
                Int32 p3 = info.GetNextInt32();
                ushort history = info.GetNextUInt16();
                // The device is the record's position in the reply, starting at 0. The wire order
                // is current then capacity, but the constructor takes capacity first.
                collectionInfo.Add(new StoredPointCollectionInfo((Device)index, capacity, current, flags, p0, p1, p2, p3, history));

                index++;
            }

            return collectionInfo;
        }

        /// <summary>
        /// A point reply takes 28 bytes: index 2, id 4, positions 16, flags 1, category 1 and other
        /// flags 4. Flags follow the positions here, unlike in the Add request.
        /// </summary>
        public StoredPoint StoredPoint(ReadInfo read)
        {
            ushort index = read.GetNextUInt16();
            uint id = read.GetNextUInt32();
            Int32 p0 = read.GetNextInt32();
            Int32 p1 = read.GetNextInt32();
            Int32 p2 = read.GetNextInt32();
            Int32 p3 = read.GetNextInt32();
            AxisFlags flags = (AxisFlags)read.GetNextByte();
            byte categoryId = read.GetNextByte();
            uint otherFlags = read.GetNextUInt32();

            return new StoredPoint(index, id, p0, p1, p2, p3, flags, categoryId, otherFlags);
        }

        public StoredPointHistory[] History(ReadInfo read)
        {
            // Each entry is 4 bytes, so 10 remaining bytes give 2 entries and the last 2 bytes go
            // unread.
            int count = read.RemainingBytes / 4;

            List<StoredPointHistory> results = new List<StoredPointHistory>();

            for (int i = 0; i < count; i++)
            {
                StoredPointHistory history = new StoredPointHistory(read.GetNextUInt32());
                if (history.Type != StoredPointHistoryType.None)
                {
                    results.Add(history);
                }
            }

            // Entries of type None are dropped, and the rest are sorted by ID in ascending order.
            return results.OrderBy(i => i.ID).ToArray();
        }

        public uint ReadId(ReadInfo read)
        {
            return read.GetNextUInt32();
        }
    }
}
