/*
 * Wraps a file stream so an upload read from it can be watched and abandoned: each Read adds the
 * requested count to Uploaded, prints Progress to the console and restarts a timer. If Timeout
 * milliseconds pass with no Read, the timer's thread-pool callback TimesOut cancels
 * CancellationToken, and later Reads throw. The lock keeps that callback and Read or Dispose from
 * using the timer at once.
 */
using System;
using System.IO;
using System.Threading;

namespace Dravonor.Synapse.Shared.Stream
{
    public class CancellableFileStream : FileStream, ICancellableStream
    {
        private long filesize = 1;
        private object lockObject = new object();
        private Timer timer;

        /// <summary>
        /// The timeout parameter replaces the 60000 initializer on Timeout, and the timer gets it
        /// as both first due time and period.
        /// </summary>
        public CancellableFileStream(string path, FileMode mode, long timeout = 120000) : base(path, mode)
        {
            filesize = new FileInfo(path).Length;
            Timeout = timeout;
            CancellationToken = new CancellationTokenSource();

            // Start countdown
            timer = new Timer(TimesOut, null, Timeout, Timeout);
        }

        public long Uploaded { get; private set; }

        /// <summary>
        /// Uploaded over file length, e.g. 250 of 1000 bytes gives 0.25, printed as 25.00%; an
        /// empty file makes this a double division by zero.
        /// </summary>
        public double Progress => (double)Uploaded / filesize;

        public CancellationTokenSource CancellationToken { get; private set; }

        public long Timeout { get; } = 60000;

        public override int Read(byte[] array, int offset, int count)
        {
            // Once the timer has fired, every later Read throws, so a consumer cannot mistake a
            // timed-out upload for a finished one.
            if (CancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(CancellationToken.Token);
            }

            // Adds the requested size before the base read, so it can run ahead of the bytes
            // actually returned.
            Uploaded += count;

            // Start or reset countdown
            lock (lockObject)
            {
                timer?.Change(Timeout, Timeout);
            }

            Console.WriteLine($"Progress: {(Progress * 100).ToString("N")}%");

            return base.Read(array, offset, count);
        }

        public void TimesOut(object state)
        {
            lock (lockObject)
            {
                timer?.Dispose();
                timer = null;

                CancellationToken?.Cancel();
            }
        }

        /// <summary>
        /// Declared with new, so a call through a Stream or FileStream reference skips this timer
        /// and token cleanup.
        /// </summary>
        public new void Dispose()
        {
            lock (lockObject)
            {
                timer?.Dispose();
                timer = null;

                CancellationToken?.Dispose();
                CancellationToken = null;
            }

            base.Dispose();
        }
    }
}
