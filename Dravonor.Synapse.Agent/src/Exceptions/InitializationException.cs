using System;

namespace Dravonor.Synapse.Agent.Exceptions
{
    /// <summary>
    /// The server connection could not be set up; the agent reports the failure and offers the
    /// data source dialog.
    /// </summary>
    public class InitializationException : Exception
    {
        public InitializationException(string message) : base(message)
        {
        }
    }
}
