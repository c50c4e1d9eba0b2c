/*
 * Holds one stored point read from a file. Its name, four position values and category byte are
 * fixed at construction, and it also has an optional ID that can be set afterwards.
 */
namespace Obvavia.LinLab3.Util;

class FileStoredPoint
{
    /// <summary>
    /// Stays null until an ID is assigned after the point is created.
    /// </summary>
    uint? _ID;

    string _Name;
    double _Position0;
    double _Position1;
    double _Position2;
    double _Position3;
    byte _CategoryID;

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
