/*
 * Abstracts event-log output: discovering the source and writing typed entries.
 */
using Dravonor.Synapse.Messaging.Objects;
using System.Diagnostics;

namespace Dravonor.Synapse.Messaging.Interfaces
{
	public interface IEventLogger
	{
		bool DiscoverEventSource();
		bool WriteEntry(string msg, EventLogEntryType eventType);
	}
}
