/*
 * Keeps a local copy of a Motion8Device's stored points in step with the device. Each
 * StoredPointCollectionInfo passed to ProcessInfo is compared with the last one seen. A new axis
 * set remaps Axis0 to Axis3, a new CRC or count triggers either a replay of the device's point
 * history or a full point-by-point reload, and new offsets are pushed into every point. Names live
 * only on this side, so they are carried over by Id on reload and kept on edits.
 */
using Obvavia.Motion8.Utils;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

#nullable disable
namespace Obvavia.Motion8
{
    public class StoredPointCollection : IEnumerable<StoredPoint>, IEnumerable
    {
        private readonly Motion8Device _Device;
        /// <summary>
        /// Null until the first sync, so the first info that has points always differs and forces a
        /// sync.
        /// </summary>
        private ushort? _LastCrc;
        private ushort? _LastCount;
        private readonly List<StoredPoint> _Points;
        private AxisFlags _LastAxisFlags;
        private Axis _Axis0;
        private Axis _Axis1;
        private Axis _Axis2;
        private Axis _Axis3;
        private int _Position0Offset;
        private int _Position1Offset;
        private int _Position2Offset;
        private int _Position3Offset;
        /// <summary>
        /// Holds the sync ID of the last applied history entry or reload; history IDs wrap from
        /// 8191 back to 0.
        /// </summary>
        private ushort? _SyncId;
        private uint _NameNumber;

        public event EventHandler<EventArgs> Changed;

        public event EventHandler<EventArgs> AxisFlagsChanged;

        public StoredPointCollection(Motion8Device device)
        {
            _Device = device;
            _Points = new List<StoredPoint>();
            _NameNumber = 1U;
        }

        public Axis Axis0 => _Axis0;

        public Axis Axis1 => _Axis1;

        public Axis Axis2 => _Axis2;

        public Axis Axis3 => _Axis3;

        public int Count => _Points.Count;

        public ushort? LastCrc => _LastCrc;

        public void ProcessInfo(StoredPointCollectionInfo info)
        {
            // An empty info returns at once when no count has been seen yet or the last count was
            // zero, skipping even the axis and offset checks.
            if (info.Count == (ushort)0)
            {
                if (_LastCount == 0 || !_LastCount.HasValue)
                {
                    return;
                }
            }
            if (_LastAxisFlags != info.AxisFlags)
            {
                _LastAxisFlags = info.AxisFlags;
                // The axes fill the four slots in list order. Slots with no axis become Axis.None,
                // and any fifth or later axis is dropped.
                List<Axis> axes = info.AxisFlags.GetAxes();
                _Axis0 = axes.Count<Axis>() > 0 ? axes[0] : Axis.None;
                _Axis1 = axes.Count<Axis>() > 1 ? axes[1] : Axis.None;
                _Axis2 = axes.Count<Axis>() > 2 ? axes[2] : Axis.None;
                _Axis3 = axes.Count<Axis>() > 3 ? axes[3] : Axis.None;
                EventHandler<EventArgs> axisFlagsChanged = this.AxisFlagsChanged;
                if (axisFlagsChanged != null)
                {
                    axisFlagsChanged((object)this, EventArgs.Empty);
                }
            }
            if (_LastCrc != info.Crc || _LastCount != info.Count)
            {
                Log.Information<string>("(Device {localID}) StoredPointsCollection ProcessInfo sync required", _Device.LocalID);
                Log.Information<string, ushort, ushort>("(Device {localID}) StoredPointsCollection Info:{CRC}, {Count}", _Device.LocalID, info.Crc, info.Count);
                // History is replayed only while the device's sync ID is fewer than 15 past the
                // last sync's. For example, last 100: 110 replays, 115 reloads.
                int syncLimit = _SyncId.GetValueOrDefault() + 15;
                // A last count of zero forces a reload, but a null last count does not, because a
                // lifted comparison with null is false. A sync ID at or beyond the window also
                // forces a reload.
                bool reload = _LastCount == 0 || !((int)info.SyncId < syncLimit);
                if (!reload)
                {
                    // Replay edits the local list in place. A true result means the replayed
                    // list's CRC does not match the device's, so a full reload follows.
                    reload = this.SyncWithHistory(info);
                }
                if (reload)
                {
                    ReloadPoints(info);
                }
                EventHandler<EventArgs> changed = this.Changed;
                if (changed != null)
                {
                    changed((object)this, EventArgs.Empty);
                }

                // Set here as well as in ReloadPoints, because the replay path does not record
                // them.
                _LastCrc = new ushort?(info.Crc);
                _LastCount = new ushort?(info.Count);
            }
            if (_Position0Offset == info.Offset0 && _Position1Offset == info.Offset1 && _Position2Offset == info.Offset2 && _Position3Offset == info.Offset3)
            {
                return;
            }

            _Position0Offset = info.Offset0;
            _Position1Offset = info.Offset1;
            _Position2Offset = info.Offset2;
            _Position3Offset = info.Offset3;
            foreach (StoredPoint point in _Points)
            {
                point.UpdateOffsets(info);
            }
            EventHandler<EventArgs> changed1 = this.Changed;
            if (changed1 == null)
            {
                return;
            }

            changed1((object)this, EventArgs.Empty);
        }

        private void ReloadPoints(StoredPointCollectionInfo info)
        {
            List<StoredPoint> storedPointList = new List<StoredPoint>();
            // Makes one device read per index, from 0 up to info.Count minus 1; a count of 0
            // yields an empty list.
            for (ushort index = 0; (int)index < (int)info.Count; ++index)
            {
                StoredPoint storedPoint = _Device.GetStoredPoint(index);
                storedPoint.UpdateOffsets(info);
                storedPointList.Add(storedPoint);
            }
            // Collects names from the old list keyed by Id. If two old points share an Id, the
            // later one's name wins, and points with no match are named in AddPoint.
            Dictionary<uint, string> dictionary = new Dictionary<uint, string>();
            foreach (StoredPoint point in _Points)
            {
                dictionary[point.Id] = point.Name;
            }
            _Points.Clear();
            foreach (StoredPoint p in storedPointList)
            {
                if (dictionary.ContainsKey(p.Id))
                {
                    p.Name = dictionary[p.Id];
                }
                AddPoint(p);
            }
            // Later history replays start from this ID.
            _LastCrc = new ushort?(info.Crc);
            _LastCount = new ushort?(info.Count);
            _SyncId = new ushort?(info.SyncId);
        }

        /// <summary>
        /// Fetches the device's history and applies, in array order, each entry whose ID equals the
        /// next expected one, advancing the expected ID after each match; entries with other IDs
        /// are skipped. The expected ID starts one past the last sync ID, or at 0 if there is none,
        /// and wraps at 8192, so a last ID of 8191 starts at 0. Afterwards the sync ID jumps to
        /// info.SyncId, and the method returns whether the local CRC still differs from the
        /// device's.
        /// </summary>
        private bool SyncWithHistory(StoredPointCollectionInfo info)
        {
            StoredPointHistory[] storedPointHistory = _Device.GetStoredPointHistory();
            ushort startID;
            if (!_SyncId.HasValue)
            {
                startID = (ushort)0;
            }
            else
            {
                startID = (ushort)(_SyncId.Value + 1);
                if (startID >= (ushort)8192)
                {
                    startID = (ushort)0;
                }
            }
            StoredPoint movedPoint = (StoredPoint)null;
            foreach (StoredPointHistory entry in storedPointHistory)
            {
                if ((int)entry.ID == (int)startID)
                {
                    switch (entry.Type)
                    {
                        case StoredPointHistoryType.Add:
                            // The index only selects which point to fetch; the point is appended
                            // at the end of the list.
                            StoredPoint addedPoint = _Device.GetStoredPoint(entry.Index);
                            addedPoint.UpdateOffsets(info);
                            AddPoint(addedPoint);
                            break;
                        case StoredPointHistoryType.Edit:
                            StoredPoint editedPoint = _Device.GetStoredPoint(entry.Index);
                            editedPoint.UpdateOffsets(info);
                            // Copies the local name onto the fetched point, so the name survives
                            // the replacement.
                            editedPoint.Name = _Points[(int)entry.Index].Name;
                            _Points[(int)entry.Index] = editedPoint;
                            break;
                        case StoredPointHistoryType.Delete:
                            _Points.RemoveAt((int)entry.Index);
                            break;
                        case StoredPointHistoryType.MoveFrom:
                            // Holds the removed point until a later MoveTo entry reinserts it. A
                            // MoveTo with no preceding MoveFrom inserts nothing.
                            movedPoint = _Points[(int)entry.Index];
                            _Points.RemoveAt((int)entry.Index);
                            break;
                        case StoredPointHistoryType.MoveTo:
                            if (movedPoint != null)
                            {
                                _Points.Insert((int)entry.Index, movedPoint);
                            }
                            break;
                        case StoredPointHistoryType.Clear:
                            _Points.Clear();
                            break;
                        case StoredPointHistoryType.None:
                            break;
                    }
                    ++startID;
                    if (startID >= (ushort)8192)
                    {
                        startID = (ushort)0;
                    }
                }
            }
            _SyncId = new ushort?(info.SyncId);
            return this.CalculateCrc() != info.Crc;
        }

        /// <summary>
        /// Hashes each point's own Crc in list order, high byte first, so reordering changes the
        /// result. A Crc of 0x1234 contributes 0x12 then 0x34, and an empty list hashes an empty
        /// array.
        /// </summary>
        private ushort CalculateCrc()
        {
            List<byte> byteList = new List<byte>();
            foreach (StoredPoint point in _Points)
            {
                byteList.Add((byte)((uint)point.Crc >> 8));
                byteList.Add((byte)((uint)point.Crc & (uint)byte.MaxValue));
            }
            return EsCRC.CalculateCRC16(byteList.ToArray());
        }

        public IEnumerator<StoredPoint> GetEnumerator() => _Points.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _Points.GetEnumerator();

        /// <summary>
        /// Only unnamed points get a default name, "Point 1", "Point 2" and so on. The counter is
        /// never reset, so numbering continues across reloads.
        /// </summary>
        private void AddPoint(StoredPoint p)
        {
            if (p.Name == null)
            {
                p.Name = string.Format("Point {0}", _NameNumber);
                ++_NameNumber;
            }
            _Points.Add(p);
        }
    }
}
