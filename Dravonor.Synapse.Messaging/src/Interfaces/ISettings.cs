/*
 * Supplies the configured list of SignalR hub entries.
 */
using System.Collections.Generic;
using Dravonor.Synapse.Messaging.Objects;

namespace Dravonor.Synapse.Messaging.Interfaces
{
	public interface ISettings
	{
		List<SignalR> getSignalRHubs();
	}
}
