/*
 * Builds motion-controller command packets and decodes some of their replies. Each public builder
 * calls CommandStart for a fresh WriteInfo that begins with the Move category byte and a
 * subcommand byte. The builder then appends the device byte and its arguments in a fixed order and
 * returns the unsent packet. Getter and setter pairs share one subcommand code and differ only in
 * whether a value follows. MoveConvert reads the matching replies from a ReadInfo.
 */
using PrivoNex.USB;

namespace Obvavia.Motion8.Commands;

public class MoveCommand
{
	/// <summary>
	/// Created once in the constructor and handed out through Convert, so every caller of this
	/// MoveCommand shares the same converter instance.
	/// </summary>
	private readonly MoveConvert _Convert;
	public MoveCommand()
	{
		_Convert = new MoveConvert();
	}
	public MoveConvert Convert => _Convert;

	/// <summary>
	/// Payload after the header is device byte, axis byte, then the int value. VelocityXYZ and
	/// VelocityXYZA use the same subcommand with no axis byte, so only the payload shape tells the
	/// three forms apart.
	/// </summary>
	public WriteInfo Velocity(Device device, Axis axis, int value)
	{
		var info = CommandStart(Commands.MoveCmd.Velocity);
		info.Add((byte)device);
		info.Add((byte)axis);
		info.Add(value);
		return info;
	}

	/// <summary>
	/// Sends x, y and z as three ints straight after the device byte, with no axis selector. The
	/// four-axis form adds a fourth int for a.
	/// </summary>
	public WriteInfo VelocityXYZ(Device device, int x, int y, int z)
	{
		var info = CommandStart(Commands.MoveCmd.Velocity);
		info.Add((byte)device);
		info.Add(x);
		info.Add(y);
		info.Add(z);
		return info;
	}

	public WriteInfo VelocityXYZA(Device device, int x, int y, int z, int a)
	{
		var info = CommandStart(Commands.MoveCmd.Velocity);
		info.Add((byte)device);
		info.Add(x);
		info.Add(y);
		info.Add(z);
		info.Add(a);
		return info;
	}

	/// <summary>
	/// The Relative and Absolute families mirror the Velocity layouts exactly and change only the
	/// subcommand byte.
	/// </summary>
	public WriteInfo RelativeXYZA(Device device, int x, int y, int z, int a)
	{
		var info = CommandStart(Commands.MoveCmd.Relative);
		info.Add((byte)device);
		info.Add(x);
		info.Add(y);
		info.Add(z);
		info.Add(a);
		return info;
	}

	public WriteInfo RelativeXYZ(Device device, int x, int y, int z)
	{
		var info = CommandStart(Commands.MoveCmd.Relative);
		info.Add((byte)device);
		info.Add(x);
		info.Add(y);
		info.Add(z);
		return info;
	}

	public WriteInfo Relative(Device device, Axis axis, int value)
	{
		var info = CommandStart(Commands.MoveCmd.Relative);
		info.Add((byte)device);
		info.Add((byte)axis);
		info.Add(value);
		return info;
	}

	public WriteInfo AbsoluteXYZA(Device device, int x, int y, int z, int a)
	{
		var info = CommandStart(Commands.MoveCmd.Absolute);
		info.Add((byte)device);
		info.Add(x);
		info.Add(y);
		info.Add(z);
		info.Add(a);
		return info;
	}

	public WriteInfo AbsoluteXYZ(Device device, int x, int y, int z)
	{
		var info = CommandStart(Commands.MoveCmd.Absolute);
		info.Add((byte)device);
		info.Add(x);
		info.Add(y);
		info.Add(z);
		return info;
	}

	public WriteInfo Absolute(Device device, Axis axis, int value)
	{
		var info = CommandStart(Commands.MoveCmd.Absolute);
		info.Add((byte)device);
		info.Add((byte)axis);
		info.Add(value);
		return info;
	}

	/// <summary>
	/// All three Step overloads share the Step subcommand and differ only in trailing fields.
	/// Direction goes as one byte and stepSize as an int, so the packet grows from device only to
	/// device, direction and size.
	/// </summary>
	public WriteInfo Step(Device device)
	{
		var info = CommandStart(Commands.MoveCmd.Step);
		info.Add((byte)device);
		return info;
	}

	public WriteInfo Step(Device device, StepDirection direction)
	{
		var info = CommandStart(Commands.MoveCmd.Step);
		info.Add((byte)device);
		info.Add((byte)direction);
		return info;
	}

	public WriteInfo Step(Device device, StepDirection direction, int stepSize)
	{
		var info = CommandStart(Commands.MoveCmd.Step);
		info.Add((byte)device);
		info.Add((byte)direction);
		info.Add(stepSize);
		return info;
	}

	public WriteInfo HomeIn(Device device)
	{
		var info = CommandStart(Commands.MoveCmd.HomeIn);
		info.Add((byte)device);
		return info;
	}

	public WriteInfo HomeOut(Device device)
	{
		var info = CommandStart(Commands.MoveCmd.HomeOut);
		info.Add((byte)device);
		return info;
	}

	public WriteInfo GracefulStop(Device device)
	{
		var info = CommandStart(Commands.MoveCmd.GracefulStop);
		info.Add((byte)device);
		return info;
	}

	public WriteInfo AbruptStop(Device device)
	{
		var info = CommandStart(Commands.MoveCmd.AbruptStop);
		info.Add((byte)device);
		return info;
	}


	/// <summary>
	/// Setter and getter both use the SnailDistance code. The setter adds the distance int after
	/// the axis byte, while GetRemainingSnailDistance stops at the axis.
	/// </summary>
	public WriteInfo SetSnailDistance(Device device, Axis axis, int distance)
	{
		var info = CommandStart(Commands.MoveCmd.SnailDistance);
		info.Add((byte)device);
		info.Add((byte)axis);
		info.Add(distance);
		return info;
	}

	public WriteInfo GetRemainingSnailDistance(Device device, Axis axis)
	{
		var info = CommandStart(Commands.MoveCmd.SnailDistance);
		info.Add((byte)device);
		info.Add((byte)axis);
		return info;
	}

	/// <summary>
	/// SnailStop and SnailGotoPrevious carry only the device byte after their own subcommand codes.
	/// </summary>
	public WriteInfo SnailStop(Device device)
	{
		var info = CommandStart(Commands.MoveCmd.SnailStop);
		info.Add((byte)device);
		return info;
	}

	public WriteInfo SnailGotoPrevious(Device device)
	{
		var info = CommandStart(Commands.MoveCmd.SnailGotoPrevious);
		info.Add((byte)device);
		return info;
	}

	public WriteInfo SetPosition(Device device, Axis axis, int position)
	{
		var info = CommandStart(Commands.MoveCmd.SetPosition);
		info.Add((byte)device);
		info.Add((byte)axis);
		info.Add(position);
		return info;
	}

	/// <summary>
	/// The XYZ and XYZA SetPosition overloads drop the axis byte and list one int per axis in x, y,
	/// z, a order.
	/// </summary>
	public WriteInfo SetPosition(Device device, int x, int y, int z)
	{
		var info = CommandStart(Commands.MoveCmd.SetPosition);
		info.Add((byte)device);
		info.Add(x);
		info.Add(y);
		info.Add(z);
		return info;
	}

	public WriteInfo SetPosition(Device device, int x, int y, int z, int a)
	{
		var info = CommandStart(Commands.MoveCmd.SetPosition);
		info.Add((byte)device);
		info.Add(x);
		info.Add(y);
		info.Add(z);
		info.Add(a);
		return info;
	}

	/// <summary>
	/// The query and MoveToObjective share the Objective code. Only the missing objective byte
	/// marks this packet as a query, and its reply is read with MoveConvert.GetObjective.
	/// </summary>
	public WriteInfo GetCurrentObjective(Device device)
	{
		var info = CommandStart(Commands.MoveCmd.Objective);
		info.Add((byte)device);
		return info;
	}

	public WriteInfo MoveToObjective(Device device, Objective objective)
	{
		var info = CommandStart(Commands.MoveCmd.Objective);
		info.Add((byte)device);
		info.Add((byte)objective);
		return info;
	}

	public WriteInfo MoveToFilter(Device device, Filter filter)
	{
		var info = CommandStart(Commands.MoveCmd.Filter);
		info.Add((byte)device);
		info.Add((byte)filter);
		return info;
	}

	public WriteInfo CondenserHomeIn(Device device)
	{
		var info = CommandStart(Commands.MoveCmd.CondenserHomeIn);
		info.Add((byte)device);
		return info;
	}

	public WriteInfo CondenserHomeOut(Device device)
	{
		var info = CommandStart(Commands.MoveCmd.CondenserHomeOut);
		info.Add((byte)device);
		return info;
	}

	/// <summary>
	/// Writes the Move category byte first and then the subcommand byte. Each builder relies on
	/// this header being in place before it appends the device byte.
	/// </summary>
	WriteInfo CommandStart(Commands.MoveCmd command)
	{
		var info = new WriteInfo();
		info.Add((byte)Commands.Cmd.Move);
		info.Add((byte)command);
		return info;
	}
}

/// <summary>
/// Reads one reply value per call from the ReadInfo passed in. The caller must pair each call with
/// the request that produced that reply.
/// </summary>
public class MoveConvert()
{
	public int RemainingSnailDistance(ReadInfo read)
	{
		// Reads a single Int32 from the reply as the remaining snail distance.
		return read.GetNextInt32();
	}

	public DeviceValue<Objective> GetObjective(ReadInfo read)
	{
		return read.GetDeviceValueObjective();
	}
}
