/*
 * Common send/receive contract: Notify sends data to an id under an optional key, NotifyModality
 * adds modality and procedure, and events report incoming messages and connection changes.
 */
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Messaging.Objects;
using System;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Messaging.Interfaces
{
	public interface IMessage : IDisposable
	{
		Task Notify(string data, string id, string key = null);
		Task NotifyModality(string data, string id, string key, string modality = null, string procedure = null);
		event EventHandler<MessageReceivedEventArgs> MessageReceived;
		event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
	}
}
