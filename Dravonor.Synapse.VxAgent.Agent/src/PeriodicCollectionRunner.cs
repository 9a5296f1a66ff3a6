/*
 * Runs a collection delegate on a loop, hands each non-null result to an update delegate, then
 * waits Config.Period seconds before the next round, until cancellation. Exceptions from either
 * delegate are logged and do not end the loop. A missing or non-positive period makes it collect
 * only once.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dravonor.Synapse.VxAgent.Agent {

	public class PeriodicCollectionRunner : Runner {

		public delegate Task<JToken> DoCollectionDelegate();
		public PeriodicCollectorConfig Config { get; }
		public OnUpdateDelegate OnUpdateCallback { get; }
		public DoCollectionDelegate DoCollectionCallback { get; }

		public delegate void OnUpdateDelegate(JToken message);

		/// <summary>
		/// The logging label comes from the config type, e.g. a type named Disk gives
		/// "disk-collector" and an id like "[disk-collector 1]".
		/// </summary>
		public PeriodicCollectionRunner(PeriodicCollectorConfig config, OnUpdateDelegate onUpdateCallback, DoCollectionDelegate doCollectionCallback) : base($"{config.Type.ToString().ToLowerInvariant()}-collector") {
			this.Config = config;
			OnUpdateCallback = onUpdateCallback;
			this.DoCollectionCallback = doCollectionCallback;
		}

		protected override async Task Run(CancellationToken cancellationToken) {
			Log.Debug(LoggingId + " started");
			// Period is in seconds; 2.5 becomes 2500 ms, and anything under 0.0005 rounds to 0,
			// which means a single collection.
			int? periodMs = Config.Period.HasValue ? Convert.ToInt32(Math.Round(Config.Period.Value * 1000)) : (int?)null;
			while (!cancellationToken.IsCancellationRequested) {
				JToken statusReport;
				try {
					Log.DebugDetail(Log.DetailCategory.Collection, $"{LoggingId} collecting");
					statusReport = await DoCollectionCallback();
					Log.DebugDetail(Log.DetailCategory.Collection, $"{LoggingId} collected: {JsonUtil.AsCompactJsonString(statusReport)}");
				} catch (Exception e) {
					Log.Error($"{LoggingId} unexpected exception collecting: {e}");
					statusReport = null;
				}
				// Checked after collecting so a result gathered during cancellation is never
				// delivered.
				if (cancellationToken.IsCancellationRequested) {
					break;
				}
				if (statusReport != null) {
					try {
						OnUpdateCallback(statusReport);
					} catch (Exception e) {
						Log.Error($"{LoggingId} unexpected exception calling update callback: {e}");
					}
				}
				if (periodMs == null || periodMs <= 0 || cancellationToken.IsCancellationRequested) {
					break;
				}
				// The delay gets the token, so cancelling cuts the wait short and the while check
				// then ends the loop.
				await TaskUtil.WhenCompletedOrCanceled(Task.Delay(periodMs.Value, cancellationToken));
			}
			Log.Debug(LoggingId + " completed");
		}
	}
}
