/*
 * Adapts a VXMessageManager to the CommonMessageHandler base. NewMessageHandler builds the manager
 * from a message console and wraps it, and the constructor forwards the manager's connection-state
 * changes as this handler's own event. Outgoing messages go through SendFilteredMessage, either
 * blocking in SendMessage or on a pool thread in SendMessageAsyncInternal. InitializeAsync must
 * finish before IsInitialized becomes true. Dispose detaches from the manager and nulls it, after
 * which both send paths do nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Agent.Properties;
using Dravonor.Synapse.Messaging;
using Dravonor.Synapse.Messaging.Interfaces;
using ConnectionState = Dravonor.Synapse.Agent.PlugIn.Models.ConnectionState;

namespace Dravonor.Synapse.Agent.Helper
{
    class VXMessageHandler: CommonMessageHandler, IVXMessageHandler
    {
        public override event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        /// <summary>
        /// The subscription keeps a reference from the manager to this handler until Dispose(true)
        /// removes it.
        /// </summary>
        public VXMessageHandler(VXMessageManager manager, IAgentInternal agent) : base(agent)
        {
            this.manager = manager;
            this.manager.ConnectionStateChanged += OnManagerConnectionStateChanged;
        }

        /// <summary>
        /// Raises the event when the state is changed
        /// </summary>
        private void OnManagerConnectionStateChanged(object sender, PlugIn.Models.ConnectionStateChangedEventArgs e)
        {
            // Raised with this handler as sender, so listeners never see the manager. Nothing is
            // raised when no one has subscribed.
            ConnectionStateChanged?.Invoke(this, e);
        }

        ~VXMessageHandler()
        {
            // Dispose(false) only acts when disposing is true, so the finalizer releases nothing
            // itself.
            Dispose(false);
        }

        public override void Dispose()
        {
            Dispose(true);
            // Once disposal has run, the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Creates a new VXMessageHandler.
        /// </summary>
        /// <returns></returns>
        internal static VXMessageHandler NewMessageHandler(IMessageConsole messageConsole, IAgentInternal agent)
        {
            VXMessageManager manager = null;

            try
            {
                manager = VXMessageManager.NewMessageManager(messageConsole);
            }
            catch (Exception e)
            {
                Logger.Error(Resources.ErrorInstantiatingMessageManager, e);
                // Rethrows the same exception after logging, so the caller sees the original
                // failure and stack.
                throw;
            }
            return new VXMessageHandler(manager, agent);
        }

        /// <summary>
        /// Sends the message to to the host using the underlying messaging library.
        /// </summary>
        /// <param name="message"></param>
        public override void SendMessage(string message, string key = null)
        {
            // The manager is null after Dispose, so a send on a disposed handler is silently
            // dropped.
            if (manager != null)
            {
                try
                {
                    // Blocks until the send finishes. A failure arrives wrapped by Wait and is
                    // only traced, never rethrown to the caller.
                    SendFilteredMessage(message, key).Wait();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceError($"VXMessageHandler.SendMessage Key: {(string.IsNullOrEmpty(key) ? "" : key)}, data:{(string.IsNullOrEmpty(message) ? "" : message)}, exception {ex}");
                }
            }
        }

        protected override Task SendMessageAsyncInternal(string message, string key = null, int delayMs = 0)
        {
            // Runs on the thread pool. A positive delayMs waits before sending, for example 500
            // waits half a second; zero or a negative value sends at once.
            return Task.Run(() => {
                if (manager == null) return;
                else {
                    if (delayMs > 0)
                    {
                        Thread.Sleep(delayMs);
                    }
                }

                try
                {
                    // Waits for the send to finish, so any failure, including one wrapped by
                    // Wait, reaches this catch.
                    SendFilteredMessage(message, key).Wait();
                }
                catch (Exception ex)
                {
                    Logger.Error($"VXMessageHandler.SendMessageInterlal Key: {(string.IsNullOrEmpty(key) ? "" : key)}, data:{(string.IsNullOrEmpty(message) ? "" : message)}, exception {ex}");
                }
            });
        }

        public Task InitializeAsync(string serverUrl)
        {
            return Task.Run(async () =>
            {
                await ((IVXMessageManager)manager).InitializeAsync(serverUrl);
                // Set only after the manager's initialization completes; if it fails, the returned
                // task faults and the flag keeps its previous value.
                this.IsInitialized = true;
            });
        }

        /// <summary>
        /// Order matters: stop listening, drop the event link, dispose the manager, then null it so
        /// a second Dispose skips this block.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing) {
                //Free any managed objects here.
                if (manager != null)
                {
                    manager.UnListen();
                    manager.ConnectionStateChanged -= OnManagerConnectionStateChanged;
                    manager.Dispose();
                    manager = null;
                }
                // DisposeBase runs on every Dispose(true) call, including repeated ones.
                DisposeBase();
            }
        }
    }
}
