/*
 * Declares a parameterless void delegate type for the Invia namespace.
 */
namespace Dravonor.Synapse.Agent.CV.Invia
{
    public delegate void TokenRefreshedEventHandler();
}
