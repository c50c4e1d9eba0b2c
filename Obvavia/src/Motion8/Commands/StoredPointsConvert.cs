/*
 * Decodes stored-point replies: a per-device collection summary, a single stored point, a history
 * list, and a bare id. Each method reads the ReadInfo sequentially and keeps no state.
 */
using Obvavia.Motion8;
using Obvavia.Motion8.Backup;
using PrivoNex.USB;
using System.Collections.Generic;
using System.Linq;

namespace Obvavia.Motion8.Commands;

public class StoredPointsConvert
{
    public StoredPointsConvert()
    {
    }

    /// <summary>
    /// Each record is 23 bytes (2+2+1+4×4+2), and a trailing partial record is left unread. The
    /// device comes from the record's position, so the first record is device 0 and the second
    /// device 1. The id is read before oldId but passed after it.
    /// </summary>
    public List<StoredPointCollectionInfo> StoredPointCollectionInfo(ReadInfo info)
    {
        List<StoredPointCollectionInfo> items = [];
        byte i = 0;
        while (info.RemainingBytes >= 23)
        {
            ushort id = info.GetNextUInt16();
            ushort oldId = info.GetNextUInt16();
            AxisFlags axisFlags = (AxisFlags)info.GetNextByte();
            int p0 = info.GetNextInt32();
            int p1 = info.GetNextInt32();
            int p2 = info.GetNextInt32();
            int p3 = info.GetNextInt32();
            ushort otherFlags = info.GetNextUInt16();

            items.Add(new StoredPointCollectionInfo((Device)i, oldId, id, axisFlags, p0, p1, p2, p3, otherFlags));
            i++;
        }
        return items;
    }

    public StoredPoint StoredPoint(ReadInfo read)
    {
        ushort id = read.GetNextUInt16();
        uint date = read.GetNextUInt32();
        int p0 = read.GetNextInt32();
        int p1 = read.GetNextInt32();
        int p2 = read.GetNextInt32();
        int p3 = read.GetNextInt32();
        AxisFlags axisFlags = (AxisFlags)read.GetNextByte();
        byte categoryId = read.GetNextByte();
        uint otherFlags = read.GetNextUInt32();

        return new StoredPoint(id, date, p0, p1, p2, p3, axisFlags, categoryId, otherFlags);
    }

    /// <summary>
    /// Every 4 bytes make one event, so 10 remaining bytes give 2 events and 2 unread bytes. Events
    /// of type None are dropped, and the rest are sorted by ID in ascending order.
    /// </summary>
    public StoredPointHistory[] History(ReadInfo read)
    {
        int eventCount = read.RemainingBytes / 4;

        List<StoredPointHistory> events = [];
        for (int i = 0; i < eventCount; i++)
        {
            StoredPointHistory e = new(read.GetNextUInt32());
            if (e.Type != StoredPointHistoryType.None)
            {
                events.Add(e);
            }
        }

        return events.OrderBy(i => i.ID).ToArray();
    }

    /// <summary>
    /// The whole reply is one UInt32 id, with no device byte.
    /// </summary>
    public uint ReadId(ReadInfo read) =>
        read.GetNextUInt32();
}
