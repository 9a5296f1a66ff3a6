/*
 * Groups small helpers for the plug-in: a browser-name check, a pairing of a reset event with
 * clinical-context data, shared constants, a Windows event log writer and a string extension that
 * cuts out the text between two markers. The types share no state. The one call order that matters
 * is that EventLogger.DiscoverEventSource must succeed before WriteEntry or WriteEntryAsync can
 * log anything.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Dravonor.Synapse.Helper.Model;

namespace Dravonor.Synapse.Agent.PlugIn.Helper
{
    public class Browser
    {
        /// <summary>
        /// The match is exact and case-sensitive; "ZaldatraVX" counts only when vxInstalled is
        /// true.
        /// </summary>
        public static bool Supported(string browser, bool vxInstalled)
        {
            return browser == "Default" ||
                       browser == "Chrome" ||
                       browser == "Edge" ||
                       (browser == "ZaldatraVX" && vxInstalled);
        }
    }

    public class CCEvent
    {
        public System.Threading.ManualResetEvent Ev { get; set; }
        /// <summary>
        /// The constructor does not set this, so it is null until assigned.
        /// </summary>
        public Models.GetClinicalContextData Data { get; set; }

        public CCEvent(System.Threading.ManualResetEvent ev)
        {
            Ev = ev;
        }
    }

    public class CVConstants
    {
        public static readonly byte[] Entropy = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        // RetryCacheExpiry - units are seconds: 24 hours
        public const long RetryCacheExpiry = 24 * 60 * 60;

        // File error handling constants
        public static TimeSpan ResendFilesInterval = TimeSpan.FromMinutes(5);
    }

    public class EventLogger : Dravonor.Synapse.Agent.PlugIn.Interfaces.IEventLogger
    {
        private string eventLogSource;
        /// <summary>
        /// Only a successful DiscoverEventSource sets this, and nothing clears it. WriteEntry
        /// refuses to log while it is false.
        /// </summary>
        private bool initialized;

        public EventLogger(string source)
        {
            eventLogSource = source;
        }

        public bool DiscoverEventSource()
        {
            // Any exception from the source lookup, such as one for lacking permission to search
            // the event logs, is swallowed and reported as false, which leaves the logger
            // uninitialized.
            try
            {
                if (EventLog.SourceExists(eventLogSource))
                {
                    this.initialized = true;
                    return true; 
                }
            }
            catch (Exception) { }
            return false;
        }

        public bool WriteEntry(string msg, EventLogEntryType eventType)
        {
            if (initialized)
            {
                // A failed write is swallowed and returned as false, so logging does not throw
                // into the caller.
                try 
                { 
                    EventLog.WriteEntry(eventLogSource, msg, eventType);
                    return true; 
                }
                catch (Exception) { }
            }
            return false;
        }

        public System.Threading.Tasks.Task<bool> WriteEntryAsync(string msg, EventLogEntryType eventType)
        {
            // Runs on the thread pool. The initialized test short-circuits, so WriteEntry is not
            // called when the source was never discovered.
            return System.Threading.Tasks.Task.Run(() => { return (initialized == true && WriteEntry(msg, eventType)); } );
        }
    }

    public static class StringExtensions
    {
        public static string SubString(this string str, string left, string right)
        {
            string empty = string.Empty;

            // A null or empty marker gives an empty string rather than an exception.
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
            {
                return empty;
            }

            var found_left = str.IndexOf(left);
            var index_left = found_left + left.Length;

            // Example: for "a[bc]d" with "[" and "]", found_left is 1, index_left is 2 and
            // index_right is 4, so Substring(2, 2) returns "bc".
            if (found_left >= 0 && index_left > 0)
            {
                var index_right = str.IndexOf(right);

                // right is searched from the start of str, not from after left. Adjacent markers,
                // as in "[]", make index_right equal to index_left. Both cases return empty.
                if (index_right > index_left)
                {
                    return str.Substring(index_left, index_right - index_left);
                }
            }

            return empty;
        }
    }

}
