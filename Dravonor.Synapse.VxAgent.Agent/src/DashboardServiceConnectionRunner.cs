/*
 * Keeps this agent connected to the dashboard service over socket.io, trying two candidate URLs in
 * turn and waiting longer after each lost connection. Run starts a config watcher and a VAC server
 * for the whole run. It then loops over connection attempts, each handled by RunDashboardConection
 * with its own socket.io client and command processor. On every connect, collectors and an update
 * processor start; they share one SystemModelCumulativeUpdate with the VAC server and emit its
 * output on "/in". "/passive" messages for this client go to the command processor, and
 * CancelRunning stops everything behind a 30-second exit timer that Run disarms when it finishes.
 */
using System;
using System.Threading;
using System.Linq;
using System.Web;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Dravonor.Synapse.VxAgent.Util;
using Newtonsoft.Json;
using Dravonor.Synapse.SocketIoClient;

namespace Dravonor.Synapse.VxAgent.Agent
{
	public class DashboardServiceConnectionRunner : Runner
	{
		/// <summary>
		/// Config and client id are fixed for the runner's lifetime; CheckForConfigChanges reacts
		/// to a change by cancelling the run, not by updating these values.
		/// </summary>
		public DashboardServiceConnectionRunner(Config config, string vxClientId) : base("dashboard-connection") {
			Config = config;
			VxClientId = vxClientId;
		}

		private Config Config { get; }
		private string VxClientId { get; }

		/// <summary>
		/// Set true after the first lost-connection message and false again on connect, so repeated
		/// retries log at debug level instead of info.
		/// </summary>
		private bool SuspendConnectionInfoLogging { get; set; }

		private void LogConnectionInfoMessage(string message) {
			if (SuspendConnectionInfoLogging)
				Log.Debug(message);  // avoid unnecessary clutter
			else
				Log.Info(message);
		}

		/// <summary>
		/// Cancelled by CancelRunning. A cancelled source cannot be reset, so after that the retry
		/// loop in Run ends for good.
		/// </summary>
		private CancellationTokenSource InternalCancellationTokenSource { get; } = new CancellationTokenSource();
		/// <summary>
		/// Cancelled only at the end of Run, which stops the 30-second exit timers armed by
		/// CancelRunning.
		/// </summary>
		private CancellationTokenSource FailsafeExitCancellationTokenSource { get; } = new CancellationTokenSource();

		protected override async Task Run(CancellationToken externalCancellationToken) {
			Log.Info($"{LoggingId} starting dashboard service connection");

			Log.Info($"{LoggingId} using VX Client ID \"{VxClientId}\"");
			var urlList = GetPossibleConnectionUrls(VxClientId, Config.DashboardService.SocketIoUrl);
			// Starts with the URL stored after the last successful connect, or index 0 if there is
			// none.
			int nextUrlIndex = GetInitialUrlIndex(urlList);

			var retryConnectionDelayMs = Config.DashboardService.RetryConnection.InitialDelayMs;

			// Either the caller's token or CancelRunning stops the loop and every task started
			// with this token.
			var runCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(externalCancellationToken, InternalCancellationTokenSource.Token).Token;

			// Shared by all connection attempts: the VAC server, collectors and command processor
			// add to it, and each connection's processor emits it.
			var systemModelCumulativeUpdate = new SystemModelCumulativeUpdate();
			try {
				// Every 15000 ms, checks for a changed config or client id, which cancels the
				// whole run.
				var configChangeWatcherTask = new PeriodicCallbackRunner(15000, CheckForConfigChanges).Start(runCancellationToken);

				// The VAC server lives for the whole run, not per connection, so its updates keep
				// arriving between connection attempts.
				var vacServer = new VacServerRunner(Config.VacServer.PipeName, systemModelCumulativeUpdate.Add);
				var vacServerTask = vacServer.Start(runCancellationToken);

				while (!runCancellationToken.IsCancellationRequested) {
					var url = urlList[nextUrlIndex];
					// Round-robin over the list; with two URLs and a start index of 1, attempts go
					// url2, url1, url2, and so on.
					nextUrlIndex = (nextUrlIndex + 1) % urlList.Count;
					try {
						// An exception escaping a connection attempt stops the whole runner
						// instead of leading to a retry.
						await TaskUtil.WhenCompletedOrCanceled(RunDashboardConection(Config, url, VxClientId, vacServer, systemModelCumulativeUpdate, runCancellationToken));
					} catch (Exception e) {
						Log.Error($"{LoggingId} unexpected exception running dashboard connection: {e}");
						CancelRunning();
					}

					if (!runCancellationToken.IsCancellationRequested) {
						// Once the delay has reached its cap, the message says the retries happen
						// at a fixed interval.
						string delayText = (retryConnectionDelayMs == Config.DashboardService.RetryConnection.MaxDelayMs)
						                       ? $"every {retryConnectionDelayMs} ms"
						                       : $"from {retryConnectionDelayMs} ms up to {Config.DashboardService.RetryConnection.MaxDelayMs} ms";
						LogConnectionInfoMessage($"{LoggingId} SocketIoClient lost connection - will attempt a new connection periodically ({delayText})");
						SuspendConnectionInfoLogging = true;
						await Task.Delay(retryConnectionDelayMs);
						// Doubles up to the cap; with an initial 1000 and a max of 8000 the waits
						// are 1000, 2000, 4000, 8000, 8000.
						retryConnectionDelayMs = Math.Min(retryConnectionDelayMs * 2, Config.DashboardService.RetryConnection.MaxDelayMs);
					}
				}

				try {
					// The loop only exits after cancellation, so both utility tasks are expected
					// to be finishing here.
					await TaskUtil.WhenAllCompletedOrCanceled(new[] { configChangeWatcherTask, vacServerTask });
				} catch (Exception e) {
					Log.Error($"{LoggingId} unexpected exception waiting for utility tasks to finish: {e}");
				}

				Log.Info($"{LoggingId} completed");
			} catch (Exception e) {
				Log.Error($"{LoggingId} unexpected error running dashboard service connection: {e}");
				CancelRunning();
			}

			// Run has reached its end, so any hang timer armed by CancelRunning (including the one
			// just above) is disarmed.
			FailsafeExitCancellationTokenSource.Cancel();
		}

		/// <summary>
		/// Runs one connection attempt. It returns when the socket's connection ends or the run is
		/// cancelled, after the command processor, collectors and socket are stopped; any exception
		/// is rethrown only after the socket is disconnected.
		/// </summary>
		private async Task RunDashboardConection(
			Config config, Uri url, string vxClientId, VacServerRunner vacServer,
			SystemModelCumulativeUpdate systemModelCumulativeUpdate, CancellationToken runCancellationToken) {
			LogConnectionInfoMessage($"{LoggingId} starting dashboard connection to {url}");
			// AutoConnect is off so all handlers are attached before Connect; the client may
			// reconnect by itself up to 5 times, firing OnConnect again.
			var socketIoOptions = new Options { AutoConnect = false, ReconnectionAttempts = 5 };
			using (var socketIoClient = new Dravonor.Synapse.SocketIoClient.SocketIoClient(url, new[] { "/in", "/passive" }, socketIoOptions)) {
				// Cancelled when this attempt ends, which stops this attempt's tasks without
				// touching the run token.
				var socketIoConnectionCancellationTokenSource = new CancellationTokenSource();
				var cancellationToken = CancellationTokenSource.CreateLinkedTokenSource(runCancellationToken, socketIoConnectionCancellationTokenSource.Token).Token;

				// Gates emits: set on connect and cleared once the connection is over, so updates
				// are dropped while no connection is usable.
				bool isReadyToSend = false;

				var connectionTasks = new Task[0];
				var connectionTasksLock = new object();
				// Token source of the newest connect; the next OnConnect cancels it so only one
				// set of collectors runs at a time.
				CancellationTokenSource currentConnectCancellationTokenSource = null;

				// Wraps each update in a system model message for this client and emits it on
				// "/in"; errors are only logged, so the caller is not interrupted.
				EmitVxClientUpdateDelegate OnEmitVxClientUpdate = (JToken update) => {
					if (!isReadyToSend || cancellationToken.IsCancellationRequested)
						return;
					try {
						var message = SystemModel.MakeVxClientSystemModelUpdateMessage(vxClientId, update);
						Log.DebugDetail(Log.DetailCategory.EmitUpdate, $"{LoggingId} emitting vxclient update: {JsonUtil.AsCompactJsonString(message)}");
						socketIoClient?.Emit("/in", "message", message);
					} catch (Exception e) {
						Log.Error($"{LoggingId} unexpected error emitting  vxclient update: {e}");
					}
				};

				// Held until after Disconnect so the socket is always closed;
				// ExceptionDispatchInfo then rethrows it with its original stack trace.
				Object capturedException = null;
				try {
					var commandProcessor = new CommandProcessorRunner(vacServer, systemModelCumulativeUpdate.Add, url, this.Config);
					var commandProcessorTask = commandProcessor.Start(cancellationToken);

					// This can run more than once per client if the socket reconnects by itself
					// (up to 5 attempts), so each run stops the previous set of collectors,
					// starts a fresh set and adds its tasks to connectionTasks.
					socketIoClient.OnConnect += MakeEventHandler(eventArgs => {
						// Linked to the attempt token, so both the end of the attempt and a later
						// reconnect stop this connect's tasks.
						var connectCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
						lock (connectionTasksLock) {
							currentConnectCancellationTokenSource?.Cancel();
							currentConnectCancellationTokenSource = connectCancellationTokenSource;
						}
						var connectCancellationToken = connectCancellationTokenSource.Token;
						SuspendConnectionInfoLogging = false;
						Log.Info($"{LoggingId} SocketIoClient connected");

						// Read back by GetInitialUrlIndex so the next run starts with this URL.
						LocalStorage.User.SetItem("LastConnectionUrl", url.ToString());

						isReadyToSend = true;

						List<Task> connectionUpdateTasks = new[] {
							new CollectorInfo(config.Collectors.StaticInfo, new StaticInfoCollector()),
							new CollectorInfo(config.Collectors.IpAddresses, new IpAddressCollector()),
						}
						.Select(ci => {
							var runner = new PeriodicCollectionRunner(ci.collectorConfig, systemModelCumulativeUpdate.Add, ci.collector.DoCollection);
							return runner.Start(connectCancellationToken);
						})
						.ToList();

						Task processUpdatesTask = systemModelCumulativeUpdate.RunProcessor(OnEmitVxClientUpdate, connectCancellationToken);
						connectionUpdateTasks.Add(processUpdatesTask);

						if (config.Collectors.ClientStatus.Enabled) {
							// Period is in seconds; 2.5 becomes 2500 ms, and a missing value gives
							// 15000 ms.
							int collectionPeriodMs = !config.Collectors.ClientStatus.Period.HasValue ? 15000 : Convert.ToInt32(Math.Round(config.Collectors.ClientStatus.Period.Value * 1000));
							var runner = new PeriodicCallbackRunner(collectionPeriodMs, vacServer.EmitClientStatusUpdate);
							var clientStatusUpdateTask = runner.Start(connectCancellationToken);
							connectionUpdateTasks.Add(clientStatusUpdateTask);
						}

						lock (connectionTasksLock) {
							// Appended rather than replaced because tasks from earlier connects
							// may still be finishing and must be awaited at the end.
							connectionTasks = connectionTasks.Concat(connectionUpdateTasks).ToArray();
						}
					});

					socketIoClient.OnDisconnect += MakeEventHandler<DisconnectEventArgs>(eventArgs => {
						Log.DebugDetail(Log.DetailCategory.SocketIoClientConnection, $"{LoggingId} SocketIoClient disconnected; reason: {eventArgs.Reason}, error: {eventArgs.Details?.Error?.DeepMessage() ?? "(none)"}, willReconnectAutomatically: {(eventArgs.Details == null ? "(null)" : (object)eventArgs.Details.WillReconnectAutomatically)}");
					});

					socketIoClient.OnConnectError += MakeEventHandler<ErrorEventArgs>(eventArgs => {
						Log.DebugDetail(Log.DetailCategory.SocketIoClientConnection, $"{LoggingId} SocketIoClient connection error: {eventArgs.error?.DeepMessage() ?? "(none)"}");
					});

					socketIoClient.OnDebugMessage += MakeEventHandler<MessageEventArgs>(eventArgs => {
						Log.DebugDetail(Log.DetailCategory.SocketIoClientConnection, eventArgs.message);
					});

					socketIoClient.OnDebugErrorMessage += MakeEventHandler<MessageEventArgs>(eventArgs => {
						Log.DebugDetail(Log.DetailCategory.SocketIoClientConnection, eventArgs.message);
					});

					socketIoClient.OnTransportDebugMessage += MakeEventHandler<MessageEventArgs>(eventArgs => {
						Log.DebugDetail(Log.DetailCategory.SocketIoClientTransport, eventArgs.message);
					});

					socketIoClient.OnTransportDebugErrorMessage += MakeEventHandler<MessageEventArgs>(eventArgs => {
						Log.DebugDetail(Log.DetailCategory.SocketIoClientTransport, eventArgs.message);
					});

					socketIoClient.OnEventHandlerException += MakeEventHandler<MessageHandlerExceptionEventArgs>(eventArgs => {
						Log.Error($"{LoggingId} exception handling message: {JsonUtil.AsCompactJsonString(eventArgs.message)}\n{eventArgs.exception}");
					});

					// Messages on "/in" are only logged.
					socketIoClient.Namespaces["/in"].On("message", messges => {
						if (messges is JArray array && array.Count >=1 && array[0] is JToken messageData)
							Log.Debug($"{LoggingId} Received message from \"/in\": {JsonUtil.AsCompactJsonString(messageData)}");
					});
					socketIoClient.Namespaces["/passive"].On("message", messges => {
						if (messges is JArray array && array.Count >=1 && array[0] is JToken messageData) {
							Log.Debug($"{LoggingId} Received message: {JsonUtil.AsCompactJsonString(messageData)}");

							// The id goes in brackets so that characters such as '(' in it (Mono reports the host
							// as "name.(none)") are read as part of the member name.
							string vxClientSelectorExpression = $"$.data[?(@.metric=='com.dravonor.synapse.systemModel')].value.system.vxclients['{vxClientId}']";

							// Each matching entry goes to the command processor; ToArray
							// materialises the matches first.
							foreach (var vxClient in messageData.SelectTokens(vxClientSelectorExpression).ToArray()) {
								commandProcessor.ProcessVxClientUpdate(vxClient);
							}
						}
					});

					Log.Debug($"{LoggingId} connecting socket.io client to {url}...");
					Task socketIoClientDisconnectTask = Task.CompletedTask;
					Task socketIoClientConnectTask = socketIoClient.Connect();
					// Never completes except by cancellation, so it serves as the cancellation
					// signal in the WhenAny calls.
					Task connectTimeoutTask = Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);
					await Task.WhenAny(socketIoClientConnectTask, connectTimeoutTask);
					if (cancellationToken.IsCancellationRequested)
						Log.DebugDetail(Log.DetailCategory.SocketIoClientConnection, $"{LoggingId} canceled while connecting socket.io client");
					else {
						Log.DebugDetail(Log.DetailCategory.SocketIoClientConnection, $"{LoggingId} finished connecting socket.io client");
						// The Connected task is treated here as finishing when the connection
						// ends.
						socketIoClientDisconnectTask = socketIoClient.Connected;
						if (await Task.WhenAny(socketIoClientDisconnectTask, connectTimeoutTask) == socketIoClientDisconnectTask)   // could be another disconnect first
							Log.DebugDetail(Log.DetailCategory.SocketIoClientConnection, $"{LoggingId} socket.io connection finished running");
					}

					// Stops emits before teardown so no update is sent on a closing socket.
					isReadyToSend = false;

					// Ends connectTimeoutTask, the command processor and every per-connect task of
					// this attempt.
					socketIoConnectionCancellationTokenSource.Cancel();

					await TaskUtil.WhenAllCompletedOrCanceled(new Task[] { connectTimeoutTask, commandProcessorTask });

					// Still running means the attempt was cancelled, so the socket is disconnected
					// explicitly and its end awaited.
					if (!socketIoClientDisconnectTask.IsCompleted) {
						Log.DebugDetail(Log.DetailCategory.SocketIoClientConnection, $"{LoggingId} disconnecting socket.io connection");
						await TaskUtil.WhenAllCompletedOrCanceled(new Task[]{
							socketIoClient.Disconnect(),
							socketIoClientDisconnectTask,
						});
					}

					// The array is swapped under the lock because OnConnect can fire again on an
					// automatic reconnect and add to it; the snapshot holds the tasks to wait
					// for, and an empty array is left behind.
					Task[] connectionTasksSnapshot;
					lock (connectionTasksLock) {
						connectionTasksSnapshot = connectionTasks;
						connectionTasks = new Task[0];
					}

					// Waits for the collectors, update processors and client status runners of
					// every connect in this attempt.
					await TaskUtil.WhenAllCompletedOrCanceled(connectionTasksSnapshot);

					Log.DebugDetail(Log.DetailCategory.SocketIoClientConnection, $"{LoggingId} finished running socket.io connection");
				} catch (Exception e) {
					capturedException = e;
				}

				// Runs whether or not the block above failed.
				await (socketIoClient?.Disconnect() ?? Task.CompletedTask);

				if (capturedException is Exception exception)
					ExceptionDispatchInfo.Capture(exception).Throw();
			}
		}

		private IList<Uri> GetPossibleConnectionUrls(string vxClientId, Uri dashboardServiceUrl) {
			var urlBuilder = new UriBuilder(dashboardServiceUrl);
			if (urlBuilder.Scheme == "http")
				urlBuilder.Scheme = "ws";
			else if (urlBuilder.Scheme == "https")
				urlBuilder.Scheme = "wss";
			else if (urlBuilder.Scheme == "wss")
				/* as-is */;
			else
				urlBuilder.Scheme = "ws";

			// Starts from an empty query, so any query on the configured URL is replaced; values
			// are URL-encoded by ToString.
			var query = HttpUtility.ParseQueryString("");
			query.Set("access", "vxagent");
			query.Set("vxclientid", vxClientId);
			urlBuilder.Query = query.ToString();

			var url1 = urlBuilder.Uri;
			urlBuilder.Scheme = (urlBuilder.Scheme == "ws") ?"wss" :"ws";
			// A default port is switched with the scheme (80 for ws, 443 for wss); an explicit
			// port is kept for both URLs.
			if (url1.IsDefaultPort)
				urlBuilder.Port = (urlBuilder.Scheme == "ws") ?80 :443;
			var url2 = urlBuilder.Uri;

			return new List<Uri>(new[] { url1, url2 });
		}

		/// <summary>
		/// Any failure, such as no stored value or a string that is not a valid URI, falls back to
		/// index 0, as does a URL not in the list.
		/// </summary>
		private int GetInitialUrlIndex(IList<Uri> urlList) {
			try {
				var lastConnectionUrl = new Uri(LocalStorage.User.GetString("LastConnectionUrl"));
				int i = urlList.IndexOf(lastConnectionUrl);
				if (i == -1)
					return 0;
				Log.Debug($"{LoggingId} starting with URL of last successful connection: {urlList[i]}");
				return i;
			} catch {
				return 0;
			}
		}

		private void CheckForConfigChanges() {
			var latestConfig = Config.Load();

			var latestVxClientId = SystemModel.GetVxClientId();
			// A null id on either side counts as no change.
			bool vxClientIdChanged = (latestVxClientId != null) && (VxClientId != null) && (latestVxClientId != VxClientId);

			// Compares the serialized JSON forms, so a change in any field counts; a null config
			// on either side counts as no change.
			bool configChanged = (Config != null) && (latestConfig != null) && JsonUtil.AsCompactJsonString(latestConfig) != JsonUtil.AsCompactJsonString(Config);

			if (vxClientIdChanged || configChanged) {
				if (vxClientIdChanged)
					Log.Info($"{LoggingId} vxClientId changed from \"{VxClientId}\" to \"{latestVxClientId}\" -- will reconnect using new value");
				if (configChanged)
					Log.Info($"{LoggingId} config changed -- will reconnect using new config");
				CancelRunning();
			}
		}

		/// <summary>
		/// Adapts an action to an EventHandler, ignoring the sender.
		/// </summary>
		private EventHandler MakeEventHandler(Action<EventArgs> handler) {
			return (object sender, EventArgs eventArgs) => {
				handler(eventArgs);
			};
		}

		private EventHandler<T> MakeEventHandler<T>(Action<T> handler) {
			return (object sender, T eventArgs) => {
				handler(eventArgs);
			};
		}

		/// <summary>
		/// Used for config changes and unexpected errors. Cancels the run and arms a 30-second
		/// timer that exits the process with code 1 unless Run reaches its end first.
		/// </summary>
		private void CancelRunning() {
			Log.Info($"{LoggingId} stopping dashboard service connection runner");
			Task.Run(InternalCancellationTokenSource.Cancel);  // run concurrently to allow socket.io connection to gracefully close

			Task.Run(async () => {
				// wait for graceful exit
				try {
					await Task.Delay(30 * 1000, FailsafeExitCancellationTokenSource.Token);
					Log.Error($"{LoggingId} hang detected waiting for dashboard service connection runner to finish - exiting process with exit code 1");
					Environment.Exit(1);
				} catch (OperationCanceledException) {
					// graceful exit
				}
			});
		}

		/// <summary>
		/// Pairs a collector with its periodic config for the collector setup in OnConnect.
		/// </summary>
		private class CollectorInfo {
			public PeriodicCollectorConfig collectorConfig;
			public Collector collector;

			public CollectorInfo(PeriodicCollectorConfig collectorConfig, Collector collector) {
				this.collectorConfig = collectorConfig;
				this.collector = collector;
			}
		}
	}
}
