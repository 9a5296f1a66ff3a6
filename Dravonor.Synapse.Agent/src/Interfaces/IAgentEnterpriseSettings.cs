using System.Collections.Generic;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Helper.Model;

namespace Dravonor.Synapse.Agent.Interfaces
{
    /// <summary>
    /// The server's desktop-agent settings, as the agent reads and overrides them.
    /// </summary>
    internal interface IAgentEnterpriseSettings : IEnterpriseSettings
    {
        string Browser { get; set; }

        new bool UseDiagnosticViewer { get; set; }

        LocalCommunicationSetting LocalCommunicationSetting { get; }

        bool LoginClientWithAgentUser { get; }

        List<DiscoverableAssembly> DiscoverableAssemblies { get; }

        void InitializeSettings();
    }
}
