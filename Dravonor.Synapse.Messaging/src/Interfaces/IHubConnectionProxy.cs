/*
 * Wraps a SignalR client connection. It covers URL, query string, headers and authentication, plus
 * start and stop and group join and leave. It also sends notifications and registers handlers
 * taking zero, two or three strings. Notify here takes id, key, data, which differs from the data,
 * id, key order in IMessage.
 */
using Dravonor.Synapse.Agent.PlugIn.Models;
using Microsoft.AspNet.SignalR.Client;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Messaging.Interfaces
{
	public interface IHubConnectionProxy
	{
		bool Authenticate { get; set; }
		string ConnectionUrl { set; }
		string ConnectionQueryString { get; set; }
		IDictionary<string, string> Headers { get; }
		string State { get; }
		IHubProxy CreateHubProxy(string hubname);
		Task Start();
		bool Stop();
		void Dispose();
		bool ProductionMode { get; }
		void Join(string id);
		void UnJoin(string id);
		void Notify(string id, string key, string data);
		void NotifyModality(string id, string key, string data, string modality, string procedure);
		void On(string eventName, System.Action callback);
		void On(string eventName, System.Action<string, string> callback);
		void On(string eventName, System.Action<string, string, string> callback);
		event System.EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
	}
}
