using System;

namespace Dravonor.Synapse.Shared.Exceptions
{
    /// <summary>
    /// The exception that is thrown when the <see cref="BadInstallException"/>
    /// </summary>
    /// <remarks>
    /// <para>
    /// A BadInstallException exception indicates that the bits on the run server are in an invalid state
    /// This is the synchronous version of the BadInstall exception
    /// Detaild exception message looks like this:
    /// </para>
    /// </remarks>
    public class BadInstallException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the BadInstallException class.
        /// </summary>
        public BadInstallException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the BadInstallException class with its message string
        /// set to <paramref name="message"/>null (Nothing in Microsoft Visual Basic) is not passed in the constructor. 
        /// </summary>
        /// <param name="message">A string that describes the error.</param>
        public BadInstallException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the BadInstallException class with its message string set to <paramref name="message"/>
        ///  and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">A string that describes the error.</param>
        /// <param name="innerException">The inner exception that is the cause of this exception. If innerException is not a null reference (Nothing in Visual Basic), the current exception is raised in a catch block that handles the inner exception.</param>
        public BadInstallException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
