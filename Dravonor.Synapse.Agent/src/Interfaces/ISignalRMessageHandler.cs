/*
 * Extends IAgentMessageHandler with session and server name reads, a header refresh, and an
 * asynchronous setup that takes URLs, an origin and a local host endpoint.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Agent.Interfaces
{
    internal interface ISignalRMessageHandler : IAgentMessageHandler
    {
        string DesktopSessionId { get; }

        string ServerName { get; }

        void RefreshHeaders(IDictionary<string, string> headers);

        Task InitializeAsync(string ssoUrlsHttp, string ssoUrlsHttps, string originUrl, string localHostServerName, int localHostPortNumber, bool useLocalHttps);
    }
}
