/*
 * Calls a callback repeatedly until the token is cancelled, with a fixed pause before each call.
 * Exceptions from the callback are swallowed, so one failure does not end the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dravonor.Synapse.VxAgent.Agent
{
	public class PeriodicCallbackRunner : Runner
	{
		private int PeriodMs { get; }
		private CallbackDelegate Callback { get; }

		public PeriodicCallbackRunner(int periodMs, CallbackDelegate callback) : base("periodiccallback")
		{
			Callback = callback;
			PeriodMs = periodMs;
		}

		protected override async Task Run(CancellationToken cancellationToken)
		{
			Log.Debug($"{LoggingId} started");

			while (true)
			{
				// Cancellation ends the delay without throwing, and the check below then exits
				// before another call.
				await TaskUtil.WhenCompletedOrCanceled(
						Task.Delay(PeriodMs, cancellationToken));

				if (cancellationToken.IsCancellationRequested)
				{
					break;
				}

				try
				{
					Callback();
				}
				catch
				{
				}
			}

			Log.Debug($"{LoggingId} completed");
		}

		public delegate void CallbackDelegate();
	}
}
