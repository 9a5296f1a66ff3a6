/*
 * Exports, under MEF, a factory for the Pie user settings page, building a PiePage for the
 * requested instance name with the agent it was given.
 */
using Dravonor.Synapse.Agent.CV.TabPages;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System.ComponentModel.Composition;

namespace Dravonor.Synapse.Agent.CV.Pie
{
    [Export("PieUserSettingsProvider", typeof(IPlugInUserSettingsProvider))]
    public sealed class PieUserSettingsProvider : PluginUserSettingsProviderBase, IPlugInUserSettingsProvider
    {
        #region Constructors

        [ImportingConstructor]
        public PieUserSettingsProvider([System.ComponentModel.Composition.Import("agent")] IAgent agent)
            : base(agent)
        { }
        #endregion Constructors
        #region IPlugInUserSettingsProvider Members

        /// <summary>
        /// Builds a new page on every call; nothing is cached.
        /// </summary>
        public IPlugInUserSettingsPage GetSettingsPage(string name)
        {
            return new PiePage(Agent, name);
        }
        string IPlugInUserSettingsProvider.ContractName { get { return this.ContractName; } }
        #endregion IPlugInUserSettingsProvider Member
    }
}
