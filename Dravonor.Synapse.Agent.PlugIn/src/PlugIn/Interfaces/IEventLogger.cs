using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
    /// <summary>
    /// Writes to the Windows event log for the plugin; DiscoverEventSource should be checked first,
    /// because creating a source needs elevated rights and this interface cannot create one.
    /// </summary>
    public interface IEventLogger
    {

		/// <summary>
		/// Tests whether the event source exists
		/// Creating or displaying an event source requires elevated privileges on the local computer.
		/// The source exists if it is mapped to a log or if it is mapped to a log which does not exist.
		/// The method will only return true when the log and the source exist.
		/// This method cannot create logs.
		/// </summary>
		/// <returns></returns>
		bool DiscoverEventSource();

		/// <summary>
		/// Writes an entry to the event viewer log for the plugin
		/// </summary>
		/// <param name="msg"></param>
		/// <returns></returns>
		bool WriteEntry(string msg, EventLogEntryType eventType);

		/// <summary>
		/// Writes an entry to the event viewer log in a separate task 
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="eventType"></param>
		/// <returns></returns>
		Task<bool> WriteEntryAsync( string msg, EventLogEntryType eventType );
    }
}
