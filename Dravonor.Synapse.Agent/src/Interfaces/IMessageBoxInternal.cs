/*
 * Merges IMessageBox and ITranslator into one internal contract and adds CloseAndBlock.
 */
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.XAML.Interfaces;

namespace Dravonor.Synapse.Agent.Interfaces
{
    internal interface IMessageBoxInternal : IMessageBox, ITranslator
    {
        void CloseAndBlock();
    }
}
