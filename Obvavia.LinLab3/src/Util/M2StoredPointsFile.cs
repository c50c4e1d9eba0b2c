/*
 * Reads and writes stored-point files as comma-separated text with a Name, X, Y, Z, Category
 * header and one point per line. Load reads the file into five-field rows, checks the header, then
 * parses each row into a FileStoredPoint, collecting problems in Errors instead of throwing.
 * Upload then sends each parsed point's position to a Motion2 device and keeps the returned ID on
 * the point, and the two dictionary methods map those IDs to names and categories. WriteFile is
 * static and works from a view model rather than from loaded points.
 */
using Avalonia.Platform.Storage;
using Obvavia.LinLab3.ViewModels;
using Obvavia.Motion2;
using Obvavia.Motion8.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace Obvavia.LinLab3.Util;

class M2StoredPointsFile
{
    /// <summary>
    /// Filled by both LoadLines and ProcessLine; Load treats any entry as failure.
    /// </summary>
    List<string> _Errors;
    List<FileStoredPoint> _Points;

    public M2StoredPointsFile()
    {
        _Errors = new List<string>();
        _Points = new List<FileStoredPoint>();
    }

    public IReadOnlyList<string> Errors => _Errors;
    public List<FileStoredPoint> Points => _Points;

    internal async Task<bool> Load(IStorageFile file)
    {
        bool loadSuccess = false;

        List<string[]> lines = await LoadLines(file);

        // An empty file reports Invalid header. So does a file whose first non-blank line has the
        // wrong field count, because LoadLines then returns no rows.
        bool hasHeader = lines.Count > 0 && ReadHeader(lines[0]);

        if (!hasHeader)
        {
            _Errors.Add("Invalid header");
        }
        else
        {
            // Rows start after the header. i + 1 is a 1-based position that counts only the
            // non-blank lines kept by LoadLines, so it can differ from the file's line number when
            // blank lines occur.
            for (int i = hasHeader ? 1 : 0; i < lines.Count; i++)
            {
                ProcessLine(lines[i], i + 1);
            }

            // A bad row is skipped but still fails the load, while points from the good rows stay
            // in Points.
            loadSuccess = _Errors.Count == 0;
        }

        return loadSuccess;
    }

    internal static async Task WriteFile(IStorageFile file, M2StoredPointsViewModel viewModel)
    {
        // A null point collection writes nothing, not even the header.
        if (viewModel.Points is null) { return; }

        await using (var stream = await file.OpenWriteAsync())
        {
            using (var sw = new System.IO.StreamWriter(stream))
            {
                // The trailing comma matches what LoadLines strips before splitting.
                await sw.WriteLineAsync($"Name, X, Y, Z, Category,");

                foreach (M2StoredPointViewModel vm in viewModel.Points)
                {
                    // Invariant formatting always writes a period as the decimal mark, so
                    // ProcessLine's invariant parse reads the number back the same way in any
                    // culture.
                    await sw.WriteLineAsync(FormattableString.Invariant($"{vm.Name}, {vm.X}, {vm.Y}, {vm.Z}, {vm.CategoryID},"));
                }
            }
        }
    }

    private async Task<List<string[]>> LoadLines(IStorageFile file)
    {
        List<string[]> lines = new List<string[]>();

        await using (var stream = await file.OpenReadAsync())
        {
            using (var sr = new System.IO.StreamReader(stream))
            {
                while (!sr.EndOfStream)
                {
                    string? line = await sr.ReadLineAsync();

                    // Blank and whitespace-only lines are skipped entirely.
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        line = line.Trim();

                        // Only one trailing comma is dropped, so "a, 1, 2, 3, 4," splits into five
                        // fields rather than six with an empty last field.
                        if (line.EndsWith(','))
                        {
                            line = line.Remove(line.Length - 1);
                        }

                        string[] lineParts = Array.ConvertAll(line.Split(','), p => p.Trim());

                        // Any other field count stops reading at that line; the rows read before
                        // it are returned, and the error makes Load fail.
                        if (lineParts.Length == 5)
                        {
                            lines.Add(lineParts);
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

    private bool ReadHeader(string[] header)
    {
        // Name and Category must match exactly apart from case, while the axis columns only need
        // to start with x, y or z, so a header such as "X (um)" passes.
        return header[0].ToLower() == "name" && header[1].ToLower().StartsWith("x") && header[2].ToLower().StartsWith("y") && header[3].ToLower().StartsWith("z") && header[4].ToLower() == "category";
    }

    private void ProcessLine(string[] line, int number)
    {
        string name = line[0];
        double x, y, z;

        // Parsing uses the invariant culture, matching how WriteFile formats the numbers.
        if (!double.TryParse(line[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out x))
        {
            // Columns are reported 1-based, so X is column 2.
            CannotParseError("floating point number", number, 2);
            return;
        }


        if (!double.TryParse(line[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out y))
        {
            CannotParseError("floating point number", number, 3);
            return;
        }


        if (!double.TryParse(line[3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out z))
        {
            CannotParseError("floating point number", number, 4);
            return;
        }

        byte category;

        // The category must be a whole number from 0 to 255; this overload parses with the current
        // culture.
        if (!byte.TryParse(line[4], out category))
        {
            CannotParseError("byte", number, 5);
            return;
        }


        // The fourth position is always 0 because the file holds only three axes.
        _Points.Add(new FileStoredPoint(name, x, y, z, 0, category));
    }

    private void CannotParseError(string type, int line, int column)
    {
        _Errors.Add($"Invalid {type} (Line {line}, Column {column})");
    }

    /// <summary>
    /// Meant to run after Load. Points are sent in file order, and a null response leaves that
    /// point's ID null, so the point is left out of both dictionaries.
    /// </summary>
    internal void Upload(Motion2Device device)
    {
        for (int i = 0; i < _Points.Count; i++)
        {
            FileStoredPoint p = _Points[i];

            // Positions are converted from microns to raw device units, and the fourth position is
            // not sent.
            Xyz<int> position = new Xyz<int>(p.Position0.MicronsToM8Raw(), p.Position1.MicronsToM8Raw(), p.Position2.MicronsToM8Raw());

            var response = device.AddStoredPoint(position);

            if (response != null)
            {
                p.ID = (uint)response.Value;
            }
        }
    }

    internal Dictionary<uint, string> GetNameDictionary()
    {
        Dictionary<uint, string> nameDictionary = new Dictionary<uint, string>();

        for (int i = 0; i < _Points.Count; i++)
        {
            FileStoredPoint p = _Points[i];

            if (p.ID.HasValue)
            {
                // Dictionary.Add throws if two points received the same ID.
                nameDictionary.Add(p.ID.Value, _Points[i].Name);
            }
        }

        return nameDictionary;
    }

    internal Dictionary<uint, byte> GetCategoryDictionary()
    {
        Dictionary<uint, byte> categoryDictionary = new Dictionary<uint, byte>();

        for (int i = 0; i < _Points.Count; i++)
        {
            FileStoredPoint p = _Points[i];

            if (p.ID.HasValue)
            {
                categoryDictionary.Add(p.ID.Value, _Points[i].CategoryID);
            }
        }

        return categoryDictionary;
    }
}
