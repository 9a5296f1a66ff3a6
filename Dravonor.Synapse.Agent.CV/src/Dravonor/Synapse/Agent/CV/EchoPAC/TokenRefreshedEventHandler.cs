/*
 * Declares a parameterless void delegate type for the EchoPAC namespace.
 */
namespace Dravonor.Synapse.Agent.CV.EchoPAC
{
    public delegate void TokenRefreshedEventHandler();
}
