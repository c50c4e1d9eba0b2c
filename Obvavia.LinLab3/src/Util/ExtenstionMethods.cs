using LiveChartsCore.Defaults;
using Obvavia.Motion8.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvavia.LinLab3.Util;

/// <summary>
/// Sampling helpers for chart history plus per-device-type lookups.
/// </summary>
public static class ExtenstionMethods
{
    /// <summary>
    /// Adds a point to the list if the last point in the list occurred more than <paramref name="elapsedMilliSeconds"/> ago.
    /// </summary>
    /// <param name="list">The list to add to</param>
    /// <param name="point">The point to add</param>
    /// <param name="elapsedMilliSeconds">The minimum amount of time that must have elapsed in milliseconds</param>
    public static void AddIfTimeHasElapsed(this List<DateTimePoint> list, DateTimePoint point, int elapsedMilliSeconds)
    {
        // The first point is always kept, so an empty list always gains one entry.
        if (list.Count == 0)
        {
            list.Add(point);
        }
        else
        {
            DateTimePoint last = list.Last();

            // Strictly greater: with 1000 ms, points 1000 ms apart are skipped and points 1001 ms
            // apart are added.
            if (point.DateTime - last.DateTime > TimeSpan.FromMilliseconds(elapsedMilliSeconds))
            {
                list.Add(point);
            }
        }
    }

    /// <summary>
    /// Adds a point to the list if the last point in the list occurred more than <paramref name="elapsedMilliSeconds"/> ago.
    /// </summary>
    /// <param name="list">The list to add to</param>
    /// <param name="point">The point to add</param>
    /// <param name="elapsedMilliSeconds">The minimum amount of time that must have elapsed in milliseconds</param>
    public static void AddIfTimeHasElapsed(this List<H2HistoryPoint> list, H2HistoryPoint point, int elapsedMilliSeconds)
    {
        if (list.Count == 0)
        {
            list.Add(point);
        }
        else
        {
            H2HistoryPoint last = list.Last();

            if (point.DateTime - last.DateTime > TimeSpan.FromMilliseconds(elapsedMilliSeconds))
            {
                list.Add(point);
            }
        }
    }

    /// <summary>
    /// True if the device type has velocity limits that apply at low resolution, otherwise false
    /// </summary>
    public static bool PPLResetTypes(this DeviceType? type)
    {
        // A null type counts as not in the set.
        if (type.HasValue)
        {
            switch (type.Value)
            {
                case DeviceType.SensapexMM:
                case DeviceType.UslMultiSlide:
                case DeviceType.Obvavia5AChannel:
                case DeviceType.ObvaviaFilterWheel:
                case DeviceType.ObvaviaShutter:
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True if the device type has velocity limits that apply at low resolution, otherwise false
    /// </summary>
    public static bool PPLResetTypes(this DeviceType type)
    {
        switch (type)
        {
            case DeviceType.SensapexMM:
            case DeviceType.UslMultiSlide:
            case DeviceType.Obvavia5AChannel:
            case DeviceType.ObvaviaFilterWheel:
            case DeviceType.ObvaviaShutter:
                return true;
        }

        return false;
    }

    /// <summary>
    /// Several types share a priority, so sorting by it alone leaves ties in no fixed order.
    /// </summary>
    public static int GetPriority(this DeviceType type)
    {
        //0 is highest, 13 is lowest
        switch (type)
        {
            case DeviceType.Motion6Xy:
                return 9;
            case DeviceType.PatchAmp1:
                return 3;
            case DeviceType.Motorized2P:
                return 4;
            case DeviceType.MotorizedZ400:
                return 13;
            case DeviceType.PatchStar:
                return 10;
            case DeviceType.Smc100:
                return 7;
            case DeviceType.LtcUcu1000:
                return 8;
            case DeviceType.SensapexUMP:
                return 11;
            case DeviceType.ObvaviaPatch:
                return 4;
            case DeviceType.Lutz:
                return 5;
            case DeviceType.SensapexMM:
                return 1;
            case DeviceType.UslMultiSlide:
                return 2;
            case DeviceType.LtcSsm1000:
                return 6;
            case DeviceType.HexamotionController:
                return 12;
            case DeviceType.MD285:
                return 12;
            case DeviceType.MD225:
                return 10;
            case DeviceType.SensapexuM:
                return 12;
            case DeviceType.Obvavia5AChannel:
                return 1;
            case DeviceType.SensapexUTE:
                return 12;
            case DeviceType.ObvaviaFilterWheel:
                return 1;
            case DeviceType.ObvaviaShutter:
                return 2;
            case DeviceType.UslMpc320:
                return 12;
            default:
                return 13;
        }
    }
}
