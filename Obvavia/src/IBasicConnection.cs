using System.IO.Ports;

namespace Obvavia;

/// <summary>
/// Timeouts are in milliseconds. SetTimeouts sets both at once, and Infinite there is
/// SerialPort.InfiniteTimeout, -1. ReadLine may return null on timeout despite its non-nullable
/// type, so callers must check.
/// </summary>
public interface IBasicConnection : IDisposable
{
	#region Getters/Setters

	/// <summary>
	/// Returns the name of the <see cref="IBasicConnection"/> connection.<br></br>
	/// For a <see cref="ComConnection"/>, this is the port name.<br></br>
	/// For a <see cref="CanNetwork"/>, this is the CAN network name.
	/// </summary>
	string ConnectionName { get; }

	/// <summary>
	/// Gets a value indicating the number of bytes in the receive buffer.
	/// </summary>
	uint BytesToRead { get; }
	/// <summary>
	/// Gets or sets a value indicating the number of milliseconds to wait before timing out during a read operation.
	/// </summary>
	int ReadTimeout { get; set; }
	/// <summary>
	/// Gets or sets a value indicating the number of milliseconds to wait before timing out during a write operation.
	/// </summary>
	int WriteTimeout { get; set; }
	/// <summary>
	/// Gets or sets a value that represents the number of stop bits used with each byte.
	/// </summary>
	StopBits StopBits { get; set; }
	/// <summary>
	/// Gets or sets a value indicating the parity checking protocol.
	/// </summary>
	Parity Parity { get; set; }
	/// <summary>
	/// Gets or sets a value indicating the serial baud rate.
	/// </summary>
	int BaudRate { get; set; }

	#endregion Getters/Setters

	#region Send/Receive

	/// <summary>
	/// Writes a specified string and the terminator to the output buffer.
	/// </summary>
	/// <param name="line">The string to write to the output buffer.</param>
	void SendLine(string line);
	/// <summary>
	/// Reads up to the line terminator from the input buffer.
	/// </summary>
	/// <returns>the first string in the input buffer else null if there are none before a timeout occurs.</returns>
	string ReadLine();
	/// <summary>
	/// Writes a specified string with terminator to the output buffer, then reads up to the line terminator from the input buffer.
	/// </summary>
	/// <param name="line">The string to write to the output buffer.</param>
	/// <returns>a string representing the response to the command.</returns>
	string SendLineGetLine(string line);
	/// <summary>
	/// Writes a specified number of bytes to the output buffer, using data from a buffer.
	/// </summary>
	/// <param name="data">The byte array that contains the data to write to the port.</param>
	/// <param name="offset">The zero-based byte offset in the data parameter at which to begin copying bytes to the port.</param>
	/// <param name="count">The number of bytes to write.</param>
	void WriteBytes(byte[] data, int offset, int count);
	/// <summary>
	/// Writes a specified number of bytes to the output buffer, using data from a buffer.
	/// </summary>
	/// <param name="data">The byte array that contains the data to write to the port.</param>
	void WriteBytes(byte[] data);
	/// <summary>
	/// Writes a specified number of bytes to the input buffer, using data from a buffer.
	/// </summary>
	/// <param name="data">The byte array that contains the data to write from the port.</param>
	/// <param name="offset">The zero-based byte offset in the data parameter at which to begin copying bytes to the port.</param>
	/// <param name="count">The number of bytes to write.</param>
	void ReadBytes(byte[] data, int offset, int count);
	/// <summary>
	/// Writes a specified number of bytes to the input buffer, using data from a buffer.
	/// </summary>
	/// <param name="data">The byte array that contains the data to write from the port.</param>
	void ReadBytes(byte[] data);
	/// <summary>
	/// Synchronously reads one byte from the input buffer.
	/// </summary>
	/// <returns>The byte, cast to an Int32, or -1 if the end of the stream has been read.</returns>
	int ReadByte();
	/// <summary>
	/// Sets the read and write time out values for synchronous I/O calls.
	/// 
	/// Both values must be Infinite or a non-negative integer that is less than or equal to Int32.MaxValue.
	/// </summary>
	/// <param name="readTimeout">The number of milliseconds before a time-out occurs when a read operation does not finish.</param>
	/// <param name="writeTimeout">The number of milliseconds before a time-out occurs when a write operation does not finish.</param>
	void SetTimeouts(int readTimeout, int writeTimeout);
	/// <summary>
	/// Initiates a clear of the input buffer and write buffer.
	/// </summary>
	void ClearBuffers();

	#endregion Send/Receive

	/// <summary>
	/// Reports the result of opening as a bool. The interface has no separate open state to query
	/// afterwards.
	/// </summary>
	bool TryOpen();
	/// <summary>
	/// Closes the port connection, sets the System.IO.Ports.SerialPort.IsOpen property to false, and disposes of the internal System.IO.Stream object.
	/// </summary>
	void Close();
	/// <summary>
	/// An event raised when data is available from a device connected through this
	/// interface.
	/// </summary>
	event EventHandler<ConnectionDataEventArgs> ConnectionData;
}
