/*
 * An exception type with no members of its own; its three constructors pass an optional message
 * and inner exception straight to Exception.
 */
using System;

namespace Dravonor.Synapse.Agent.Exceptions
{
    public class SignOnCanceledException : Exception
    {
        public SignOnCanceledException() { }
        public SignOnCanceledException(string message) : base(message) { }
        public SignOnCanceledException(string message, Exception innerException) : base(message, innerException) { }
    }
}
