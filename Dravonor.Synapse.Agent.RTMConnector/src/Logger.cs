/*
 * Writes the connector's log lines to one text file per day under the machine-wide application
 * data folder, through a buffering trace listener. Initialize must run first: it takes the level
 * threshold from the agent's desktop log severity, opens the file for today and hooks assembly
 * resolution. Each LogX helper passes its entry to LogEntry. LogEntry filters by level, formats
 * the text, switches to a new file when the day changes, and writes with the matching
 * TraceEventType.
 */
namespace Dravonor.Synapse.Agent.RTMConnector
{
    using Dravonor.Synapse.Agent.PlugIn.Interfaces;
    using Dravonor.Synapse.Agent.RTMConnector.Configuration;
    using Dravonor.Synapse.Helper;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;

    internal static class Logger
    {
        /// <summary>
        /// Ordered by numeric value, so LogEntry can drop anything below CurrentLogLevel with one
        /// comparison.
        /// </summary>
        internal enum Level
        {
            Verbose = 1,
            Information = 2,
            Error = 3
        }

        private static BufferTraceListener trace = null;
        /// <summary>
        /// The date the open file was named after; LogEntry compares its day of month with the
        /// current time to decide when to switch files.
        /// </summary>
        private static DateTime date;
        private static IAgent agent;
        private static string LogFolderPath;
               
        private static Logger.Level CurrentLogLevel = Logger.Level.Information;
        private static bool initialized = false;

        internal static void Initialize(IAgent agent)
        {
            // Later calls are ignored, so the first agent passed in sets the severity and the file
            // location.
            if (initialized) return;
            Logger.agent = agent;
            CurrentLogLevel = MapSeverity(agent.DesktopLogSeverity);
            date = DateTime.Now;            
            LogFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Dravonor Medical Systems\Synapse\DesktopAgent");
            trace = new BufferTraceListener(LogFolderPath + "/rtm-connector-log-" + date.ToString("yyyy-MM-dd") + ".txt", agent.DesktopLogSeverity,null);
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            initialized = true;
        }

        /// <summary>
        /// TraceEventType values rise as severity falls: Critical 1, Error 2, Warning 4,
        /// Information 8, Verbose 16. For example, Warning (4) fails both tests below and maps to
        /// Information.
        /// </summary>
        public static Level MapSeverity(TraceEventType severity)
        {
            if(severity >= TraceEventType.Verbose)
            {
                return Level.Verbose;
            }
            if (severity <= TraceEventType.Error)
            {
                return Level.Error;
            }
            return Level.Information;            
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Runs only when normal resolution fails. These two names load from Config.BasePath,
            // and returning null for any other name lets that failure stand.
            if (args.Name != null && args.Name.Contains("System.Runtime.CompilerServices.Unsafe"))
                return Assembly.LoadFrom(Path.Combine(Config.BasePath, "System.Runtime.CompilerServices.Unsafe.dll"));

            if (args.Name != null && args.Name.Contains("System.Text.Json"))
                return Assembly.LoadFrom(Path.Combine(Config.BasePath, "System.Text.Json.dll"));

            return null;
        }

        internal static void LogEntry(Logger.Level logLevel, Exception exception, string template, params object[] obj)
        {
            // Example: with CurrentLogLevel at Information (2), a Verbose entry (1) returns here
            // before any formatting.
            if (logLevel < CurrentLogLevel)
                return;
            try
            {
                string text = string.Format(template, obj);
                if (logLevel == Logger.Level.Error && exception != null)
                    text = text + "\r\n" + string.Format("{0}: {1}", exception.Message, exception.StackTrace);
                DateTime now = DateTime.Now;
                // Only the day of month is compared. On a change, the buffer is flushed and the
                // listener closed before a listener for the new date's file replaces it.
                if (now.Day != date.Day)
                {
                    trace.FlushBuffer();
                    trace.Close();
                    trace.Dispose();
                    trace = null;
                    date = now;
                    trace = new BufferTraceListener(
                        LogFolderPath + "/" +
                        "rtm-connector-log-" + date.ToString("yyyy-MM-dd") + ".txt", agent.DesktopLogSeverity, null);
                }
                if (logLevel == Logger.Level.Error)
                {
                    trace.WriteLine(TraceEventType.Error, text);
                }
                else if (logLevel == Logger.Level.Information)
                {
                    trace.WriteLine(TraceEventType.Information, text);
                }
                else
                {
                    trace.WriteLine(TraceEventType.Verbose, text);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Requires Initialize, because trace is null until then and this call sits outside
        /// LogEntry's catch.
        /// </summary>
        internal static void Flush()
        {
            trace.Flush();
        }

        internal static void LogVerbose(string template, params object[] obj)
        {
            Logger.LogEntry(Logger.Level.Verbose, (Exception)null, template, obj);
        }
        internal static void LogWarning(string template, params object[] obj)
        {
            Logger.LogEntry(Logger.Level.Verbose, (Exception)null, template, obj);
        }
        internal static void LogInformation(string template, params object[] obj)
        {
            Logger.LogEntry(Logger.Level.Information, (Exception)null, template, obj);
        }
        internal static void LogError(string template, params object[] obj)
        {
            Logger.LogEntry(Logger.Level.Error, (Exception)null, template, obj);
        }
        internal static void LogError(Exception ex, string template, params object[] obj)
        {
            Logger.LogEntry(Logger.Level.Error, ex, template, obj);
        }

    }
}
