/*
 * Builds outgoing stored-point command packets without sending them. Each public method starts a
 * WriteInfo through CommandStart, which writes the stored-points command byte and then the
 * sub-command byte, and then appends its arguments in the order the device expects. The
 * StoredPointsConvert created in the constructor and exposed through Convert decodes the matching
 * replies.
 */
using PrivoNex.USB;

namespace Obvavia.Motion8.Commands;

public class StoredPointsCommand
{
    /// <summary>
    /// Created once per command builder and returned by Convert on every access.
    /// </summary>
    private readonly StoredPointsConvert _Convert;
    public StoredPointsCommand()
    {
        _Convert = new StoredPointsConvert();
    }

    public StoredPointsConvert Convert => _Convert;

    public WriteInfo GetInfo() =>
        CommandStart(Commands.StoredPointsCmd.Info);

    /// <summary>
    /// Uses the same Add sub-command as Add but sends only the device byte, with no flags,
    /// positions, category or other flags.
    /// </summary>
    public WriteInfo AddCurrent(Device device)
    {
        WriteInfo info = CommandStart(Commands.StoredPointsCmd.Add);
        info.Add((byte)device);
        return info;
    }

    /// <summary>
    /// Packet layout: device, flags, four Int32 positions, category byte, then UInt32 other flags.
    /// The (byte) cast keeps only the low 8 bits of AxisFlags.
    /// </summary>
    public WriteInfo Add(Device device, AxisFlags flags, int p0, int p1, int p2, int p3, byte categoryId, uint otherFlags)
    {
        WriteInfo info = CommandStart(Commands.StoredPointsCmd.Add);
        info.Add((byte)device);
        info.Add((byte)flags);
        info.Add(p0);
        info.Add(p1);
        info.Add(p2);
        info.Add(p3);
        info.Add(categoryId);
        info.Add(otherFlags);
        return info;
    }

    /// <summary>
    /// Addresses a point by UInt16 position, whereas DeleteId, GetId and GotoId use a UInt32 id.
    /// </summary>
    public WriteInfo Delete(Device device, ushort index)
    {
        WriteInfo info = CommandStart(Commands.StoredPointsCmd.Delete);
        info.Add((byte)device);
        info.Add(index);
        return info;
    }

    public WriteInfo DeleteId(Device device, uint id)
    {
        WriteInfo info = CommandStart(Commands.StoredPointsCmd.DeleteId);
        info.Add((byte)device);
        info.Add(id);
        return info;
    }

    /// <summary>
    /// Unlike Add, the id follows the device byte and comes before the flags. The remaining fields
    /// keep Add's order.
    /// </summary>
    public WriteInfo EditId(Device device, uint id, AxisFlags flags, int p0, int p1, int p2, int p3, byte categoryId, uint otherFlags)
    {
        WriteInfo info = CommandStart(Commands.StoredPointsCmd.EditId);
        info.Add((byte)device);
        info.Add(id);
        info.Add((byte)flags);
        info.Add(p0);
        info.Add(p1);
        info.Add(p2);
        info.Add(p3);
        info.Add(categoryId);
        info.Add(otherFlags);
        return info;
    }

    /// <summary>
    /// The old index goes before the new one. Swapping the arguments moves the other point.
    /// </summary>
    public WriteInfo Move(Device device, ushort oldIndex, ushort newIndex)
    {
        WriteInfo info = CommandStart(Commands.StoredPointsCmd.Move);
        info.Add((byte)device);
        info.Add(oldIndex);
        info.Add(newIndex);
        return info;
    }

    public WriteInfo Get(Device device, ushort index)
    {
        WriteInfo info = CommandStart(Commands.StoredPointsCmd.Get);
        info.Add((byte)device);
        info.Add(index);
        return info;
    }

    public WriteInfo GetId(Device device, uint id)
    {
        WriteInfo info = CommandStart(Commands.StoredPointsCmd.GetId);
        info.Add((byte)device);
        info.Add(id);
        return info;
    }

    public WriteInfo Clear(Device device)
    {
        WriteInfo info = CommandStart(Commands.StoredPointsCmd.Clear);
        info.Add((byte)device);
        return info;
    }

    public WriteInfo Goto(Device device, ushort index)
    {
        WriteInfo info = CommandStart(Commands.StoredPointsCmd.Goto);
        info.Add((byte)device);
        info.Add(index);
        return info;
    }

    public WriteInfo GotoNext(Device device)
    {
        WriteInfo info = CommandStart(Commands.StoredPointsCmd.GotoNext);
        info.Add((byte)device);
        return info;
    }

    public WriteInfo GotoPrevious(Device device)
    {
        WriteInfo info = CommandStart(Commands.StoredPointsCmd.GotoPrevious);
        info.Add((byte)device);
        return info;
    }

    public WriteInfo GotoId(Device device, uint id)
    {
        WriteInfo info = CommandStart(Commands.StoredPointsCmd.GotoId);
        info.Add((byte)device);
        info.Add(id);
        return info;
    }

    public WriteInfo History(Device device)
    {
        WriteInfo info = CommandStart(Commands.StoredPointsCmd.History);
        info.Add((byte)device);
        return info;
    }

    /// <summary>
    /// Header order is the stored-points command byte, then the sub-command byte. Every packet
    /// built here starts with these two bytes.
    /// </summary>
    private WriteInfo CommandStart(Commands.StoredPointsCmd command)
    {
        WriteInfo info = new WriteInfo();
        info.Add((byte)Commands.Cmd.StoredPoints);
        info.Add((byte)command);
        return info;
    }
}
