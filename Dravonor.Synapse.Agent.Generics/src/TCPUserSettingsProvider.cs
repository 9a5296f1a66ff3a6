using Dravonor.Synapse.Agent.Generics.TabPages;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System.ComponentModel.Composition;

namespace Dravonor.Synapse.Agent.Generics
{
    /// <summary>
    /// User settings provider for the TCP PlugIns
    /// </summary>
    [Export("TCPUserSettingsProvider", typeof(IPlugInUserSettingsProvider))]
    public sealed class TCPUserSettingsProvider : PluginUserSettingsProviderBase, IPlugInUserSettingsProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TCPUserSettingsProvider"/> class
        /// </summary>
        /// <param name="agent">The agent instance.</param>
        [ImportingConstructor]
        public TCPUserSettingsProvider([Import("agent")] IAgent agent)
            : base(agent)
        {
        }


        /// <summary>
        /// Explicit implementation so the interface reads the contract name from the base class.
        /// </summary>
        string IPlugInUserSettingsProvider.ContractName
        {
            get { return base.ContractName; }
        }

        /// <summary>
        /// Returns an instance of the TCP settings page for the main agent settings tab.
        /// </summary>
        /// <param name="name">The name of the plugin instance associated with this settings page instance.</param>
        /// <returns>Returns the TCP settings page instance for the given plugin instance.</returns>
        public IPlugInUserSettingsPage GetSettingsPage(string name)
        {
            // always provide the TCP settings page
            return new TCPUserSettingsTabPage(Agent, name);
        }
    }
}
