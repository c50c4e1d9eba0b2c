/*
 * Reads and writes stored points as comma-separated text, and sends loaded points to a
 * Motion8Device. The file has a header row that names the axis behind each of four position
 * columns. Load passes the file through LoadLines to get six-field rows, then ReadHeader to check
 * the first row and record the axes, then ProcessLine for each later row; parse problems are
 * collected in Errors rather than thrown. Upload uses the recorded axes and parsed points and
 * writes each device-assigned ID back onto its point, which GetNameDictionary then reads.
 * WriteFile is static and produces the format Load accepts.
 */
using Avalonia.Platform.Storage;
using Obvavia.LinLab3.ViewModels;
using Obvavia.Motion8;
using Obvavia.Motion8.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace Obvavia.LinLab3.Util
{
    internal class StoredPointsFile
    {
        /// <summary>
        /// Collects messages from every stage of a load; entries are only ever added, so a second
        /// Load on the same instance keeps the earlier messages.
        /// </summary>
        private List<string> _Errors;
        public IReadOnlyList<string> Errors { get => _Errors; }

        private List<FileStoredPoint> _Points;
        public List<FileStoredPoint> Points { get => _Points; }

        /// <summary>
        /// Axes named in the four header position columns, in column order; each stays null until a
        /// header is read, or when its letter is not one DecodeAxis knows.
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

        internal async Task<bool> Load(IStorageFile file)
        {
            bool loadSuccess = false;

            List<string[]> rawFile = await LoadLines(file);

            // A file with no usable rows counts as a bad header, and the && keeps ReadHeader from
            // indexing an empty list.
            bool headerLoaded = rawFile.Count > 0 && ReadHeader(rawFile[0]);
            if (!headerLoaded)
            {
                _Errors.Add("Invalid header");
            }
            else
            {
                for (int i = (headerLoaded) ? 1 : 0; i < rawFile.Count; i++)
                {
                    ProcessLine(rawFile[i], i + 1);
                }

                // ProcessLine keeps going after a bad row, so every bad row is reported, but any
                // single error, including one from LoadLines, makes the load fail.
                loadSuccess = _Errors.Count == 0;
            }

            return loadSuccess;
        }

        internal static async Task WriteFile(IStorageFile file, StoredPointsViewModel viewModel)
        {
            // With no points, no stream is opened and nothing is written.
            if (viewModel.Points is null) return;

            await using (Stream stream = await file.OpenWriteAsync())
            using (StreamWriter writer = new StreamWriter(stream))
            {
                // Axis names go inside the parentheses because ReadHeader reads the character
                // right after "Axis0 (" as the axis letter.
                await writer.WriteLineAsync(
                    $"Name, Axis0 ({viewModel.Axis0}), Axis1 ({viewModel.Axis1}), Axis2 ({viewModel.Axis2}), Axis3 ({viewModel.Axis3}), Category,");

                foreach (StoredPointViewModel point in viewModel.Points)
                {
                    // Invariant formatting writes '.' as the decimal separator to match the
                    // invariant parse in ProcessLine; LoadLines strips the trailing comma again.
                    await writer.WriteLineAsync(
                        FormattableString.Invariant($"{point.Name}, {point.Position0}, {point.Position1}, {point.Position2}, {point.Position3}, {point.CategoryID},"));
                }
            }
        }

        private async Task<List<string[]>> LoadLines(IStorageFile file)
        {
            List<string[]> lines = new List<string[]>();

            await using (Stream stream = await file.OpenReadAsync())
            using (StreamReader reader = new StreamReader(stream))
            {
                while (!reader.EndOfStream)
                {
                    string? line = await reader.ReadLineAsync();

                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        line = line.Trim();

                        // Dropping one trailing comma makes "a, 1, 2, 3, 4, 5," split into six
                        // fields instead of seven with an empty last one.
                        if (line.EndsWith(','))
                        {
                            line = line.Remove(line.Length - 1);
                        }

                        string[] samples = Array.ConvertAll(line.Split(','), p => p.Trim());

                        // Reading stops at the first row without exactly six fields; rows read
                        // before it are still returned, but the added error makes Load report
                        // failure.
                        if (samples.Length == 6)
                        {
                            lines.Add(samples);
                        }
                        else
                        {
                            _Errors.Add("Invalid line: " + line);
                            break;
                        }
                    }
                }

                return lines;
            }
        }

        private bool ReadHeader(string[] header)
        {
            // Names are compared case-insensitively, and the axis columns only need to start with
            // the expected prefix.
            bool success = header[0].ToLower() == "name" &&
                           header[1].ToLower().StartsWith("axis0 (") &&
                           header[2].ToLower().StartsWith("axis1 (") &&
                           header[3].ToLower().StartsWith("axis2 (") &&
                           header[4].ToLower().StartsWith("axis3 (") &&
                           header[5].ToLower() == "category";

            if (success)
            {
                // Index 7 is the character just past the seven-character prefix, so "Axis0 (X)"
                // gives 'X'.
                _Axis0 = DecodeAxis(header[1][7]);
                _Axis1 = DecodeAxis(header[2][7]);
                _Axis2 = DecodeAxis(header[3][7]);
                _Axis3 = DecodeAxis(header[4][7]);
            }

            return success;
        }

        private Axis? DecodeAxis(char axis)
        {
            // Upper and lower case map to the same axis; any other character gives null, which
            // leaves that column out of the flags built in Upload.
            return axis switch
            {
                'X' or 'x' => Axis.X,
                'Y' or 'y' => Axis.Y,
                'Z' or 'z' => Axis.Z,
                'A' or 'a' => Axis.A,
                'C' or 'c' => Axis.C,
                _ => null,
            };
        }

        /// <summary>
        /// Fields are checked left to right, and the first failure ends the row with one error
        /// naming its 1-based column, so only rows where all five values parse become points.
        /// </summary>
        private void ProcessLine(string[] line, int number)
        {
            string name = line[0];

            // Parsing is culture-independent, so '.' is the decimal separator whatever the system
            // locale.
            if (!double.TryParse(line[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double position0))
            {
                CannotParseError("floating point number", number, 2);
                return;
            }

            if (!double.TryParse(line[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double position1))
            {
                CannotParseError("floating point number", number, 3);
                return;
            }

            if (!double.TryParse(line[3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double position2))
            {
                CannotParseError("floating point number", number, 4);
                return;
            }

            if (!double.TryParse(line[4], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double position3))
            {
                CannotParseError("floating point number", number, 5);
                return;
            }

            // The category must be a whole number from 0 to 255, because byte.TryParse fails on
            // anything outside that range.
            if (!byte.TryParse(line[5], out byte categoryID))
            {
                CannotParseError("byte", number, 6);
                return;
            }

            _Points.Add(new FileStoredPoint(name, position0, position1, position2, position3, categoryID));
        }

        private void CannotParseError(string type, int line, int column)
        {
            _Errors.Add($"Invalid {type} (Line {line}, Column {column})");
        }

        internal void Upload(Motion8Device device)
        {
            // Every non-null header axis is ORed into one mask, and that same mask is sent with
            // every point.
            AxisFlags axisFlags = (AxisFlags)0;

            if (_Axis0 is not null) axisFlags |= _Axis0.Value.ToAxisFlags();
            if (_Axis1 is not null) axisFlags |= _Axis1.Value.ToAxisFlags();
            if (_Axis2 is not null) axisFlags |= _Axis2.Value.ToAxisFlags();
            if (_Axis3 is not null) axisFlags |= _Axis3.Value.ToAxisFlags();

            for (int i = 0; i < _Points.Count; i++)
            {
                FileStoredPoint point = _Points[i];
                // Positions pass through MicronsToM8Raw before sending, and the ID the device
                // returns is kept on the point for GetNameDictionary.
                point.ID = device.AddStoredPoint(
                    axisFlags,
                    point.Position0.MicronsToM8Raw(),
                    point.Position1.MicronsToM8Raw(),
                    point.Position2.MicronsToM8Raw(),
                    point.Position3.MicronsToM8Raw(),
                    point.CategoryID,
                    0);
            }
        }

        /// <summary>
        /// Maps device IDs to point names, so it only has entries after Upload; points whose ID is
        /// null are left out, and Dictionary.Add throws if two points share an ID.
        /// </summary>
        internal Dictionary<uint, string> GetNameDictionary()
        {
            Dictionary<uint, string> dictionary = new Dictionary<uint, string>();
            for (int i = 0; i < _Points.Count; i++)
            {
                FileStoredPoint storedPoint = _Points[i];

                if (storedPoint.ID is not null)
                {
                    dictionary.Add(storedPoint.ID.Value, _Points[i].Name);
                }
            }

            return dictionary;
        }
    }
}
