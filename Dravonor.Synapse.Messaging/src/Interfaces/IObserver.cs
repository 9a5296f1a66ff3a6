using System;
using System.Collections.Generic;

namespace Dravonor.Synapse.Messaging.Interfaces
{
    /// <summary>
	///  Observer that defines message listening
	/// 
	/// </summary>
	public interface IObserver
    {
        // direct dispatching
        void DispatchInternal(string message, string key = null);
        // Listen to Messages
        bool Listen(string desktopSessionId, Action<string> callback, HashSet<string> keys = null);
        // Listen to Messages and additional parameters are passed up through the callback
        bool Listen(string desktopSessionId, Action<string, string, string> callback, HashSet<string> keys = null, HashSet<string> modality = null, HashSet<string> procedure = null);
        // UnListen to Notifications
        bool UnListen(string desktopSessionId, Action<string> callback, HashSet<string> keys = null);
        /// <summary>
        /// Removes the callback under a single key only.
        /// </summary>
        bool UnListen(string desktopSessionId, Action<string> callback, string key);
        // UnListen to Notifications with param
        bool UnListen(string desktopSessionId, Action<string, string, string> callback, HashSet<string> keys = null);
        /// <summary>
        /// Needs the same delegate instance that was passed to Listen.
        /// </summary>
        bool UnListen(string desktopSessionId, Action<string, string, string> callback, string key);
        // UnListen all callbacks for the desktop (this is a special case) -> unlisten all keys on certain callback functions such as desktopInit
        bool UnListen(string desktopSessionId);
        // Stop the observer
        void Dispose();
    }
}
