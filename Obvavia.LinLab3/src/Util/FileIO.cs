/*
 * Reads and writes comma-separated stored-point files for two device families, and logs rack
 * temperatures to CSV in the background. StoredPointsFile handles six-field lines (name, four
 * positions, category) whose header also names the axis behind each position column;
 * M2StoredPointsFile handles five-field lines (name, X, Y, Z, category). For either class, Load
 * fills Errors and Points. Upload then sends each point to a device and stores the returned ID,
 * and the dictionary getters map those IDs back to file data, so Upload must run before them.
 * WriteFile is static and writes from a view model instead.
 */
using Avalonia.Platform.Storage;
using Obvavia.LinLab3.ViewModels;
using Obvavia.Motion2;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Obvavia.LinLab3.Util
{
    /// <summary>
    /// One parsed row. Position3 is 0 for rows from the five-field format.
    /// </summary>
    internal class FileStoredPoint
    {
        /// <summary>
        /// Stays null until an Upload call assigns the ID the device returned; only points with an
        /// ID appear in the dictionaries.
        /// </summary>
        private uint? _ID;
        private string _Name;
        private double _Position0;
        private double _Position1;
        private double _Position2;
        private double _Position3;
        private byte _CategoryID;

        public FileStoredPoint(string name, double position0, double position1, double position2, double position3, byte category)
        {
            _ID = null;
            _Name = name;
            _Position0 = position0;
            _Position1 = position1;
            _Position2 = position2;
            _Position3 = position3;
            _CategoryID = category;
        }

        public uint? ID { get => _ID; set => _ID = value; }
        public string Name => _Name;
        public double Position0 => _Position0;
        public double Position1 => _Position1;
        public double Position2 => _Position2;
        public double Position3 => _Position3;
        public byte CategoryID => _CategoryID;
    }

    /// <summary>
    /// Six-field stored-point file. Load must be called on a fresh instance, since Errors and
    /// Points only ever grow.
    /// </summary>
    internal class StoredPointsFile
    {
        private List<string> _Errors;
        private List<FileStoredPoint> _Points;

        /// <summary>
        /// Axis for each position column, decoded from the header; null when the header letter is
        /// not recognised.
        /// </summary>
        private Axis? _Axis0;
        private Axis? _Axis1;
        private Axis? _Axis2;
        private Axis? _Axis3;

        internal StoredPointsFile()
        {
            _Errors = new List<string>();
            _Points = new List<FileStoredPoint>();

            _Axis0 = null;
            _Axis1 = null;
            _Axis2 = null;
            _Axis3 = null;
        }

        #region Public Property

        public IReadOnlyList<string> Errors => _Errors;
        public List<FileStoredPoint> Points => _Points;

        #endregion Public Property

        #region Load from file

        /// <summary>
        /// Returns true only when the header is valid and no line produced an error. Points that
        /// parsed before a failure remain in Points even when the result is false.
        /// </summary>
        internal async Task<bool> Load(IStorageFile file)
        {
            bool loadSuccess = false;

            // Load all lines into a list of string arrays.
            List<string[]> lines = await LoadLines(file);

            // Check the header is correct.
            // If so the remove that line and process the rest (points and Axis!!!)
            if (lines.Count > 0 && ReadHeader(lines[0]))
            {
                // The number passed on is the 1-based position among non-blank lines, with the
                // header as 1, so blank lines in the file are not counted in error messages.
                for (int i = 1; i < lines.Count; i++)
                    ProcessLine(lines[i], i + 1);

                // LoadLines may already have recorded an invalid-line error, which makes the load
                // fail even though the header was fine.
                loadSuccess = _Errors.Count == 0;
            }
            else
            {
                _Errors.Add("Invalid header");
            }

            return loadSuccess;
        }

        /// <summary>
        /// Splits every non-blank line into trimmed fields. Reading stops at the first line without
        /// exactly six fields, so later lines are neither read nor reported.
        /// </summary>
        private async Task<List<string[]>> LoadLines(IStorageFile file)
        {
            List<string[]> lines = new List<string[]>();

            using (Stream stream = await file.OpenReadAsync())
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    while (!streamReader.EndOfStream)
                    {
                        string line = await streamReader.ReadLineAsync();

                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            line = line.Trim();

                            // WriteFile ends every line with a comma; removing one trailing comma
                            // keeps "a, 1, 2, 3, 4, 5," at six fields rather than seven.
                            if (line.EndsWith(','))
                                line = line.Remove(line.Length - 1);

                            string[] points = line.Split(',').Select(p => p.Trim()).ToArray();

                            if (points.Length == 6)
                            {
                                lines.Add(points);
                            }
                            else
                            {
                                _Errors.Add("Invalid line: " + line);
                                break;
                            }
                        }
                    }
                }
            }

            return lines;
        }

        /// <summary>
        /// Field names are matched case-insensitively. The four axis fields only need to start with
        /// "axisN (", and the character just after the parenthesis picks the axis.
        /// </summary>
        private bool ReadHeader(string[] header)
        {
            bool headerIsValid = header[0].ToLower() == "name" &&
                                 header[1].ToLower().StartsWith("axis0 (") &&
                                 header[2].ToLower().StartsWith("axis1 (") &&
                                 header[3].ToLower().StartsWith("axis2 (") &&
                                 header[4].ToLower().StartsWith("axis3 (") &&
                                 header[5].ToLower() == "category";

            if (headerIsValid)
            {
                // Index 7 is the first character after the 7-character prefix "axis0 (": for
                // "Axis0 (X)" it is 'X', which decodes to Axis.X.
                _Axis0 = DecodeAxis(header[1][7]);
                _Axis1 = DecodeAxis(header[2][7]);
                _Axis2 = DecodeAxis(header[3][7]);
                _Axis3 = DecodeAxis(header[4][7]);
            }

            return headerIsValid;
        }

        /// <summary>
        /// Accepts X, Y, Z, A and C in either case; any other character gives null, and that axis
        /// then adds nothing to the upload flags.
        /// </summary>
        private Axis? DecodeAxis(char axis)
        {
            switch (axis)
            {
                case 'X':
                case 'x':
                    return Axis.X;

                case 'Y':
                case 'y':
                    return Axis.Y;

                case 'Z':
                case 'z':
                    return Axis.Z;

                case 'A':
                case 'a':
                    return Axis.A;

                case 'C':
                case 'c':
                    return Axis.C;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Parses the four positions and the category. It stops at the first bad field, records one
        /// error naming its 1-based column (the name is column 1), and adds no point for that line.
        /// </summary>
        private void ProcessLine(string[] line, int number)
        {
            string name = line[0];

            // Numbers are parsed with the invariant culture, which matches the format WriteFile
            // produces.
            if (!double.TryParse(line[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double axis0))
            {
                CannotParseError("floating point number", number, 2);
                return;
            }

            if (!double.TryParse(line[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double axis1))
            {
                CannotParseError("floating point number", number, 3);
                return;
            }

            if (!double.TryParse(line[3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double axis2))
            {
                CannotParseError("floating point number", number, 4);
                return;
            }

            if (!double.TryParse(line[4], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double axis3))
            {
                CannotParseError("floating point number", number, 5);
                return;
            }

            // Category must be an integer from 0 to 255, so "256" or "-1" fails.
            if (!byte.TryParse(line[5], out byte category))
            {
                CannotParseError("byte", number, 6);
                return;
            }

            _Points.Add(new FileStoredPoint(name, axis0, axis1, axis2, axis3, category));
        }

        private void CannotParseError(string type, int line, int column)
        {
            _Errors.Add($"Invalid {type} (Line {line}, Column {column})");
        }

        #endregion Load from file

        #region Save to file

        /// <summary>
        /// Writes nothing when the view model has no point list. Each axis is written inside "AxisN
        /// (...)" so that ReadHeader can read the axis back from the character after the
        /// parenthesis.
        /// </summary>
        internal static async Task WriteFile(IStorageFile file, StoredPointsViewModel viewModel)
        {
            if (viewModel.Points == null)
                return;

            using (Stream stream = await file.OpenWriteAsync())
            {
                using (StreamWriter streamWriter = new StreamWriter(stream))
                {
                    await streamWriter.WriteLineAsync($"Name, Axis0 ({viewModel.Axis0}), Axis1 ({viewModel.Axis1}), Axis2 ({viewModel.Axis2}), Axis3 ({viewModel.Axis3}), Category,");

                    foreach (StoredPointViewModel point in viewModel.Points)
                    {
                        // Invariant formatting keeps the decimal separator a dot whatever the
                        // current culture, so the numbers split and parse back correctly.
                        await streamWriter.WriteLineAsync(FormattableString.Invariant($"{point.Name}, {point.Position0}, {point.Position1}, {point.Position2}, {point.Position3}, {point.CategoryID},"));
                    }
                }
            }
        }

        #endregion Save to file

        /// <summary>
        /// All decoded header axes are OR-ed into one flag set that is sent with every point. Each
        /// position is converted from microns to device raw units before sending.
        /// </summary>
        internal void Upload(Motion8Device device)
        {
            // Starts with no flags; a null axis contributes nothing.
            AxisFlags axis = 0;

            if (_Axis0 != null)
                axis = axis | _Axis0.Value.ToAxisFlags();

            if (_Axis1 != null)
                axis = axis | _Axis1.Value.ToAxisFlags();

            if (_Axis2 != null)
                axis = axis | _Axis2.Value.ToAxisFlags();

            if (_Axis3 != null)
                axis = axis | _Axis3.Value.ToAxisFlags();

            for (int i = 0; i < _Points.Count; i++)
            {
                FileStoredPoint point = _Points[i];
                // The device's return value is cast to uint and kept as the point's ID for the
                // dictionary getters.
                point.ID = (uint)device.AddStoredPoint(axis, point.Position0.MicronsToM8Raw(), point.Position1.MicronsToM8Raw(), point.Position2.MicronsToM8Raw(), point.Position3.MicronsToM8Raw(), point.CategoryID);
            }
        }

        /// <summary>
        /// Maps device IDs to point names, skipping points without an ID.
        /// </summary>
        internal Dictionary<uint, string> GetNameDictionary()
        {
            Dictionary<uint, string> dictionary = new Dictionary<uint, string>();

            for (int i = 0; i < _Points.Count; i++)
            {
                FileStoredPoint point = _Points[i];

                if (point.ID.HasValue)
                {
                    // Dictionary.Add throws if two points were given the same ID.
                    dictionary.Add(point.ID!.Value, _Points[i].Name);
                }
            }

            return dictionary;
        }

    }

    /// <summary>
    /// Five-field stored-point file (name, X, Y, Z, category). Load, Upload and the dictionary
    /// getters follow the same order and rules as StoredPointsFile, except that the header has no
    /// axis letters.
    /// </summary>
    internal class M2StoredPointsFile
    {
        private List<string> _Errors;
        private List<FileStoredPoint> _Points;

        public M2StoredPointsFile()
        {
            _Errors = new List<string>();
            _Points = new List<FileStoredPoint>();
        }

        #region Public Property

        public IReadOnlyList<string> Errors => _Errors;
        public List<FileStoredPoint> Points => _Points;

        #endregion Public Property

        #region Load from file

        internal async Task<bool> Load(IStorageFile file)
        {
            bool loadSuccess = false;

            // Load all lines into a list of string arrays.
            List<string[]> lines = await LoadLines(file);

            // Check the header is correct.
            // If so the remove that line and process the rest (points and Axis!!!)
            if (lines.Count > 0 && ReadHeader(lines[0]))
            {
                for (int i = 1; i < lines.Count; i++)
                    ProcessLine(lines[i], i + 1);

                loadSuccess = _Errors.Count == 0;
            }
            else
            {
                _Errors.Add("Invalid header");
            }

            return loadSuccess;
        }

        private async Task<List<string[]>> LoadLines(IStorageFile file)
        {
            List<string[]> lines = new List<string[]>();

            using (Stream stream = await file.OpenReadAsync())
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    while (!streamReader.EndOfStream)
                    {
                        string line = await streamReader.ReadLineAsync();

                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            line = line.Trim();

                            if (line.EndsWith(','))
                                line = line.Remove(line.Length - 1);

                            string[] points = line.Split(',').Select(p => p.Trim()).ToArray();

                            // Five fields per line after the trailing comma is removed, matching
                            // the "Name, X, Y, Z, Category," header that WriteFile writes.
                            if (points.Length == 5)
                            {
                                lines.Add(points);
                            }
                            else
                            {
                                _Errors.Add("Invalid line: " + line);
                                break;
                            }
                        }
                    }
                }
            }

            return lines;
        }

        /// <summary>
        /// The position fields only need to start with x, y or z, ignoring case, so "X" and "x
        /// (um)" both pass. No axis data is taken from the header.
        /// </summary>
        private bool ReadHeader(string[] header)
        {
            bool headerIsvalid = header[0].ToLower() == "name" &&
                                 header[1].ToLower().StartsWith("x") &&
                                 header[2].ToLower().StartsWith("y") &&
                                 header[3].ToLower().StartsWith("z") &&
                                 header[4].ToLower() == "category";

            return headerIsvalid;
        }

        private void ProcessLine(string[] line, int number)
        {
            string name = line[0];

            if (!double.TryParse(line[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double x))
            {
                CannotParseError("floating point number", number, 2);
                return;
            }

            if (!double.TryParse(line[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double y))
            {
                CannotParseError("floating point number", number, 3);
                return;
            }

            if (!double.TryParse(line[3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double z))
            {
                CannotParseError("floating point number", number, 4);
                return;
            }

            if (!byte.TryParse(line[4], out byte category))
            {
                CannotParseError("byte", number, 5);
                return;
            }

            // The fourth position is fixed at 0 because this format has only three axes.
            _Points.Add(new FileStoredPoint(name, x, y, z, 0, category));
        }

        private void CannotParseError(string type, int line, int column)
        {
            _Errors.Add($"Invalid {type} (Line {line}, Column {column})");
        }

        #endregion Load from file

        #region Save to file

        /// <summary>
        /// Writes a fixed header, then one invariant-formatted line per point, each ending with a
        /// comma.
        /// </summary>
        internal static async Task WriteFile(IStorageFile file, M2StoredPointsViewModel viewModel)
        {
            if (viewModel.Points == null)
                return;

            using (Stream stream = await file.OpenWriteAsync())
            {
                using (StreamWriter streamWriter = new StreamWriter(stream))
                {
                    await streamWriter.WriteLineAsync($"Name, X, Y, Z, Category,");

                    foreach (M2StoredPointViewModel point in viewModel.Points)
                    {
                        await streamWriter.WriteLineAsync(FormattableString.Invariant($"{point.Name}, {point.X}, {point.Y}, {point.Z}, {point.CategoryID},"));
                    }
                }
            }
        }

        #endregion Save to file

        /// <summary>
        /// Sends X, Y and Z in device raw units; Position3 is not sent.
        /// </summary>
        internal void Upload(Motion2Device device)
        {
            for (int i = 0; i < _Points.Count; i++)
            {
                FileStoredPoint point = _Points[i];
                Xyz<int> raw = new Xyz<int>(
                    point.Position0.MicronsToM8Raw(),
                    point.Position1.MicronsToM8Raw(),
                    point.Position2.MicronsToM8Raw());
                int? id = device.AddStoredPoint(raw);

                // A point whose upload returned no ID keeps a null ID and is left out of both
                // dictionaries.
                if (id.HasValue)
                    point.ID = (uint)id.Value;
            }
        }

        internal Dictionary<uint, string> GetNameDictionary()
        {
            Dictionary<uint, string> dictionary = new Dictionary<uint, string>();

            for (int i = 0; i < _Points.Count; i++)
            {
                FileStoredPoint point = _Points[i];

                if (point.ID.HasValue)
                {
                    dictionary.Add(point.ID!.Value, _Points[i].Name);
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Maps device IDs to category bytes, with the same ID rule and duplicate behaviour as
        /// GetNameDictionary.
        /// </summary>
        internal Dictionary<uint, byte> GetCategoryDictionary()
        {
            Dictionary<uint, byte> dictionary = new Dictionary<uint, byte>();

            for (int i = 0; i < _Points.Count; i++)
            {
                FileStoredPoint point = _Points[i];

                if (point.ID.HasValue)
                {
                    dictionary.Add(point.ID!.Value, _Points[i].CategoryID);
                }
            }

            return dictionary;
        }
    }

    /// <summary>
    /// One temperature sample. The time is taken when the object is created; thermistor, fan and
    /// mode values are read through the stored Temperatures.
    /// </summary>
    public class TemperatureLog
    {
        private DateTime _DateTime;
        private Temperatures _Temperatures;

        public TemperatureLog(Temperatures temperatures, double? user = null)
        {
            // Local time is used for the timestamp, not UTC.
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

    /// <summary>
    /// Runs one background CSV logger per rack, keyed by the rack's UID string. SetUserTemperature
    /// supplies an extra column value for that rack's later records.
    /// </summary>
    public static class TemperatureLogging
    {
        /// <summary>
        /// UIDs of racks with a logger already started; created on first use.
        /// </summary>
        private static List<string> _LoggingRacks;
        /// <summary>
        /// Latest user-entered temperature per rack UID; created on first use by either method.
        /// </summary>
        private static Dictionary<string, double> _UserTemperatures;

        public static void SetUserTemperature(Motion8Rack rack, double temperature)
        {
            if (_UserTemperatures == null)
                _UserTemperatures = new Dictionary<string, double>();

            string uid = rack.UidString;

            _UserTemperatures[uid] = temperature;
        }

        public static void Start(Motion8Rack rack, string path)
        {
            if (_LoggingRacks == null)
                _LoggingRacks = new List<string>();

            if (_UserTemperatures == null)
                _UserTemperatures = new Dictionary<string, double>();

            string rackUid = rack.UidString;

            // A second Start for the same rack does nothing, even if it gives a different path.
            if (_LoggingRacks.Contains(rackUid)) return;

            _LoggingRacks.Add(rackUid);

            // The logger runs on a thread-pool task, so Start returns immediately. The file at
            // path is created or overwritten.
            Task.Run(() =>
            {
                using (StreamWriter stream = new StreamWriter(path))
                {
                    using (CsvHelper.CsvWriter csvWriter = new CsvHelper.CsvWriter(stream, System.Globalization.CultureInfo.InvariantCulture, false))
                    {
                        // With AutoFlush on, each record reaches the file as soon as it is
                        // written.
                        stream.AutoFlush = true;

                        csvWriter.WriteHeader<TemperatureLog>();
                        csvWriter.NextRecord();

                        while (true)
                        {
                            if (rack.Temperatures != null)
                            {
                                TemperatureLog log;

                                // Uses the latest value set for this rack, if any; otherwise
                                // UserTemperature stays null and its column is left empty.
                                if (_UserTemperatures.TryGetValue(rackUid, out double t))
                                {
                                    log = new TemperatureLog(rack.Temperatures, t);
                                }
                                else
                                {
                                    log = new TemperatureLog(rack.Temperatures);
                                }

                                csvWriter.WriteRecord(log);
                                csvWriter.NextRecord();
                            }

                            // Records are spaced about 10 seconds apart. No record is written for
                            // a pass in which rack.Temperatures is null.
                            Thread.Sleep(10000);
                        }
                    }
                }
            });
        }
    }
}
