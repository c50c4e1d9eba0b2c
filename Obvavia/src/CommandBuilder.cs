/*
 * Builds a command as a list of text fields and joins them with tab characters for sending.
 * Numbers are formatted with the en-US culture rather than the current one.
 */
using System.Globalization;

namespace Obvavia;

public class CommandBuilder
{
	private readonly List<string> _Data;

	public CommandBuilder()
	{
		_Data = [];
	}

	public CommandBuilder(string command)
		: this()
	{
		_Data.Add(command);
	}

	/// <summary>
	/// Lets a plain string be used where a CommandBuilder is expected, giving a builder with that
	/// single field.
	/// </summary>
	public static implicit operator CommandBuilder(string command) => new(command);

	public string[] Data
	{
		get { return _Data.ToArray(); }
	}

	public string CommandToSend
	{
		get
		{
			// For example, "MOVE" followed by Add(1.5) and Add(true) gives "MOVE\t1.5\t1".
			return string.Join('\t', Data);
		}
	}

	public void Add(string value)
	{
		_Data.Add(value);
	}

	public void Add(sbyte value)
	{
		_Data.Add(value.ToString(new CultureInfo("en-US")));
	}

	public void Add(byte value)
	{
		_Data.Add(value.ToString(new CultureInfo("en-US")));
	}

	public void Add(short value)
	{
		_Data.Add(value.ToString(new CultureInfo("en-US")));
	}

	public void Add(ushort value)
	{
		_Data.Add(value.ToString(new CultureInfo("en-US")));
	}

	public void Add(int value)
	{
		_Data.Add(value.ToString(new CultureInfo("en-US")));
	}

	public void Add(uint value)
	{
		_Data.Add(value.ToString(new CultureInfo("en-US")));
	}

	public void Add(long value)
	{
		_Data.Add(value.ToString(new CultureInfo("en-US")));
	}

	public void Add(ulong value)
	{
		_Data.Add(value.ToString(new CultureInfo("en-US")));
	}

	public void Add(float value)
	{
		_Data.Add(value.ToString(new CultureInfo("en-US")));
	}

	public void Add(double value)
	{
		_Data.Add(value.ToString(new CultureInfo("en-US")));
	}

	public void Add(bool value)
	{
		// Booleans are sent as 1 or 0, not True or False.
		_Data.Add(value ? "1" : "0");
	}
}
