using System;

namespace Dravonor.Synapse.Print.Helpers
{
    /* Utility to improve trace level of message. If you use in Synapse, you should 
    use WinDbgTraceListener as well. However, it cannot be used in Synapse Print 
    project so that Synapse Logger is defined here instead */
    public static class Logger
    {
        /// <summary>
        /// Null until Initialize runs. Earlier calls reach only the trace listeners, because the
        /// resulting exception is swallowed.
        /// </summary>
        public static EventLogger EventLog { get; private set; }

        /// <summary>
        /// Run once at startup, before any other method here, so that entries reach the event log.
        /// </summary>
        public static void Initialize()
        {
            EventLog = new EventLogger("Synapse Print Zip");
            EventLog.RegisterEventSource();
        }

        public static void Error(string message)
        {
            // Let trace listeners flush
            System.Diagnostics.Trace.TraceError(message);
            try
            {
                // Event log failures are swallowed so that logging never stops the caller.
                EventLog.WriteEntry(message, System.Diagnostics.EventLogEntryType.Error);
            }
            catch (Exception)
            {
            }
        }

        public static void Error(string message, Exception exception)
        {
            // Message and exception text go on separate lines of a single entry.
            System.Diagnostics.Trace.TraceError($"{message}\r\n{exception}");
            try
            {
                EventLog.WriteEntry($"{message}\r\n{exception}", 
                    System.Diagnostics.EventLogEntryType.Error);
            }
            catch (Exception)
            {

            }
        }


        public static void Warning(string message)
        {
            // Let trace listeners flush
            System.Diagnostics.Trace.TraceWarning(message);
            try
            {
                EventLog.WriteEntry(message, System.Diagnostics.EventLogEntryType.Warning);
            }
            catch (Exception)
            {

            }
        }


        public static void Information(string message)
        {
            // Let trace listeners flush
            System.Diagnostics.Trace.TraceInformation(message);
            try
            {
                EventLog.WriteEntry(message, System.Diagnostics.EventLogEntryType.Information);
            }
            catch (Exception)
            {

            }
        }
    }
}
