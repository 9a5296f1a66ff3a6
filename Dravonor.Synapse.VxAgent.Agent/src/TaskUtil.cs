/*
 * Awaits tasks while treating cancellation as normal completion: OperationCanceledException and
 * its subclasses are swallowed, and any other fault still propagates.
 */
using System;
using System.Threading.Tasks;

namespace Dravonor.Synapse.VxAgent.Agent
{
	public static class TaskUtil
	{
		public static async Task WhenCompletedOrCanceled(Task task)
		{
			try
			{
				await task;
			}
			catch (OperationCanceledException)
			{
			}
		}

		public static async Task WhenAllCompletedOrCanceled(params Task[] tasks)
		{
			try
			{
				await Task.WhenAll(tasks);
			}
			catch (OperationCanceledException)
			{
			}
		}
	}
}
