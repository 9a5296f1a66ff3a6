/*
 * Runs the agent's supervision loop. It starts a background copy of installation logs once. Each
 * iteration then makes sure an enterprise machine id exists, loads the config, resolves the client
 * id and runs a dashboard service connection until that ends. Failures inside an iteration are
 * logged and the loop restarts after a fixed delay. Cancellation is the only exit, after which the
 * loop waits for the log copy task before finishing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dravonor.Synapse.VxAgent.Agent
{
	public class AgentRunner : Runner
	{
		public AgentRunner() : base("agent")
		{
		}

		protected override async Task Run(CancellationToken cancellationToken)
		{
			Log.Info($"{LoggingId} started");
			State.Init();

			int iteration = 0;
			try
			{
				// Started once, outside the loop, so the log copy runs alongside every iteration;
				// its task is awaited only after the loop exits.
				var installationLogCollectionTask = new CopyInstallationLogsRunner().Start(cancellationToken);
				while (true)
				{
					iteration += 1;
					var iterationLogginId = $"[iteration {iteration}]";

					try
					{
						Log.Debug($"{LoggingId} ensure enterprise machine id");
						// A failure here is logged and does not stop the iteration, so config
						// loading and the connection still go ahead.
						if (Util.Enterprise.EnsureEnterpriseMachineId())
						{
							Log.Info($"{LoggingId} generated enterprise machine id");
						}
					}
					catch (Exception ex)
					{
						Log.Error($"{LoggingId} failed ensuring enterprise machine id: {ex.DeepMessage()}");
					}

					try
					{
						var config = Config.Load();
						var vxClientId = SystemModel.GetVxClientId();

						var downloadRunningTask = new DashboardServiceConnectionRunner(config, vxClientId).Start(cancellationToken);

						// Waits for the connection runner to end by completing, faulting or being
						// cancelled; WhenAny does not rethrow a fault, so only the token decides
						// whether the loop exits here.
						await Task.WhenAny(new Task[] { downloadRunningTask });
						if (cancellationToken.IsCancellationRequested)
						{
							break;
						}
						Log.Info($"{LoggingId} {iterationLogginId} completed");
					}
					catch (Exception ex)
					{
						Log.Error($"{LoggingId} {iterationLogginId} unexpected exception {ex}");
					}

					var restartDelayMs = 10000;
					Log.Info($"{LoggingId} restarting agent after a {restartDelayMs} ms delay");
					try
					{
						// 10000 ms is a 10 second pause between iterations; cancelling during the
						// pause throws OperationCanceledException, which ends the loop.
						await Task.Delay(restartDelayMs, cancellationToken);
					}
					catch (OperationCanceledException)
					{
						// if cancellationToken caused the task to finish, break out of the main loop and abort the agent
						break;
					}
					catch (Exception ex)
					{
						Log.Error($"{LoggingId} {iterationLogginId} unexpected error waiting to restart the agent: {ex}");
					}
				}
				// A log copy task ended by the token counts as finished here rather than as an
				// error.
				await TaskUtil.WhenAllCompletedOrCanceled(installationLogCollectionTask);
			}
			catch (Exception ex)
			{
				Log.Error($"{LoggingId} uncaught exception: {ex}");
				throw;
			}

			Log.Info($"{LoggingId} completed");
		}
	}
}
