using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Obvavia.Motion2
{
    /// <summary>
    /// Mirrors the device's stored points. Names and categories are kept here, not read from the
    /// device, and survive each reload by matching point Id.
    /// </summary>
    public class M2StoredPointCollection : IEnumerable<M2StoredPoint>
    {
        private readonly Motion2Device _Device;
        private readonly List<M2StoredPoint> _Points;
        private M2VolatileInfo? _VolatilieInfo = null;
        /// <summary>
        /// Only ever increases, so a default number is not reused after its point is removed.
        /// </summary>
        private uint _NameNumber;

        public event EventHandler<EventArgs>? Changed;

        public M2StoredPointCollection(Motion2Device device)
        {
            _Device = device;
            _Points = new List<M2StoredPoint>();
            _NameNumber = 1; // Start nameing stored points from 1
        }

        public int Count => _Points.Count;

        public void ProcessVolatileInfo(M2VolatileInfo info)
        {
            // This runs on every poll, so the full reload happens only on the first call or when
            // the device's memory hash changes.
            if (_VolatilieInfo == null || _VolatilieInfo.MemoryTotalHash != info.MemoryTotalHash)
            {
                // One position read is shared by every point loaded in this pass.
                M2PositionInfo position = _Device.Interface.GetPositionInfo();
                List<M2StoredPoint> storedPoints = new List<M2StoredPoint>();
                // The index advances only after a successful read, so the list holds points 0 to
                // MemoryCount-1 in order.
                for (int i = 0; i < info.MemoryCount;)
                {
                    M2StoredPoint? point = _Device.Interface.GetMemoryPoint(i);
                    if (point != null)
                    {
                        point.UpdatePositionInfo(position);
                        storedPoints.Add(point);
                        i++;
                    }
                    else
                    {
                        // The index wasn't an integer, so most likely our reading of the data got mixed up.
                        // Abandon this pass; the hash is not stored, so the next poll tries again.
                        Log.Information("(Device {localID}) StoredPointsCollection ProcessInfo point load failed", _Device.ConnectionName);
                        return;
                    }
                }

                //
                // We need to sync the list of stored points and the name of each.
                //

                // Get a list of the names being used and the point Ids of the previous stored positions.
                Dictionary<int, string> names = new Dictionary<int, string>();
                // A category is recorded for every previous point, but a name only where it was
                // non-null.
                Dictionary<int, byte> categories = new Dictionary<int, byte>();
                foreach (var existingPoint in _Points)
                {
                    if (existingPoint.Name != null)
                    {
                        names[existingPoint.Id] = existingPoint.Name;
                    }

                    categories[existingPoint.Id] = existingPoint.CategoryId;
                }


                // Update the stored points list
                _Points.Clear();
                // Points with an unseen Id get the next default name. For example, with the
                // counter at 3, two new points become "Point 3" and "Point 4" and the counter ends
                // at 5.
                foreach (var point in storedPoints)
                {
                    // Add a name to the point
                    if (names.ContainsKey(point.Id))
                    {
                        // We already know the name of the point
                        point.Name = names[point.Id];
                    }
                    else
                    {
                        // The number is a default name
                        point.Name = $"Point {_NameNumber}";
                        _NameNumber++;
                    }

                    if (categories.ContainsKey(point.Id))
                    {
                        point.CategoryId = categories[point.Id];
                    }
                    else
                    {
                        // Points new to this collection start in category 0.
                        point.CategoryId = 0;
                    }


                    _Points.Add(point);
                }

                // The snapshot is stored only after the list is rebuilt, so a throw above leaves
                // the old hash and the next poll tries again.
                _VolatilieInfo = info;
                // Raised only after a reload, on the thread that called this method.
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Refreshes position data on the points already held, without reading them from the device
        /// again.
        /// </summary>
        public void UpdatePositionInfo(M2PositionInfo positionInfo)
        {
            foreach (var point in _Points)
            {
                point.UpdatePositionInfo(positionInfo);
            }
        }

        public IEnumerator<M2StoredPoint> GetEnumerator()
        {
            return _Points.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _Points.GetEnumerator();
        }
    }
}
