using System;

namespace Dravonor.Synapse.Shared.Exceptions
{
    /// <summary>
    /// The exception that is thrown when the <see cref="TokenHasNoUserException"/>
    /// </summary>
    /// <remarks>
    /// <para>
    /// A TokenHasNoUserException exception indicates that the token token submitted has no corresponding user in the database.
    /// This is the synchronous version of the TokenHasNoUserException exception
    /// Detaild exception message looks like this:
    /// </para>
    /// </remarks>
    public class TokenHasNoUserException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the TokenHasNoUserException class.
        /// </summary>
        public TokenHasNoUserException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the TokenHasNoUserException class with its message string
        /// set to <paramref name="message"/>null (Nothing in Microsoft Visual Basic) is not passed in the constructor. 
        /// </summary>
        /// <param name="message">A string that describes the error.</param>
        public TokenHasNoUserException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the TokenHasNoUserException class with its message string set to <paramref name="message"/>
        ///  and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">A string that describes the error.</param>
        /// <param name="innerException">The inner exception that is the cause of this exception. If innerException is not a null reference (Nothing in Visual Basic), the current exception is raised in a catch block that handles the inner exception.</param>
        public TokenHasNoUserException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
