/*
 * Logs rack temperature readings to a CSV file, with one background loop per rack. Start records
 * the rack's UID in a static list, so each rack is logged at most once. A task then writes a
 * header, and after that a row every ten seconds whenever the rack reports temperatures.
 * SetUserTemperature stores a value per UID, and the loop adds it to each later row.
 */
using CsvHelper;
using Obvavia.Motion8;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Obvavia.LinLab3.Util
{
    /// <summary>
    /// Represents one CSV row: CsvHelper turns each public property into a column, and the
    /// timestamp is the moment the object is built.
    /// </summary>
    public class TemperatureLog
    {
        private DateTime _DateTime;
        private Temperatures _Temperatures;

        public TemperatureLog(Temperatures temperatures, double? user = null)
        {
            _DateTime = DateTime.Now;
            _Temperatures = temperatures;
            UserTemperature = user;
        }

        public DateTime DateTime => _DateTime;
        public int Thermistor0 => _Temperatures.Thermistor0;
        public int Thermistor1 => _Temperatures.Thermistor1;
        public FanSpeed FanSpeed => _Temperatures.FanSpeed;
        public TemperatureControlMode TemperatureControlMode => _Temperatures.ControlMode;
        public double? UserTemperature { get; set; }
    }

    public static class TemperatureLogging
    {
        private static List<string> _LoggingRacks;
        private static Dictionary<string, double> _UserTemperatures;

        public static void SetUserTemperature(Motion8Rack rack, double temperature)
        {
            // Created on first use, since either method may be called first.
            if (_UserTemperatures is null) _UserTemperatures = new();

            string? serial = rack.UidString;
            if (serial is null) return;

            _UserTemperatures[serial] = temperature;
        }

        public static void Start(Motion8Rack rack, string path)
        {
            if (_LoggingRacks is null) _LoggingRacks = new();
            if (_UserTemperatures is null) _UserTemperatures = new();

            string? rackUid = rack.UidString;
            // A rack without a UID is not logged.
            if (rackUid is null) return;

            // UIDs are never removed, so a second Start for the same rack does nothing, even when
            // given a different path.
            if (_LoggingRacks.Contains(rackUid))
            {
                return;
            }

            _LoggingRacks.Add(rackUid);

            Task.Run(() =>
            {
                using (StreamWriter writer = new StreamWriter(path))
                {
                    using (CsvWriter csvWriter = new CsvWriter(writer, CultureInfo.InvariantCulture, false))
                    {
                        writer.AutoFlush = true;
                        csvWriter.WriteHeader<TemperatureLog>();
                        csvWriter.NextRecord();

                        // Has no exit condition, so the task keeps logging until the process ends.
                        while (true)
                        {
                            if (rack.Temperatures is not null)
                            {
                                TemperatureLog log;
                                // Rows written before any SetUserTemperature call for this rack
                                // leave UserTemperature empty.
                                if (_UserTemperatures.TryGetValue(rackUid, out double user))
                                {
                                    log = new TemperatureLog(rack.Temperatures, user);
                                }
                                else
                                {
                                    log = new TemperatureLog(rack.Temperatures);
                                }

                                csvWriter.WriteRecord(log);
                                csvWriter.NextRecord();
                                csvWriter.Flush();
                            }

                            // Samples are ten seconds apart; while Temperatures is null, rows are
                            // skipped rather than delayed.
                            Thread.Sleep(10000);
                        }
                    }
                }
            });
        }
    }
}
