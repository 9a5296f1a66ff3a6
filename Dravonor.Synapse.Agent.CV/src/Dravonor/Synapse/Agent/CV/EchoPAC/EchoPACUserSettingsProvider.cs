/*
 * Exported through MEF, this provider gives the host a new EchoPACPage for each requested instance
 * name, built with the agent. Its explicit ContractName passes through the base class's value.
 */
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;

using System.ComponentModel.Composition;
using Dravonor.Synapse.Agent.CV.TabPages;

namespace Dravonor.Synapse.Agent.CV.EchoPAC
{
    [Export("EchoPACUserSettingsProvider", typeof(IPlugInUserSettingsProvider))]
    public sealed class EchoPACUserSettingsProvider : PluginUserSettingsProviderBase, IPlugInUserSettingsProvider
    {
        [ImportingConstructor]
        public EchoPACUserSettingsProvider([Import("agent")] IAgent agent)
            : base(agent)
        {
        }

        public IPlugInUserSettingsPage GetSettingsPage(string name)
        {
            return new EchoPACPage(this.Agent, name);
        }

        string IPlugInUserSettingsProvider.ContractName => base.ContractName;
    }
}
