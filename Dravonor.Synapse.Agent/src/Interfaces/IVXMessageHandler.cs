/*
 * Extends IAgentMessageHandler with one asynchronous setup call that takes a server URL.
 */
using System.Threading.Tasks;

namespace Dravonor.Synapse.Agent.Interfaces
{
    internal interface IVXMessageHandler : IAgentMessageHandler
    {
        Task InitializeAsync(string serverUrl);
    }
}
