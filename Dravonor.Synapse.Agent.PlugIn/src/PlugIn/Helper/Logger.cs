/*
 * Writes log messages to two places: the trace listeners first, then the Windows event log under
 * one source name. The static Logger holds the shared event logger, which Initialize sets up, and
 * LoggerProxy exposes the same calls through the ILogger interface.
 */
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System;
using System.Diagnostics;

namespace Dravonor.Synapse.Agent.PlugIn.Helper
{
    /// <summary>
    /// Logger helper class, uses Windows event log to write log messages
    /// </summary>
    public static class Logger
    {
        public static EventLogger EventLog { get; private set; }
        /// <summary>
        /// Run this before logging so EventLog is set; until then, each call still reaches Trace,
        /// and the event-log write throws and is swallowed.
        /// </summary>
        public static void Initialize()
        {
            EventLog = new EventLogger("Synapse Desktop Agent");
            EventLog.DiscoverEventSource();
        }

        public static void Error(string message)
        {
            Trace.TraceError(message);
            // Any failure from the event log is discarded, so a logging call never throws to its
            // caller.
            try
            {
                EventLog.WriteEntry(message, EventLogEntryType.Error);
            }
            catch (Exception)
            {
            }
        }
        public static void Error(string message, Exception exception)
        {
            // The message and the full exception text are joined by CRLF, and both places receive
            // the same string.
            Trace.TraceError(string.Format("{0}\r\n{1}", message, exception.ToString()));
            try
            {
                EventLog.WriteEntry(string.Format("{0}\r\n{1}", message, exception.ToString()), EventLogEntryType.Error);
            }
            catch (Exception)
            {
            }
        }
        public static void Warning(string message)
        {
            Trace.TraceWarning(message);
            try
            {
                EventLog.WriteEntry(message, EventLogEntryType.Warning);
            }
            catch (Exception)
            {
            }
        }
        public static void Information(string message)
        {
            Trace.TraceInformation(message);
            try
            {
                EventLog.WriteEntry(message, EventLogEntryType.Information);
            }
            catch (Exception)
            {
            }
        }
    }



    /// <summary>
    /// Forwards each call unchanged to the static Logger.
    /// </summary>
    public class LoggerProxy : ILogger
    {
        public void Error(string message)
        {
            Logger.Error(message);
        }

        public void Error(string message, Exception exception)
        {
            Logger.Error(message, exception);
        }

        public void Warning(string message)
        {
            Logger.Warning(message);
        }

        public void Information(string message)
        {
            Logger.Information(message);
        }
    }

}
