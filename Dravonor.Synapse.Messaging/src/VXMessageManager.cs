/*
 * Creates and wires a manager for the VX message hub: a private constructor reached through
 * NewMessageManager, then InitializeAsync registers services and pulls the event logger, messenger
 * and observer from IoC. This class assigns those three only inside InitializeAsync, so they stay
 * unset until it has run. The messenger's connection-state events are raised again from this
 * object, and one Disconnected-to-Connected change is raised during initialization. Dispose
 * releases the messenger and observer and calls MessageTracerInitializer.Dispose.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Messaging.Interfaces;

namespace Dravonor.Synapse.Messaging
{
    public class VXMessageManager : CommonMessageManager, IVXMessageManager
    {
        #region Public Members

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="messageConsole"></param>
        private VXMessageManager(IMessageConsole messageConsole)
        {
            this.messageConsole = messageConsole;
            // Runs for every instance created and is balanced by MessageTracerInitializer.Dispose
            // in Dispose.
            MessageTracerInitializer.Initialise();
        }

        /// <summary>
        /// Creates VXMessageManager instance for new connection
        /// </summary>
        /// <param name="messageConsole">An instance of IMessageConsole used to display output messages</param>
        /// <returns>VXMessageManager</returns>
        public static VXMessageManager NewMessageManager(IMessageConsole messageConsole)
        {
            // The constructor is private, so this factory is the only way to create an instance.
            VXMessageManager messageManager = new VXMessageManager(messageConsole);
            return messageManager;
        }

        #endregion Public Members

        #region Connection event handlers

        /// <summary>
        /// SignalR connection state changed event handler
        /// </summary>
        /// <param name="sender">event sender</param>
        /// <param name="e">event arguments</param>
        private void ConnectionStateChangedImpl(object sender, ConnectionStateChangedEventArgs e)
        {
        }

        #endregion Connection event handlers

        #region Initialize

        /// <summary>
        /// Initialize all Agent framework objects
        /// </summary>
        public Task InitializeAsync(string serverUrl)
        {
            // The whole setup runs on a thread-pool thread; the returned task completes when it
            // has finished.
            return Task.Run(() =>
            {
                // Failures in registration or in resolving and using the event logger happen
                // outside the try, so they fault the returned task.
                IoC.RegisterVx(serverUrl, this.messageConsole);

                _eventLogger = IoC.GetInstance<IEventLogger>();
                _eventLogger.DiscoverEventSource();

                // A failure while resolving the messenger or observer is logged and swallowed, so
                // the returned task still completes successfully with whatever fields were already
                // set.
                try
                {
                    _messenger = IoC.GetInstance<IMessage>();
                    _messenger.ConnectionStateChanged += OnConnectionStateChanged;

                    _observer = IoC.GetInstance<IObserver>();

                    // Subscribing this empty handler before the Invoke calls gives the event at
                    // least one handler, so ConnectionStateChanged is not null when invoked.
                    ConnectionStateChanged += ConnectionStateChangedImpl;

                    // Raised on a separate task that is not awaited, so subscribers may be
                    // notified after the task returned by InitializeAsync has completed.
                    Task.Run(() =>
                    {
                        ConnectionStateChanged.Invoke(this, new ConnectionStateChangedEventArgs(ConnectionState.Disconnected, ConnectionState.Connected));
                    });

                    // Logged once the objects are resolved, without waiting for the state-change
                    // notification.
                    _eventLogger.WriteEntry(@"Connected to VX MessageHub successfully", EventLogEntryType.Information);
                }
                catch (Exception)
                {
                    _eventLogger.WriteEntry(@"Connected to VX MessageHub failed", EventLogEntryType.Error);
                }
            });
        }

        private void OnConnectionStateChanged(object sender, ConnectionStateChangedEventArgs e)
        {
            // Raises the messenger's event again with this manager as sender and the original
            // arguments.
            ConnectionStateChanged.Invoke(this, e);
        }
        #endregion Initialize

        #region IDisposable

        /// <summary>
        /// Dispose of unmanaged resource
        /// </summary>
        /// <param name="disposing">true when managed resource may be disposed, false otherwise</param>
        protected override void Dispose(bool disposing)
        {
            // The _disposed guard makes repeat calls skip the release steps, but base.Dispose
            // still runs on every call.
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_messenger != null)
                    {
                        _messenger.Dispose();
                        _messenger = null;
                    }

                    if (_observer != null)
                    {
                        _observer.Dispose();
                        _observer = null;
                    }
                }

                _ = _messenger;
                // Called whether or not disposing is true, balancing the Initialise call in the
                // constructor.
                MessageTracerInitializer.Dispose();
                _disposed = true;
            }
            base.Dispose(disposing);
        }
        #endregion IDisposable

        #region Event

        /// <summary>
        /// call when connection state is changed
        /// </summary>
        public override event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        #endregion Event
    }
}
