/*
 * Exported through MEF as an IPlugInUserSettingsProvider under the "InviaUserSettingsProvider"
 * contract. MEF builds it with the export named "agent" and passes that agent on to each Invia
 * settings page it creates.
 */
using System.ComponentModel.Composition;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.CV.TabPages;

namespace Dravonor.Synapse.Agent.CV.Invia
{
    [Export("InviaUserSettingsProvider", typeof(IPlugInUserSettingsProvider))]
    public sealed class InviaUserSettingsProvider : PluginUserSettingsProviderBase, IPlugInUserSettingsProvider
    {
        [ImportingConstructor]
        public InviaUserSettingsProvider([Import("agent")] IAgent agent)
            : base(agent)
        {
        }

        public IPlugInUserSettingsPage GetSettingsPage(string name)
        {
            // A new page is created on every call, bound to the given instance name.
            return new InviaPage(Agent, name);
        }

       
        /// <summary>
        /// This is an explicit interface implementation, so the value can only be reached through
        /// an IPlugInUserSettingsProvider reference. It forwards the base class ContractName.
        /// </summary>
        string IPlugInUserSettingsProvider.ContractName => base.ContractName;
    }
}
