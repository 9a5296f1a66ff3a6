/*
 * Declares a delegate type for event handlers that takes no arguments and returns nothing.
 */
namespace Dravonor.Synapse.Agent.PowerScribe
{
	public delegate void TokenRefreshedEventHandler();
}
