using System;

namespace Dravonor.Synapse.Shared.Exceptions
{
    /// <summary>
    /// The exception that is thrown when the <see cref="RejectedConnectionException"/>
    /// </summary>
    /// <remarks>
    /// <para>
    /// A RejectedConnectionException exception indicates that the server rejected the connection
    /// This is the synchronous version of the cancelled exception
    /// New Exceptions can be made for more complex user profile issues in the future
    /// Detaild exception message looks like this:
    /// </para>
    /// </remarks>
    public class RejectedConnectionException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the RejectedConnectionException class.
        /// </summary>
        public RejectedConnectionException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the RejectedConnectionException class with its message string
        /// set to <paramref name="message"/>null (Nothing in Microsoft Visual Basic) is not passed in the constructor. 
        /// </summary>
        /// <param name="message">A string that describes the error.</param>
        public RejectedConnectionException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the RejectedConnectionException class with its message string set to <paramref name="message"/>
        ///  and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">A string that describes the error.</param>
        /// <param name="innerException">The inner exception that is the cause of this exception. If innerException is not a null reference (Nothing in Visual Basic), the current exception is raised in a catch block that handles the inner exception.</param>
        public RejectedConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
