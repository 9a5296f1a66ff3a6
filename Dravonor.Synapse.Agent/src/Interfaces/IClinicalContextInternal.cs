/*
 * One parameterless Listen call, returning nothing, is the whole contract.
 */
namespace Dravonor.Synapse.Agent.Interfaces
{
    internal interface IClinicalContextInternal
    {
        void Listen();
    }
}
