using System;
using Dravonor.Synapse.Agent.Model;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;

namespace Dravonor.Synapse.Agent.Interfaces
{
    /// <summary>
    /// The sign-on session with the token events the agent follows.
    /// </summary>
    internal interface ISignOnInternal : ISignOn
    {
        event TokenRefreshedHandler TokenRefresh;
        event TokenRefreshFailedHandler TokenRefreshFailed;
        event AccessTokenExpiredHandler AccessTokenExpired;

        Exception Exception { get; }

        bool UsingWinAuth { get; }
    }
}
