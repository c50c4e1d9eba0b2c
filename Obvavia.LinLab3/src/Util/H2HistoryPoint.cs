/*
 * Records a bath and heater temperature pair stamped with the local time at construction; the
 * timestamp can be reassigned later.
 */
using System;

namespace Obvavia.LinLab3.Util;

public class H2HistoryPoint
{
    public H2HistoryPoint(double bath, double heater)
    {
        DateTime = DateTime.Now;
        BathTemperature = bath;
        HeaterTemperature = heater;
    }

    public DateTime DateTime { get; set; }
    public double BathTemperature { get; set; }
    public double HeaterTemperature { get; set; }
}
