/*
 * Declares an interface with no members, so any class can implement it.
 */
namespace Dravonor.Synapse.Agent.Interfaces
{
    internal interface ISsoCryptoServiceProvider
    {
    }
}
