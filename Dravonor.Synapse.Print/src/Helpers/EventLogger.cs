using Dravonor.Synapse.Print.Interfaces;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Print.Helpers
{
    public class EventLogger : IEventLogger
    {
        private string eventLogSource;
        private bool initialized;

        public EventLogger(string source)
        {
            eventLogSource = source;
        }

        /// <summary>
        /// Returns true only when the source is created here. An existing source returns false but
        /// still enables writing.
        /// </summary>
        public bool RegisterEventSource()
        {
            try
            {
                if (!EventLog.SourceExists(eventLogSource))
                {
                    // Creating a source needs administrative rights. If it fails, initialized
                    // stays false and every later write is skipped.
                    EventLog.CreateEventSource(eventLogSource, "Application");
                    initialized = true;
                    return true;
                }

                initialized = true;

            }
            catch (Exception)
            {
                // Eat it - Probably the case we that logger does not have admin permission
                // initialized = flag is still false which means unable to write to event log but don't hault the process
            }

            return false;
        }

        /// <summary>
        /// Returns false instead of throwing when not initialized or when the write fails.
        /// </summary>
        public bool WriteEntry(string msg, EventLogEntryType eventType)
        {
            if (initialized)
            {
                try
                {
                    EventLog.WriteEntry(eventLogSource, msg, eventType);
                    return true;
                }
                catch // Eat it - We are here mainly because we are not registered as an eventsource
                {
                    // Swallow the exception so this process does not hault
                }
            }
            return false;
        }

        public Task<bool> WriteEntryAsync(string msg, EventLogEntryType eventType)
        {
            // The flag is read on the pool thread, just before the write.
            return Task.Run(() => (initialized && WriteEntry(msg, eventType)));
        }
    }
}
