using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dravonor.Synapse.Agent.PlugIn.Models;

namespace Dravonor.Synapse.Messaging.Interfaces
{
    /// <summary>
	///  Message Agent that defines all functions the plugin messagers should have
	/// 
	/// </summary>
	public interface IMessageManager
    {
        // Send Messages
        Task SendInternalMessage(string message, string key = null);
        /// <summary>
        /// A null key is allowed by default.
        /// </summary>
        Task SendMessage(string message, string key = null);
        // Listen to Messages
        bool Listen(Action<string> callback, string key);
        /// <summary>
        /// A null key set is allowed. Each Listen must be paired with an UnListen that uses the
        /// same callback instance to remove it.
        /// </summary>
        bool Listen(Action<string> callback, HashSet<string> keys = null);
        // Listen to Messages and additional parameters are passed up through the callback
        bool Listen(Action<string, string, string> callback, string key, string modality, string procedure);
        /// <summary>
        /// The three-argument callback also receives the modality and procedure, which the keys,
        /// modalities and procedures filter.
        /// </summary>
        bool Listen(Action<string, string, string> callback, HashSet<string> keys, string modality, string procedure);
        bool Listen(Action<string, string, string> callback, string key, HashSet<string> modalities, HashSet<string> procedures);
        bool Listen(Action<string, string, string> callback, HashSet<string> keys, HashSet<string> modalities, HashSet<string> procedures);
        // UnListen to Notifications
        bool UnListen(Action<string> callback, string key);
        /// <summary>
        /// Removal matches on the delegate instance, so a new lambda will not remove an earlier
        /// registration.
        /// </summary>
        bool UnListen(Action<string> callback, HashSet<string> keys = null);
        // UnListen to Notifications with param
        bool UnListen(Action<string, string, string> callback, string key);
        bool UnListen(Action<string, string, string> callback, HashSet<string> keys = null);
        // Remove previously registered UnListenAll callbacks
        bool UnListen(); // Remove registered UnListenAll callbacks
        // Dispose of the messaging and stop the messaging services
        void Dispose();
        // Event Handlers
        event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
	}
}
