/*
 * Adds culture initialisation to the II18N translation interface for agent-internal use.
 */
using Dravonor.Synapse.Agent.PlugIn.Interfaces;

namespace Dravonor.Synapse.Agent.Interfaces
{
    internal interface I18NInternal : II18N
    {
        void InitializeCulture();
    }
}
