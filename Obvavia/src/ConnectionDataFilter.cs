namespace Obvavia;

public class ConnectionDataFilter
{
	private readonly List<string> _IgnoreCommands;

	public ConnectionDataFilter()
	{
		_IgnoreCommands = [];
	}

	/// <summary> All commands to ignore. Case Sensative.</summary>
	public List<string> IgnoreCommands
	{
		get { return _IgnoreCommands; }
	}

	/// <summary> Filters the Connection Data for any ignore commands. </summary>
	public bool ShouldIgnore(ConnectionDataEventArgs e)
	{
		string? cmd;
		// Null or blank send text counts as ignorable, so such events are always filtered out.
		if (e.SendText == null)
		{
			return true;
		}
		else
		{
			cmd = GetCommand(e.SendText);
		}

		if (cmd == null)
		{
			return true;
		}

		return _IgnoreCommands.Contains(cmd);
	}

	/// <summary> Seperates the Command from the data. </summary>
	private static string? GetCommand(string line)
	{
		if (string.IsNullOrWhiteSpace(line))
			return null;

		// An empty separator array splits on whitespace, and the first token is the command.
		var data = line.Split([]);

		return data[0];
	}
}
