/*
 * Exports the PowerScribe user settings provider through MEF. Each GetSettingsPage call builds a
 * new UserSettingsTabPage for the agent and the given name, with no caching.
 */
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;

using System.ComponentModel.Composition;
using Dravonor.Synapse.Agent.PowerScribe.TabPages;

namespace Dravonor.Synapse.Agent.PowerScribe
{
    [Export("PowerScribeUserSettingsProvider", typeof(IPlugInUserSettingsProvider))]
    public sealed class PowerScribeUserSettingsProvider : PluginUserSettingsProviderBase, IPlugInUserSettingsProvider
    {
        [ImportingConstructor]
        public PowerScribeUserSettingsProvider([Import("agent")] IAgent agent)
            : base(agent)
        {

        }

        /// <summary>
        /// Forwards to the base ContractName.
        /// </summary>
        string IPlugInUserSettingsProvider.ContractName
        { get { return ContractName; } }

        public IPlugInUserSettingsPage GetSettingsPage(string name)
        {
            return new UserSettingsTabPage(this.Agent, name);
        }
    }
}
