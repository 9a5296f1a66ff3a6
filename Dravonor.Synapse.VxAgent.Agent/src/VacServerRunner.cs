/*
 * Serves clients over a named pipe, giving each accepted connection its own
 * ClientConnectionRunner, which is kept with its task in a locked list. Two helper loops run
 * beside the accept loop: one removes and disposes connections whose tasks have ended, and the
 * other refreshes recent sessions on a timer. Commands fan out to every connected client, and
 * their results are reduced to one. A change in client info is recorded in recent sessions and
 * turned into a combined status update for the emit callback. On cancellation the server closes
 * every client pipe and awaits all connection and helper tasks.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dravonor.Synapse.VxAgent.Agent
{
	public class VacServerRunner : Runner
	{
		object clientConnectionListLock = new object();
		/// <summary>
		/// Guarded by clientConnectionListLock; readers take array snapshots so they can iterate
		/// without holding the lock.
		/// </summary>
		IList<ClientConnection> _clientConnectionList = new List<ClientConnection>();
		/// <summary>
		/// Cancelled and replaced whenever a client connects, which wakes the cleanup loop so it
		/// starts watching the new connection's task.
		/// </summary>
		private CancellationTokenSource signalNewClientConnectionCancellationTokenSource = new CancellationTokenSource();

		public VacServerRunner(string pipeName, EmitVxClientUpdateDelegate emitVxClientUpdateCallback) : base("vacserver")
		{
			PipeName = pipeName;
			EmitVxClientUpdateCallback = emitVxClientUpdateCallback;
		}

		public Task<CommandResult> ExecuteCommand(Command command, CancellationToken commandCancellationToken)
		{
			// An unknown command fails at once with a result and never reaches any client.
			if (!Commands.IsKnownCommand(command.Name))
			{
				return Task.FromResult(new CommandResult(command.Id, false, null, "unknown command"));
			}
			return Task.Run(async () =>
			{
				// Snapshot taken at call time, so clients that connect later do not receive this
				// command.
				var cr = (from runner in GetClientConnectionRunners()
						  select runner.ExecuteCommand(command, commandCancellationToken)).ToArray();
				Log.Debug($"{LoggingId} sending {command} to {(cr.Length == 0 ? "no" : cr.Length.ToString())} {(cr.Length == 1 ? "client" : "clients")}");
				try
				{
					// Failures of single clients are swallowed here; their faulted tasks are still
					// passed to ReduceMultipleCommandResults.
					await Task.WhenAll(cr);
				}
				catch { }
				// Checked only after every client has finished; cancellation wins over any
				// results.
				if (commandCancellationToken.IsCancellationRequested)
				{
					throw new OperationCanceledException($"command execution canceled ({command})");
				}
				return Commands.ReduceMultipleCommandResults(command, cr);
			});
		}

		public void EmitClientStatusUpdate()
		{
			// Only connections whose instance has an ExecutionId count toward the status.
			var conns = GetClientConnectionRunners()
			.Where(conn => !String.IsNullOrEmpty(conn.Instance.ExecutionId));

			var statuses = conns
			.Select(conn => conn.Instance.Status);

			// Priority is error, then active, then loggedout, and the result is shutdown when
			// nothing matches or no connection counts; for example, statuses loggedout and active
			// give active.
			var systemStatus =
				statuses.Where(status => status == "error").FirstOrDefault()
				?? statuses.Where(status => status == "active").FirstOrDefault()
				?? statuses.Where(status => status == "loggedout").FirstOrDefault()
				?? "shutdown"
				;

			var timestamp = SystemModel.JsonUtcTimestampNow;
			JObject update = new JObject(
				new JProperty("updated", timestamp),
				new JProperty("client", new JObject(
					new JProperty("updated", timestamp),
					new JProperty("status", systemStatus)
				))
			);

			// Per-client updates are merged in connection order on top of the status fields.
			conns
			.Select(conn => conn.GetClientInstanceUpdate())
			.ToList()
			.ForEach(clientUpdate => JsonUtil.MergeJObject(update, clientUpdate));

			EmitVxClientUpdateCallback(update);
		}

		public void OnClientInfoUpdated(ClientConnectionRunner clientConn)
		{
			// Records this instance first, then rebuilds the status from all connections rather
			// than from this one alone.
			RecentSessions.UpdateInstance(clientConn.Instance);
			EmitClientStatusUpdate();
		}

		private string PipeName { get; }
		private EmitVxClientUpdateDelegate EmitVxClientUpdateCallback { get; }

		private ClientConnectionRunner[] GetClientConnectionRunners()
		{
			lock (clientConnectionListLock)
			{
				return _clientConnectionList.Select(cc => cc.Runner).ToArray();
			}
		}

		private Task[] GetClientConnectionTasks()
		{
			lock (clientConnectionListLock)
			{
				return _clientConnectionList.Select(cc => cc.Task).ToArray();
			}
		}

		private void SignalNewClientConnection()
		{
			// Runs on a pool thread, so work triggered by Cancel, such as the cleanup loop waking,
			// does not run on the accept loop.
			Task.Run(() =>
			{
				var cts = signalNewClientConnectionCancellationTokenSource;
				signalNewClientConnectionCancellationTokenSource = new CancellationTokenSource();
				cts.Cancel();
			});
		}

		protected override async Task Run(CancellationToken cancellationToken)
		{
			Log.Debug($"{LoggingId} started");

			// Both helpers start before the first accept and are awaited only at shutdown.
			var clientConnectionCleanupTask = RunClientConnectionCleanup(cancellationToken);
			var periodicRecentSessionsUpdatesTask = RunPeriodicRecentSessionsUpdates(cancellationToken);

			while (!cancellationToken.IsCancellationRequested)
			{
				NamedPipeServerStream pipeStream = null;
				try
				{
					try
					{
						Log.Debug($"{LoggingId} constructing pipe server stream");
						// A new server instance is created for each client, up to the system
						// maximum, so several clients can be connected at once.
						pipeStream = new NamedPipeServerStream(
							pipeName: PipeName,
							direction: PipeDirection.InOut,
							maxNumberOfServerInstances: NamedPipeServerStream.MaxAllowedServerInstances,
							transmissionMode: PipeTransmissionMode.Message,
							options: PipeOptions.Asynchronous,
							inBufferSize: 0,
							outBufferSize: 0,
							pipeSecurity: GetPipeSecurity());
					}
					catch (Exception ex)
					{
						Log.Debug($"{LoggingId} exception constructing pipe server stream: {ex.DeepMessage()}\nwaiting 5 seconds and tring again");
						// Pipe creation is retried after 5000 ms (5 seconds); cancellation cuts
						// the wait short, and the while condition then stops the loop.
						await TaskUtil.WhenCompletedOrCanceled(Task.Delay(5000, cancellationToken));
						continue;
					}

					try
					{
						var connectionsCount = GetClientConnectionRunners().Length;
						Log.Debug($"{LoggingId} waiting for {(connectionsCount == 0 ? "" : "another ")}client to connect");
						await pipeStream.WaitForConnectionAsync(cancellationToken);
					}
					catch (OperationCanceledException)
					{
						// this happens when the agent is closing (it's normal)
					}
					catch (Exception ex)
					{
						Log.Debug($"{LoggingId} exception waiting for client to connect: {ex.DeepMessage()}");
						continue;
					}

					// Also reached when WaitForConnectionAsync was cancelled; the unconnected
					// stream is disposed in finally.
					if (cancellationToken.IsCancellationRequested)
					{
						break;
					}

					var clientConnection = new ClientConnectionRunner(pipeStream, OnClientInfoUpdated);
					pipeStream = null; // ClientConnection will take over the pipe

					var clientConnectionTask = clientConnection.Start(cancellationToken);
					lock (clientConnectionListLock)
					{
						_clientConnectionList.Add(new ClientConnection(runner: clientConnection, task: clientConnectionTask));
					}
					// Signalled after the entry is in the list, so the cleanup loop sees the new
					// task when it wakes.
					SignalNewClientConnection();
				}
				finally
				{
					// Disposes only a stream that was not handed to a client runner, such as one
					// whose wait failed or was cancelled.
					pipeStream?.Dispose();
					pipeStream = null;
				}
			}

			try
			{
				foreach (var conn in GetClientConnectionRunners())
				{
					// Closing pipes lets each client task finish so WhenAll can complete.
					conn.ClosePipe();
				}
				// Awaited, not waited on: this code can run inline in the token's Cancel, and a
				// blocking wait there would keep the helpers' own cancellation from ever running.
				await Task.WhenAll(
						new List<Task>(GetClientConnectionTasks()) { clientConnectionCleanupTask, periodicRecentSessionsUpdatesTask }.ToArray());
			}
			catch { }

			Log.Debug($"{LoggingId} completed");
		}

		private Task RunClientConnectionCleanup(CancellationToken cancellationToken)
		{
			return Task.Run(async () =>
			{
				var waitingForCancellationTask = Task.Delay(-1, cancellationToken);

				while (!cancellationToken.IsCancellationRequested)
				{
					// Linked anew on each pass to the current signal source, so a new client or
					// shutdown ends this wait.
					var waitingForNotificationTask = Task.Delay(-1, CancellationTokenSource.CreateLinkedTokenSource(signalNewClientConnectionCancellationTokenSource.Token, cancellationToken).Token);
					// Wakes when any client task ends, a client connects or the agent is
					// cancelled; the task list is rebuilt on each pass so new connections are
					// watched.
					await Task.WhenAny(new List<Task>(GetClientConnectionTasks().ToList()) { waitingForCancellationTask, waitingForNotificationTask }.ToArray());

					if (!cancellationToken.IsCancellationRequested)
					{
						lock (clientConnectionListLock)
						{
							var i = 0;
							// The index advances only when an entry is kept, because RemoveAt
							// shifts the next entry into position i.
							while (i != _clientConnectionList.Count)
							{
								if (_clientConnectionList[i].Task.IsCompleted)
								{
									var clientConnection = _clientConnectionList[i];
									Log.Debug($"{LoggingId} removed client {clientConnection.Runner.LoggingId}");
									_clientConnectionList.RemoveAt(i);
									// A dispose failure moves on to the next entry; the failed
									// entry is already out of the list.
									try { clientConnection.Dispose(); }
									catch (Exception) { continue; }
								}
								else
								{
									i++;
								}
							}
						}
					}
				}
			});
		}

		private Task RunPeriodicRecentSessionsUpdates(CancellationToken cancellationToken)
		{
			return Task.Run(async () =>
			{
				while (!cancellationToken.IsCancellationRequested)
				{
					try
					{
						// Converts the seconds to whole milliseconds, so 2.5 gives 2500;
						// cancellation throws here, and the empty catch lets the while condition
						// end the loop.
						await Task.Delay(
							(int)(RecentSessions.periodicUpdateIntervalSeconds * 1000d),
							cancellationToken);
						// Only instances that have an ExecutionId are recorded.
						RecentSessions.UpdateInstances(GetClientConnectionRunners().Select(conn => conn.Instance).Where(instance => !String.IsNullOrEmpty(instance.ExecutionId)));
					}
					catch { }
				}
			});
		}

		/// <summary>
		/// Grants read/write to authenticated users and full control to the identity running this
		/// process; full control includes the right to create further instances of the same pipe.
		/// </summary>
		private static PipeSecurity GetPipeSecurity()
		{
			var pipeSecurity = new PipeSecurity();

			var authUsersSid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
			var authUsersRule = new PipeAccessRule(authUsersSid, PipeAccessRights.ReadWrite, AccessControlType.Allow);
			pipeSecurity.AddAccessRule(authUsersRule);

			var currentUserSid = System.Security.Principal.WindowsIdentity.GetCurrent().User;
			var currentUserRule = new PipeAccessRule(currentUserSid, PipeAccessRights.FullControl, AccessControlType.Allow);
			pipeSecurity.AddAccessRule(currentUserRule);

			return pipeSecurity;
		}

		/// <summary>
		/// Pairs a runner with the task returned by its Start; disposing the pair disposes only the
		/// runner.
		/// </summary>
		private sealed class ClientConnection : IDisposable
		{
			public ClientConnectionRunner Runner { get; }
			public Task Task { get; }

			public ClientConnection(ClientConnectionRunner runner, Task task)
			{
				Runner = runner;
				Task = task;
			}

			public void Dispose()
			{
				Runner.Dispose();
			}
		}

	}
}
