using System;

namespace Obvavia.Motion8.Exceptions
{
    /// <summary>
    /// Represents the exception that is thrown when a command fails.
    /// </summary>
    public class CommandFailedException : System.Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandFailedException"/> class.
        /// </summary>
        public CommandFailedException() : base() { }
    }

    /// <summary>
    /// Represents the exception that is thrown when a response mismatch occurs.
    /// </summary>
    public class ResponseMismatchException : System.Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ResponseMismatchException"/> class.
        /// </summary>
        public ResponseMismatchException() : base() { }
    }
}
