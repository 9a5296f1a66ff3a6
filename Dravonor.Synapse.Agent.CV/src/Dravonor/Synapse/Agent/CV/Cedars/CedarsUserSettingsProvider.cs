/*
 * Exposes, through MEF, a provider that creates Cedars settings pages. The container builds it by
 * importing the "agent" export into the base class, and each page request produces a new
 * CedarsPage bound to that agent.
 */
using Dravonor.Synapse.Agent.CV.TabPages;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System.ComponentModel.Composition;
using System.Xml.Serialization;

namespace Dravonor.Synapse.Agent.CV.Cedars
{
    [Export("CedarsUserSettingsProvider", typeof(IPlugInUserSettingsProvider))]
    public sealed class CedarsUserSettingsProvider : PluginUserSettingsProviderBase, IPlugInUserSettingsProvider
    {

        #region Constructor

        /// <summary>
        /// Constructor of the CedarsUserSettingsProvider.
        /// </summary>
        /// <param name="agent">Synapse Agent.</param>
        [ImportingConstructor]
        public CedarsUserSettingsProvider([Import("agent")] IAgent agent)
            : base(agent)
        {
        }

        #endregion


        /// <summary>
        /// Gets a settings page by name.
        /// </summary>
        /// <param name="name">Page name.</param>
        /// <returns>CedarsPage.</returns>
        public IPlugInUserSettingsPage GetSettingsPage(string name)
        {
            // A new page is built on every call, so callers must keep a reference themselves if
            // they want the same instance.
            return new CedarsPage(Agent, name);
        }

        /// <summary>
        /// This explicit interface member returns the ContractName inherited from
        /// PluginUserSettingsProviderBase.
        /// </summary>
        string IPlugInUserSettingsProvider.ContractName => ContractName;
    }
}
