/*
 * Declares a member-less interface whose only contract, inherited from IDisposable, is Dispose.
 */
using System;

namespace Dravonor.Synapse.Agent.Interfaces
{
    internal interface IBroker : IDisposable
    {

    }
}
