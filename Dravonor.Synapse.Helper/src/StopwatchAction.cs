using System;
using System.Diagnostics;

namespace Dravonor.Synapse.Helper
{
    public static class StopwatchAction
    {
        private static TraceEventType traceLevel = TraceEventType.Error;
        public static TraceEventType TraceLevel { get { return traceLevel; } set { traceLevel = value; } }

        /// <summary>
        /// Only runs the action; message is ignored and no time is measured.
        /// </summary>
        public static void Run(string message, Action action)
        {
            action.Invoke();
        }

        /// <summary>
        /// measures the elapsed time of an action.
        /// </summary>
        /// <param name="message">trace message used if tracing at Verbose level, and message contains {0} to indicate replacement of elapsed time in milliseconds</param>
        /// <param name="action">action ot measure</param>
        public static void Trace(string message, Action action)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            action.Invoke();
            stopwatch.Stop();
            System.Diagnostics.Trace.WriteLineIf(TraceLevel == TraceEventType.Verbose, string.Format(message, stopwatch.ElapsedMilliseconds));
        }

        public static long Run(Action action)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            action.Invoke();
            stopwatch.Stop();
            return stopwatch.ElapsedMilliseconds;
        }

        /// <summary>
        /// Same as Run(Action); message is unused.
        /// </summary>
        public static long RunEx(string message, Action action)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            action.Invoke();
            stopwatch.Stop();
            return stopwatch.ElapsedMilliseconds;
        }
    }
}
