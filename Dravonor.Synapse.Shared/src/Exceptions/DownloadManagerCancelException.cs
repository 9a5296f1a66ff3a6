using System;

namespace Dravonor.Synapse.Shared.Exceptions
{
    /// <summary>
    /// The exception that is thrown when the <see cref="DownloadManagerCancelException"/>
    /// </summary>
    /// <remarks>
    /// <para>
    /// A DownloadManagerCancelException exception indicates thatthe download journal status was cancelled.
    /// Detaild exception message looks like this:
    /// </para>
    /// </remarks>
    public class DownloadManagerCancelException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the DownloadManagerCancelException class.
        /// </summary>
        public DownloadManagerCancelException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DownloadManagerCancelException class with its message string
        /// set to <paramref name="message"/>null (Nothing in Microsoft Visual Basic) is not passed in the constructor. 
        /// </summary>
        /// <param name="message">A string that describes the error.</param>
        public DownloadManagerCancelException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the DownloadManagerCancelException class with its message string set to <paramref name="message"/>
        ///  and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">A string that describes the error.</param>
        /// <param name="innerException">The inner exception that is the cause of this exception. If innerException is not a null reference (Nothing in Visual Basic), the current exception is raised in a catch block that handles the inner exception.</param>
        public DownloadManagerCancelException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
