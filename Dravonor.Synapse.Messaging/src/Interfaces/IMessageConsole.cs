/*
 * Receives a record of each sent and received message with a timestamp.
 */
using Dravonor.Synapse.Messaging.Objects;
using System;

namespace Dravonor.Synapse.Messaging.Interfaces
{
	public interface IMessageConsole
	{
		void SentMessage(string key, string content, DateTime time);
		void ReceivedMessage(MessageReceivedEventArgs msg, DateTime time);
	}
}
