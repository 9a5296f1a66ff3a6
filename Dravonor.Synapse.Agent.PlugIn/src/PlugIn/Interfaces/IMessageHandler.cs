using System;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using System.Collections.Generic;
using Dravonor.Synapse.Agent.PlugIn.Models;
using System.Threading.Tasks;
namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
	/// <summary>
	/// Used to send/receive messages from other applications in the desktop as
	/// well as send messages to the dictation and external exchange channels.
	/// </summary>
	public interface IMessageHandler
	{
		/// <summary>
		/// Sends a message to all registered listeners on the global communication exchange in a synchronous manner.
		/// This will guarantee message order so that not any other thread can inject a message ahead of this message even if the message needs to be retried.
		/// It also guarantees that any internal subscriptions will be serviced by the time this method returns.
		/// </summary>
		/// <param name="message"></param>
		/// <param name="key">Optional</param>
		void SendMessage(string message, string key = null);

		/// <summary>
		/// Sends a message to all registered listeners on the global communication exchange in an asynchronous manner.
		/// Does not guarantee message ordering or any internal subscriptions will be run by the time this method returns
		/// Defaults to no destination routing keys. This is typically done using the application/instance name.  For V.X.al, the application name is App.Name().
		/// </summary>
		/// <param name="message"></param>
		/// <param name="key">Optional</param>
		Task SendMessageAsync(string message, string key = null, int delayMs = 0);

		/// <summary>
		/// Sends a message via the V.X Prism Messaging Service if applicable, or in the case when running within the Synapse Agent, 
		/// via a local message bus.
		/// </summary>
		/// <param name="message"></param>
		/// <param name="key"></param>
		/// <returns></returns>
		Task SendInternalMessageAsync(string message, string key = null);

		/// <summary>
		/// Defaults to no destination routing keys.
		/// This is typically done using the application/instance name.  For V.X.al, the application name is App.Name().
		/// </summary>
		/// <param name="callback"></param>
		/// <param name="key"></param>
		/// <returns></returns>
		bool Listen(Action<string> callback, string key);

		/// <summary>
		/// Establish a subscription in Synapse for the desired messages
		/// <para>
		/// All string arguments can be null.
		/// The specified callback and keys comprise a binding for use in unlistening the recipient(s).
		/// </para>
		/// </summary>
		/// <param name="callback"></param>
		/// <param name="keys">Defaults to no destination routing keys.</param>
		/// <returns></returns>
		bool Listen(Action<string> callback, HashSet<string> keys = null);

		/// <summary>
		/// Establish a subscription in Synapse for the desired messages.
		/// The specified keys comprise a binding for use in sending or unlistening the recipient.
		/// <para>
		/// All string arguments can be null.
		/// The specified callback and keys comprise a binding for use in unlistening the recipient(s).
		/// </para>
		/// <para>
		/// Not all arguments are inspected or used by all systems.
		/// </para>
		/// <para>
		/// The only mandatory parameter is the callback.
		/// If all other arguments are empty (i.e. null, new HashSet《string》(), or new string[] {}), then
		/// 'every' message received is considered a hit.  It is recommended to at least specify one attribute.
		/// Additionally, only registered type of messages will be processed otherwise the message is discarded.
		/// Actual Modality, Procedure or keys should only be used when it is possible to positively establish the correct interface semantics per the specification.
		/// </para>
		/// </summary>
		/// <param name="callback"></param>
		/// <param name="key"></param>
		/// <param name="modality"></param>
		/// <param name="procedure"></param>
		/// <returns></returns>
		bool Listen(Action<string, string, string> callback, string key, string modality, string procedure);

		/// <summary>
		/// Establish a subscription in Synapse for the desired messages
		/// <para>
		/// All string arguments can be null.
		/// The specified callback and keys comprise a binding for use in unlistening the recipient(s).
		/// </para>
		/// </summary>
		/// <param name="callback"></param>
		/// <param name="keys"></param>
		/// <param name="modality">The callback will be invoked for these keys and this modality.</param>
		/// <param name="procedure">The callback will be invoked for these keys and this procedure.</param>
		/// <returns></returns>
		bool Listen(Action<string, string, string> callback, HashSet<string> keys, string modality, string procedure);

		/// <summary>
		/// Establish a subscription in Synapse for the desired messages
		/// <para>
		/// All string arguments can be null.
		/// The specified callback and keys comprise a binding for use in unlistening the recipient(s).
		/// </para>
		/// </summary>
		/// <param name="callback"></param>
		/// <param name="key"></param>
		/// <param name="modalities">The callback will be invoked for this key and one of the listed modalities.</param>
		/// <param name="procedures">The callback will be invoked for this key and one of the listed procedures.</param>
		/// <returns></returns>
		bool Listen(Action<string, string, string> callback, string key, HashSet<string> modalities, HashSet<string> procedures);

		/// <summary>
		/// Establish a subscription in Synapse for the desired messages
		/// <para>
		/// All string arguments can be null.
		/// The specified callback and keys comprise a binding for use in unlistening the recipient(s).
		/// </para>
		/// </summary>
		/// <param name="callback"></param>
		/// <param name="keys"></param>
		/// <param name="modalities"></param>
		/// <param name="procedures"></param>
		/// <returns></returns>
		bool Listen(Action<string, string, string> callback, HashSet<string> keys, HashSet<string> modalities, HashSet<string> procedures);

		/// <summary>
		/// Unlistens the plugin from incoming messages (on the global communication exchange).
		/// </summary>
		bool UnListen(Action<string> callback, string key);

		/// <summary>
		/// Unlistens the plugin from incoming messages (on the global communication exchange).
		/// </summary>
		bool UnListen(Action<string, string, string> callback, string key);

		/// <summary>
		/// Unlistens the plugin from incoming messages (on the global communication exchange).
		/// </summary>
		bool UnListen(Action<string> callback, HashSet<string> keys=null);

		/// <summary>
		/// Unlistens the plugin from incoming messages (on the global communication exchange).
		/// </summary>
		bool UnListen(Action<string, string, string> callback, HashSet<string> keys = null);

		/// <summary>
		/// Event indicating the status of the global communication exchange
		/// </summary>
		event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
	}
}
