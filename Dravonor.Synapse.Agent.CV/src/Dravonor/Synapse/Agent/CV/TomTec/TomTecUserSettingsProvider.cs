/*
 * Supplies the per-instance user settings page. It is exported through MEF under
 * "TomTecUserSettingsProvider", and each request returns a new `TomTecPage` for the named
 * instance.
 */
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System.ComponentModel.Composition;
using Dravonor.Synapse.Agent.PlugIn.Extensions;
using Dravonor.Synapse.Helper.Model;
using System.Net.Http;
using Dravonor.Synapse.Agent.CV.TabPages;

namespace Dravonor.Synapse.Agent.CV.TomTec
{
    /// <summary>
    /// Created by MEF through the importing constructor below, which receives the "agent" export.
    /// </summary>
    [Export("TomTecUserSettingsProvider", typeof(IPlugInUserSettingsProvider))]
    public sealed class TomTecUserSettingsProvider : PluginUserSettingsProviderBase, IPlugInUserSettingsProvider
    {
        [ImportingConstructor]
        public TomTecUserSettingsProvider([Import("agent")] IAgent agent)
            : base(agent)
        {
        }

        /// <summary>
        /// A new page object is returned on every call; none is cached.
        /// </summary>
        public IPlugInUserSettingsPage GetSettingsPage(string name)
        {
            return new TomTecPage(Agent, name);
        }

        string IPlugInUserSettingsProvider.ContractName
        {
            get
            {
                return this.ContractName;
            }
        }
    }
}
