namespace Obvavia;

/// <summary>
/// Represents the response received from the <see cref="ICommandResponder"/>.
/// </summary>
public interface IResponseConverter
{
	/// <summary>
	/// the input string.
	/// </summary>
	public string InputString { get; set; }

	/// <summary>
	/// A value indicating that the response is an error code.
	/// </summary>
	bool IsError { get; }
	/// <summary>
	/// The error code if the response contains an error, else zero.
	/// </summary>
	int ErrorCode { get; }

	/// <summary>
	/// A value indicating that the response is an acknowledge code.
	/// </summary>
	bool IsAcknowledge { get; }

	/// <summary>
	/// Returns the number of arguments in the response.
	/// </summary>
	int Count { get; }

	/// <summary>
	/// Converts the string input/response value to the specified argument.
	/// </summary>
	/// <typeparam name="T">The type of the struct to convert to.</typeparam>
	/// <param name="argument">The index of the argument.</param>
	/// <returns>The converted value.</returns>
	T GetArgument<T>(int argument);

	/// <summary>
	/// Shown callers index GetArgument from zero: PID gains read 0, 1 and 2 after checking that
	/// Count is 3. This variant takes no index.
	/// </summary>
	T GetNextArgument<T>();

	/// <summary>
	/// Returns an unsigned integer representing the hex string.
	/// </summary>
	/// <param name="argument">The hex string.</param>
	/// <returns>The converted unsigned integer.</returns>
	uint GetHex(int argument);
	uint GetNextHex();

	byte[] GetHexArray(int argument);

	T[] GetArray<T>();
}
