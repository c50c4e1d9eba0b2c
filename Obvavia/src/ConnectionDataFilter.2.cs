/*
 * Suppresses data events by the first word of the sent text, using a caller-editable list of
 * command names.
 */
namespace Obvavia;

public class ConnectionDataFilter
{
	private readonly List<string> _IgnoreCommands;

    public ConnectionDataFilter()
    {
        _IgnoreCommands = [];
    }

    public List<string> IgnoreCommands
	{
		get
		{
			return _IgnoreCommands;
		}
	}

	/// <summary>
	/// Null or blank SendText is always ignored. Otherwise the first token is matched exactly,
	/// case-sensitively, against IgnoreCommands; for example, "POS\t1" gives "POS".
	/// </summary>
	public bool ShouldIgnore(ConnectionDataEventArgs e)
	{
		if (e.SendText == null)
		{
			return true;
		}

		string? command = GetCommand(e.SendText);

		if (command == null)
		{
			return true;
		}

		return _IgnoreCommands.Contains(command);
	}

	private static string? GetCommand(string line)
	{
		if (string.IsNullOrWhiteSpace(line))
		{
			return null;
		}

		// If the line starts with whitespace, the first token is an empty string.
		return line.Split()[0];
	}
}
