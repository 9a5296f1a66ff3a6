/*
 * Smallest incoming request shape, which only carries the identifier used to tag the reply.
 */
namespace Dravonor.Synapse.Agent.WindowsManager.Model
{
	internal class Request
	{
		public string RequestId { get; set; }
	}
}
