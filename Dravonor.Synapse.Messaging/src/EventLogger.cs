/*
 * Writes Windows event log entries under a fixed source, but only after DiscoverEventSource has
 * found that source. Both methods swallow every exception and report success as a bool, so a
 * logging failure never reaches the caller.
 */
using Dravonor.Synapse.Messaging.Interfaces;
using System;
using System.Diagnostics;

namespace Dravonor.Synapse.Messaging
{
    public class EventLogger : IEventLogger
    {
        private bool initialized = false;
        private static string eventLogSource = "SynapseMessagingService";

        public EventLogger()
        {
        }

        public bool DiscoverEventSource()
        {
            try
            {
                // SourceExists can throw without permission to read the event logs; that case,
                // like a missing source, leaves initialized false.
                if (EventLog.SourceExists(eventLogSource))
                {
                    this.initialized = true;
                    return true;
                }
            }
            catch (Exception) { }
            
            // Can't write logs without permissions or without the Event Source
            return false;
        }

        public bool WriteEntry(string msg, EventLogEntryType eventType)
        {
            if(this.initialized)
                try
                {
                    // A fresh EventLog is created and disposed for each entry.
                    using (EventLog eventLog = new EventLog())
                    {
                        eventLog.Source = eventLogSource;
                        eventLog.WriteEntry(msg, eventType);
                    }
                    return true;
                }
                catch(Exception) { }

            return false;
        }
    }
}
