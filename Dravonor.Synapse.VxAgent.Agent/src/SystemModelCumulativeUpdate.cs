/*
 * Collects JSON updates from any thread into one pending update and hands it to a single processor
 * loop. Add merges a JObject into a pending JObject, or otherwise replaces the pending value, and
 * wakes the processor by cancelling a signal token source. Under the same lock, the processor
 * either waits on that source or, when Add has cleared it, takes the pending update, arms a fresh
 * source and delivers the update. Several Adds between deliveries therefore collapse into one
 * callback.
 */
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Dravonor.Synapse.VxAgent.Agent
{
	public class SystemModelCumulativeUpdate
	{
		string LoggingId = $"[systemmodelupdate]";
		CancellationTokenSource UpdateAvailableCancellationTokenSource = new CancellationTokenSource();
		object lockobj = new object();
		JToken CurrentUpdate { get; set; }

		public void Add(JToken update)
		{
			// An `lock` statement is used here to prevent race conditions on:
			// - CurrentUpdate
			// - updateAvailableCancellationTokenSource

			CancellationTokenSource updateAvailable = null;
			string mergeDetails = null;
			string systemModelUpdateJson;
			lock (lockobj)
			{
				// Merging happens in place on the pending object; once the processor has taken it,
				// CurrentUpdate is null, so later merges never change an update already handed to
				// the callback.
				if (CurrentUpdate != null && CurrentUpdate is JObject aggregateJO && update is JObject updateJO)
				{
					mergeDetails = $"{LoggingId} merge {JsonUtil.AsCompactJsonString(updateJO)} to {JsonUtil.AsCompactJsonString(aggregateJO)}";
					JsonUtil.MergeJObject(aggregateJO, updateJO);
				}
				else
				{
					CurrentUpdate = update;
				}

				systemModelUpdateJson = JsonUtil.AsCompactJsonString(CurrentUpdate);

				updateAvailable = UpdateAvailableCancellationTokenSource;
				UpdateAvailableCancellationTokenSource = null; // MUST ALWAYS HAPPEN, INCLUDING WHEN YIELDING TO WAIT FOR AN UPDATE
			}

			if (mergeDetails == null)
			{
				Log.DebugDetail(Log.DetailCategory.SystemModelUpdate, $"{LoggingId} set update to {systemModelUpdateJson}");
			}
			else
			{
				Log.DebugDetail(Log.DetailCategory.SystemModelUpdate, $"{mergeDetails}");
				Log.DebugDetail(Log.DetailCategory.SystemModelUpdate, $"{LoggingId} accumulated update: {systemModelUpdateJson}");
			}
			// Null when an earlier Add already took the source, so several Adds before a delivery
			// cancel only once. The cancel happens after the lock is released, so code run by the
			// cancellation does not run while this thread holds the lock.
			updateAvailable?.Cancel();
		}

		public Task RunProcessor(EmitVxClientUpdateDelegate processUpdateCallback, CancellationToken cancellationToken)
		{
			return Task.Run(async () =>
			{
				Log.Debug($"{LoggingId} processor started");

				while (!cancellationToken.IsCancellationRequested)
				{
					try
					{
						JToken nextUpdate;
						CancellationToken? updateAvailableCancellationToken;
						CancellationTokenSource linkedSource = null;

						// An `lock` statement is used here to prevent race conditions on:
						// - CurrentUpdate
						// - updateAvailableCancellationTokenSource
						lock (lockobj)
						{
							nextUpdate = CurrentUpdate;
							CurrentUpdate = null;
							if (UpdateAvailableCancellationTokenSource != null)
							{
								// Linked so that either agent cancellation or a new update ends
								// the wait.
								linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, UpdateAvailableCancellationTokenSource.Token);
								updateAvailableCancellationToken = linkedSource.Token;
							}
							else
							{
								updateAvailableCancellationToken = null;
								// Armed at the moment the pending update is taken; an Add arriving
								// during delivery clears it again, so the next pass delivers
								// straight away without waiting.
								UpdateAvailableCancellationTokenSource = new CancellationTokenSource();
							}
						}

						if (updateAvailableCancellationToken != null)
						{
							Log.DebugDetail(Log.DetailCategory.SystemModelUpdate, $"{LoggingId} waiting for update");
							using (linkedSource)
							{
								// A delay of -1 has no timeout; only the linked token ends it.
								await TaskUtil.WhenCompletedOrCanceled(
									Task.Delay(
										-1,
										(CancellationToken)updateAvailableCancellationToken));
							}
							// nextUpdate is always null on this path, because Add clears the
							// source whenever it sets CurrentUpdate, so continuing drops nothing.
							continue;
						}

						if (nextUpdate != null)
						{
							Log.DebugDetail(Log.DetailCategory.SystemModelUpdate, $"{LoggingId} processing update {JsonUtil.AsCompactJsonString(nextUpdate)}");
							processUpdateCallback(nextUpdate);
						}
					}
					catch (System.Exception ex)
					{
						// Callback errors are logged and the loop goes on; the failed update is
						// not put back.
						Log.DebugDetail(Log.DetailCategory.SystemModelUpdate, $"{LoggingId} error processing update: {ex.DeepMessage()}");
					}
				}

				Log.Debug($"{LoggingId} processor completed");
			});
		}
	}
}
