/*
 * Adds the agent's own lifecycle calls to IEnterpriseSession: set up the server connection, then
 * terminate, suspend and resume, all asynchronous.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Shared.Http;

namespace Dravonor.Synapse.Agent.Interfaces
{
    /// <summary>
    /// The enterprise session as the agent drives it: connection, plug-in lists and HTTP clients.
    /// </summary>
    internal interface IEnterpriseSessionInternal : IEnterpriseSession
    {
        ConnectionStatus Status { get; }

        bool Initialized { get; }

        /// <summary>
        /// The new keyword hides the base member of the same name, and through this interface it
        /// can also be set.
        /// </summary>
        new string SynapseUserId { get; set; }

        string SessionDesktopId { get; }

        ThreadSafeHttpClient HttpClient { get; }

        ThreadSafeHttpClient DefaultCredentialsHttpClient { get; }

        ICredentials Credentials { get; }

        List<PlugInInfo> LoadablePlugIns { get; }

        /// <summary>
        /// Read-only to callers; changes go through SaveLocallyEnabledPlugIns, which takes a plain
        /// Dictionary.
        /// </summary>
        ReadOnlyDictionary<string, bool> LocallyEnabledPlugIns { get; }

        bool IsLocallyEnabled(string name);

        void LoadLocallyEnabledPlugIns();

        void SaveLocallyEnabledPlugIns(Dictionary<string, bool> locallyEnabledPlugIns);

        void SaveManualInvocation(Dictionary<string, bool> manualInvocationPlugIns);

        void InitializeCCAndCommands();

        Task InitializeServerConnectionAsync(string loginTitle);

        /// <summary>
        /// Takes both the secured and non-secured source, with a preferSecured flag and a
        /// displayError flag; callers get the raw HttpResponseMessage to inspect.
        /// </summary>
        Task<HttpResponseMessage> GetLocationsAsync(string securedDataSource, string nonSecuredDataSource, string desiredCodebase, bool preferSecured, bool displayError, CancellationToken cancellationToken);

        /// <summary>
        /// Called without an argument, deleteRefreshToken is false.
        /// </summary>
        Task TerminateAsync(bool deleteRefreshToken = false);

        Task Suspend();

        /// <summary>
        /// Unlike Suspend, reports a bool result to the caller.
        /// </summary>
        Task<bool> Resume();
    }
}
