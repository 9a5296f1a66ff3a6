/*
 * Adapts a SignalRMessageManager to the agent's message-handler interface. NewMessageHandler
 * creates the manager and then the handler, and IsInitialized becomes true only after
 * InitializeAsync succeeds. Outgoing messages go through SendFilteredMessage while holding the
 * read side of a static reader-writer lock. RefreshHeaders takes the write side, so a header
 * update and a send never overlap. Dispose detaches from the manager and drops it. After that, the
 * properties return empty strings and sends do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.Properties;
using Dravonor.Synapse.Helper;
using Dravonor.Synapse.Messaging;
using Dravonor.Synapse.Messaging.Interfaces;
using Newtonsoft.Json;


namespace Dravonor.Synapse.Agent.Helper
{
    /// <summary>
    /// Wraps any failure from InitializeAsync with one fixed message, keeping the original
    /// exception as InnerException.
    /// </summary>
    public class MessageHandlerException : Exception
    {
       public MessageHandlerException(Exception ex)
            : base(defaultMessage, ex)
        {
        }

        private static string defaultMessage = "An error occured while initializing the message handler.";
    }

    internal class SignalRMessageHandler : CommonMessageHandler, ISignalRMessageHandler
    {
        // This is static because we need it before an instance can be created.
        static ReaderWriterLockSlim tokenUpateLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Raised with this handler as the sender each time the manager reports a connection state
        /// change.
        /// </summary>
        public override event EventHandler<PlugIn.Models.ConnectionStateChangedEventArgs> ConnectionStateChanged;

        protected SignalRMessageHandler(SignalRMessageManager manager, IAgentInternal agent) : base(agent)
        {
            this.manager = manager;

            this.manager.ConnectionStateChanged += OnManagerConnectionStateChanged;
        }

        /// <summary>
        /// Forward connection state changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnManagerConnectionStateChanged(object sender, PlugIn.Models.ConnectionStateChangedEventArgs e)
        {
            // Nothing is raised when no one has subscribed.
            ConnectionStateChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Dispose(false) releases nothing in this class; only an explicit Dispose detaches from
        /// the manager.
        /// </summary>
        ~SignalRMessageHandler()
        {
            this.Dispose(false);
        }

        public string DesktopSessionId
        {
            get
            {
                // manager is null after Dispose.
                if (manager == null)
                    return string.Empty;

                return (manager as ISignalRMessageManager).DesktopSessionID;
            }
        }

        public string ServerName
        {
            get
            {
                if (manager == null)
                    return string.Empty;

                return (manager as ISignalRMessageManager).ServerName;
            }
        }

        public void RefreshHeaders(IDictionary<string, string> headers)
        {
            if (manager != null)
            {
                try
                {
                    // lock the entire refresh so SendMessage, ReceiveMessage, etc. don't send with the old token
                    Trace.TraceInformation("Refreshing SignalR headers");
                    // Waits until no send holds the read lock, and keeps new sends waiting until
                    // the refresh ends.
                    tokenUpateLock.EnterWriteLock();

                    (manager as ISignalRMessageManager).RefreshHeaders(headers);
                }
                catch (Exception e)
                {
                    // Errors are logged and not rethrown, so callers cannot tell a failed refresh
                    // from a successful one.
                    Logger.Error(string.Format("Error refreshing SignalR headers {0}", e));
                }
                finally
                {
                    tokenUpateLock.ExitWriteLock();
                }
            }
        }

        public override void SendMessage(string message, string key = null) // DO NOT USE or MAKE ASYNC
        {
            if (manager != null)
            {
                try
                {
                    // lock the entire refresh so SendMessage, ReceiveMessage, etc. don't send with the old token
                    tokenUpateLock.EnterReadLock();

                    // Blocks the caller until the filtered send finishes. An error from it arrives
                    // through Wait as an AggregateException and is traced with the key and
                    // message, never thrown.
                    this.SendFilteredMessage(message, key).Wait();  // Must be done this way for Plugins
                }
                catch(Exception e)
                {
                    Trace.TraceError(string.Format("SignalRMessageHandler.SendMessage Key: {0}, data:{1}, exception {2}", string.IsNullOrEmpty(key) ? "" : key, string.IsNullOrEmpty(message) ? "" : message, e));
                }
                finally
                {
                    tokenUpateLock.ExitReadLock();
                }
            }
        }

        protected override Task SendMessageAsyncInternal(string message, string key = null, int delayMs = 0)
        {
            return Task.Run(() =>
            {
                if (manager != null)
                {
                    if (delayMs > 0)
                    {
                        // The delay, for example 500 ms, is slept on the pool thread before the
                        // read lock is taken, so a delayed message does not hold up header
                        // refreshes.
                        Thread.Sleep(delayMs);
                    }

                    try
                    {
                        // lock the entire refresh so SendMessage, ReceiveMessage, etc. don't send with the old token
                        tokenUpateLock.EnterReadLock();

                        this.SendFilteredMessage(message, key).Wait(); // Must be done this way for Plugins
                    }
                    catch (Exception e)
                    {
                       Trace.TraceError(string.Format("SignalRMessageHandler.SendMessageInternal Key: {0}, data:{1}, exception {2}", string.IsNullOrEmpty(key) ? "" : key, string.IsNullOrEmpty(message) ? "" : message, e));
                    }
                    finally
                    {
                        tokenUpateLock.ExitReadLock();
                    }
                }
            });
        }

        public override void Dispose()
        {
            Dispose(true);

            // The finalizer's Dispose(false) would do nothing here, so it is skipped once cleanup
            // has run.
            GC.SuppressFinalize(this);
        }

        internal static SignalRMessageHandler NewMessageHandler(IMessageConsole messageConsole, string desktopSessionId, IAgentInternal agent)
        {
           SignalRMessageManager manager = null;

            try
            {
                manager = SignalRMessageManager.NewMessageManager(messageConsole, desktopSessionId);
            }
            catch (Exception e)
            {
                // A manager failure is logged and rethrown unchanged, so a handler is built only
                // once its manager exists.
                Logger.Error(Resources.ErrorInstantiatingMessageManager, e);
                throw;
            }

            return new SignalRMessageHandler(manager, agent);
        }

        public async Task InitializeAsync(string ssoUrlsHttp, string ssoUrlsHttps, string originUrl, string localHostServerName, int localHostPortNumber, bool useLocalHttps)
        {
            try
            {
                await (manager as ISignalRMessageManager).InitializeAsync(ssoUrlsHttp, ssoUrlsHttps, originUrl, localHostServerName, localHostPortNumber, useLocalHttps);

                // Not reached if the manager's initialization throws, so IsInitialized stays as it
                // was.
                IsInitialized = true;
            }
            catch (Exception ex)
            {
                throw new MessageHandlerException(ex);
            }
        }

        protected void Dispose(bool disposing)
        {
            // With disposing false, as from the finalizer, nothing is touched.
            if (disposing)
            {
                if (manager != null)
                {
                    // Stops listening before unsubscribing and disposing. Nulling manager
                    // afterwards makes later sends and property reads see no manager.
                    manager.UnListen();

                    manager.ConnectionStateChanged -= OnManagerConnectionStateChanged;

                    manager.Dispose();

                    manager = null;
                }

                this.DisposeBase();
            }
        }
    }
}
