/*
 * Extends IMessage with hub start and stop, header refresh, and joining or leaving a group by id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Messaging.Interfaces
{
    public interface ISignalRMessageHubProxy : IMessage
    {
        string ServerName { get;  }
        Task StartHub();
        void RefreshHeaders(IDictionary<string, string> headers);
        bool StopHub();
        Task Join(string id);
        Task UnJoin(string id);
    }
}
