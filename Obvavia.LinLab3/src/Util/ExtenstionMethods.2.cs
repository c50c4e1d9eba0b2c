/*
 * Extension helpers. One pair thins time-stamped history lists, so a point is kept only when
 * enough time has passed since the last kept point. The others classify device types: which types
 * belong to the PPL reset group, and which priority number each type has. All are pure functions
 * except the list helpers, which add to the list they are given.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using LiveChartsCore.Defaults;
using Obvavia.HardwareInterface;
using Obvavia.Motion2;
using Obvavia.Orca;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvavia.LinLab3.Util
{
    public static class ExtenstionMethods
    {
        #region for List DateTimePoint

        /// <summary>
        /// Appends the point only when it is strictly more than elapsedMilliSeconds newer than the
        /// last element; an empty list always takes the first point. Only the last element is
        /// compared, so the list is assumed to be in time order.
        /// </summary>
        public static void AddIfTimeHasElapsed(this List<DateTimePoint> list, DateTimePoint point, int elapsedMilliSeconds)
        {
            if (list.Count == 0)
            {
                list.Add(point);
                return;
            }

            DateTimePoint last = list.Last();

            // Strict comparison: with the last point at t=0 ms and elapsedMilliSeconds 500, a
            // point at 500 ms is dropped and one at 501 ms is kept.
            if (point.DateTime - last.DateTime > TimeSpan.FromMilliseconds(elapsedMilliSeconds))
                list.Add(point);
        }

        /// <summary>
        /// Same thinning rule as the DateTimePoint overload, applied to H2HistoryPoint lists.
        /// </summary>
        public static void AddIfTimeHasElapsed(this List<H2HistoryPoint> list, H2HistoryPoint point, int elapsedMilliSeconds)
        {
            if (list.Count == 0)
            {
                list.Add(point);
                return;
            }

            H2HistoryPoint last = list.Last();

            if (point.DateTime - last.DateTime > TimeSpan.FromMilliseconds(elapsedMilliSeconds))
                list.Add(point);
        }

        #endregion for List DateTimePoint

        #region for DeviceType reset

        /// <summary>
        /// Nullable overload: null gives false; any other value is tested against the same five
        /// types as the non-nullable overload below.
        /// </summary>
        public static bool PPLResetTypes(this DeviceType? type)
        {
            if (type == null)
                return false;

            switch (type)
            {
                case DeviceType.Motion1LTE:
                case DeviceType.Motion4LTE:
                case DeviceType.OrcaFlash:
                case DeviceType.HT102:
                case DeviceType.OrcaFlashExp:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True only for Motion1LTE, Motion4LTE, OrcaFlash, HT102 and OrcaFlashExp.
        /// </summary>
        public static bool PPLResetTypes(this DeviceType type)
        {
            switch (type)
            {
                case DeviceType.Motion1LTE:
                case DeviceType.Motion4LTE:
                case DeviceType.OrcaFlash:
                case DeviceType.HT102:
                case DeviceType.OrcaFlashExp:
                    return true;
                default:
                    return false;
            }
        }

        #endregion for DeviceType reset

        #region for DeviceType

        /// <summary>
        /// Maps each device type to a fixed priority number. Several types share a value
        /// (Motion8ETH, MotionX, PatchtoolX, OrcaFlashLTE and Motion4MK2 all give 12). Any type not
        /// listed falls to the default of 13, which is the same value Motion4Backlit gets.
        /// </summary>
        public static int GetPriority(this DeviceType type)
        {
            switch (type)
            {
                case DeviceType.Motion2Classic: return 9;
                case DeviceType.Motion2Backlit: return 3;
                case DeviceType.Motion4: return 4;
                case DeviceType.Motion4Backlit: return 13;
                case DeviceType.Motion2TS: return 10;
                case DeviceType.Motion2BacklitTS: return 7;
                case DeviceType.Motion3: return 8;
                case DeviceType.Motion8USB: return 11;
                case DeviceType.Motion8RS232: return 4;
                case DeviceType.Motion2LTE: return 5;
                case DeviceType.Motion1LTE: return 1;
                case DeviceType.Motion4LTE: return 2;
                case DeviceType.Motion3LTE: return 6;
                case DeviceType.Motion8ETH: return 12;
                case DeviceType.MotionX: return 12;
                case DeviceType.Patchtool2: return 10;
                case DeviceType.PatchtoolX: return 12;
                case DeviceType.OrcaFlash: return 1;
                case DeviceType.OrcaFlashLTE: return 12;
                case DeviceType.HT102: return 1;
                case DeviceType.OrcaFlashExp: return 2;
                case DeviceType.Motion4MK2: return 12;
                default: return 13;
            }
        }

        #endregion for DeviceType
    }
}
