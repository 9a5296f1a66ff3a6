using System;

namespace Dravonor.Synapse.Shared.Exceptions
{
    /// <summary>
    /// The exception that is thrown when the server could not be reached or answered with an error
    /// other than a rejection (see <see cref="RejectedConnectionException"/>).
    /// </summary>
    public class ServerErrorException : Exception
    {
        public ServerErrorException(string message) : base(message)
        {
        }
    }
}
