/*
 * Exports, through MEF under the connector name joined with "UserSettingsProvider", a factory
 * built with the agent the host imports. Each GetSettingsPage call creates a fresh settings tab
 * for the named instance.
 */
namespace Dravonor.Synapse.Agent.RTMConnector
{
    using Dravonor.Synapse.Agent.PlugIn;
    using Dravonor.Synapse.Agent.PlugIn.Interfaces;
    using Dravonor.Synapse.Agent.RTMConnector.TabPages;
    using System.ComponentModel.Composition;

    [Export("RTM ConnectorUserSettingsProvider", typeof(IPlugInUserSettingsProvider))]
    public sealed class UserSettingsProvider : PluginUserSettingsProviderBase, IPlugInUserSettingsProvider
    {
        [ImportingConstructor]
        public UserSettingsProvider([Import("agent")] IAgent agent) : base(agent)
        {}

        public IPlugInUserSettingsPage GetSettingsPage(string name)
        {
            return new UserSettingsTabPage(Agent, name);
        }

        string IPlugInUserSettingsProvider.ContractName
        {
            get { return base.ContractName; }
        }
    }
}
