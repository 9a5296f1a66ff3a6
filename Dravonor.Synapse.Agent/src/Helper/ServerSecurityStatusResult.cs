/*
 * Pairs a server security status with the exception raised while finding it.
 */
using System;

namespace Dravonor.Synapse.Agent.Helper
{
    internal class ServerSecurityStatusResult
    {
        public ServerSecurityStatus Status;
        public Exception Exception;
    }
}
