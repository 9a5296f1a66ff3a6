/*
 * Console entry point that starts the agent runner with its own cancellation source and blocks
 * reading keys until S is pressed. It then cancels the source and awaits the agent. Errors raised
 * during that shutdown are logged at debug level, and any other exception is logged as unhandled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dravonor.Synapse.VxAgent.Agent
{
	class Program
	{
		static async Task Main(string[] args)
		{
			try
			{
				Log.Info("=== Dravonor.Synapse.VxAgent executing ===");

				Log.Debug("constructing agent");
				var agent = new Dravonor.Synapse.VxAgent.Agent.AgentRunner();
				var cts = new CancellationTokenSource();

				Console.WriteLine("press ctrl-c to exit");
				Console.WriteLine("press the S key to stop gracefully");
				var task = agent.Start(cts.Token);
				ConsoleKeyInfo cki;
				do
				{
					// Keys other than S are read and ignored.
					cki = Console.ReadKey();
				}
				while (cki.Key != ConsoleKey.S);
				Console.WriteLine("");
				Log.Debug($"[program] STOPPING AGENT");
				cts.Cancel();
				try
				{
					Log.Debug($"[program] WAITING FOR AGENT TO FINISH");
					await task;
					Log.Debug($"[program] DONE WAITING FOR AGENT TO FINISH");
				}
				catch (Exception ex)
				{
					Log.Debug($"[program] EXCEPTION WAITING FOR AGENT TO FINISH: {ex.DeepMessage()}");
				}
			}
			catch (Exception ex)
			{
				Log.Error($"unhandled exception: {ex}");
			}
		}
	}
}
