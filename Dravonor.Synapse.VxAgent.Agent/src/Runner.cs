/*
 * Base for background loops: each instance gets a LoggingId numbered per label, and Start runs the
 * subclass's Run on the thread pool with the caller's cancellation token.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Dravonor.Synapse.VxAgent.Agent {

	public abstract class Runner {
		private static ConcurrentDictionary<string, LoggingNumber> loggingNumbers = new ConcurrentDictionary<string, LoggingNumber>();

		private class LoggingNumber {
			public int value = 0;
		}

		/// <summary>
		/// TryGetValue avoids a new allocation on the common path; GetOrAdd keeps one counter per
		/// label under races, and Interlocked gives the first runner of a label 1, the next 2.
		/// </summary>
		private static int GetNextLoggingNumber(string loggingLabel) {
			if (!loggingNumbers.TryGetValue(loggingLabel, out LoggingNumber loggingNumber)) {
				loggingNumber = loggingNumbers.GetOrAdd(loggingLabel, new LoggingNumber());
			}
			return Interlocked.Increment(ref loggingNumber.value);
		}

		protected abstract Task Run(CancellationToken cancellationToken);

		public string LoggingId { get; }

		public Runner(string loggingLabel) {
			this.LoggingId = $"[{loggingLabel} {GetNextLoggingNumber(loggingLabel)}]";
		}
		
		/// <summary>
		/// The returned task finishes when Run does and carries any exception Run throws.
		/// </summary>
		public Task Start(CancellationToken cancellationToken) {
			return Task.Run(async () => {
				await Run(cancellationToken);
			});
		}
	}
}
