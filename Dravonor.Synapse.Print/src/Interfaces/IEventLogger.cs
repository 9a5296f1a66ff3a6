/*
 * Contract for the Windows event log: register a source, then write entries synchronously or
 * asynchronously, with each call reporting success as a bool.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Print.Interfaces
{
    public interface IEventLogger
    {
        bool RegisterEventSource();
        bool WriteEntry(string msg, EventLogEntryType eventType);
        Task<bool> WriteEntryAsync(string msg, EventLogEntryType eventType);
    }
}
