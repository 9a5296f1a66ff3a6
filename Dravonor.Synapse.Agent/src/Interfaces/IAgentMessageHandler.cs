using System;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Messaging.Interfaces;

namespace Dravonor.Synapse.Agent.Interfaces
{
    /// <summary>
    /// The agent's link to the viewer, over SignalR or VX.
    /// </summary>
    internal interface IAgentMessageHandler : IMessageHandler, IMessageTracer, IDisposable
    {
        bool IsInitialized { get; }

        bool UnListen();
    }
}
