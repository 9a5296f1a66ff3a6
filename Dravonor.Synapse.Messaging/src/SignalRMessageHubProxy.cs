/*
 * Wraps one SignalR hub connection whose settings come from the entry in
 * SignalRMessageManager.signalRHubs named "MessageHubAuth", compared case-insensitively. StartHub
 * checks the Authorization header against the authenticate flag, then configures the connection,
 * creates the hub proxy and registers server callbacks before it starts. Join and UnJoin send a
 * request and then block until the server's OnJoin or OnUnJoin callback raises the private Joined
 * or UnJoined event, for up to 30 seconds. Every call branches on ProductionMode: either a real
 * hub Invoke or the matching method on the connection proxy itself. Incoming OnNotify and
 * OnNotifyModality calls reach subscribers through MessageReceived.
 */
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Messaging.Interfaces;
using Dravonor.Synapse.Messaging.Objects;
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Messaging
{
    public class SignalRMessageHubProxy : Base, ISignalRMessageHubProxy
    {
        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
        private IEventLogger _eventLogger;
        private IHubProxy _hub;
        private IHubConnectionProxy _hubConnectionProxy;
        private string _hubUrl;
        private string _hubName;
        private bool _disposed;
        private IDictionary<string, string> _headers;
        private string _queryStrings;
        bool _authenticate;
        /// <summary>
        /// Ids added by Join and removed by UnJoin; as a set, it records an id joined twice only
        /// once.
        /// </summary>
        HashSet<string> _rejoinSet = new HashSet<string>();

        /// <summary>
        /// The constructor checks index 1 only when the array has more than one entry, so with this
        /// single entry only "MessageHubAuth" matches.
        /// </summary>
        string[] thisHubNames = { "MessageHubAuth" };

        public SignalRMessageHubProxy(IHubConnectionProxy hubConnectionProxy, IEventLogger eventLogger)
        {
            _hubConnectionProxy = hubConnectionProxy;
            _hubConnectionProxy.ConnectionStateChanged += OnHubConnectionProxyConnectionStateChanged;
            ConnectionStateChanged += ConnectionStateChangedImpl;

            _eventLogger = eventLogger;

            // The loop does not stop at a match, so the last matching entry's settings win. With
            // no match, the URL, name and headers stay null and _authenticate stays false.
            foreach (SignalR s in SignalRMessageManager.signalRHubs)
            {
                if (s.Name.ToLower() == thisHubNames[0].ToLower() || (thisHubNames.Length > 1 && s.Name.ToLower() == thisHubNames[1].ToLower()))
                {
                    _authenticate = s.Authenticate;
                    _hubUrl = s.Url;
                    _hubName = s.Name;
                    _headers = s.Headers;
                    _queryStrings = s.QueryStrings;
                }
            }
        }

        /// <summary>
        /// Gives the host part of the configured hub URL, without scheme, port or path, or an empty
        /// string when no URL was configured.
        /// </summary>
        public string ServerName
        {
            get
            {
                if (!string.IsNullOrEmpty(_hubUrl))
                {
                    var uri = new Uri(_hubUrl);
                    return uri.Host;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// An empty handler that keeps ConnectionStateChanged subscribed from construction until
        /// Dispose removes it.
        /// </summary>
        private void ConnectionStateChangedImpl(object sender, ConnectionStateChangedEventArgs e)
        {
        }

        /// <summary>
        /// Re-raises the connection proxy's state changes with this object as the sender, so
        /// subscribers here see them.
        /// </summary>
        private void OnHubConnectionProxyConnectionStateChanged(object sender, ConnectionStateChangedEventArgs e)
        {
            ConnectionStateChanged?.Invoke(this, e);
        }

        /// <summary>
        /// On the disposing path the connection proxy is disposed and set to null, so the Stop call
        /// only runs when disposing is false. The _disposed flag makes later calls skip straight to
        /// base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _hubConnectionProxy.Dispose();
                    _hubConnectionProxy = null;
                }

                if (_hubConnectionProxy != null)
                {
                    _hubConnectionProxy.Stop();
                }

                _disposed = true;

                // only remove the handler if the object is disposed.
                ConnectionStateChanged -= ConnectionStateChangedImpl;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Failures are logged and rethrown inside StartHubAsync, so callers see them as a faulted
        /// task.
        /// </summary>
        public Task StartHub()
        {
            return StartHubAsync();
        }

        async private Task StartHubAsync()
        {
            try
            {
                // Ensure that header settings consistent with authenticate flag
                if (_authenticate)
                {
                    // The flag and the header must agree: with the flag set, a missing or null
                    // header set throws, and with the flag clear, an Authorization header throws.
                    // Both checks run before the connection is touched.
                    if (_headers == null || ((_headers != null) && !_headers.ContainsKey("Authorization")))
                    {
                        throw new Exception("Authenticate flag is specified but Authentication header is not set");
                    }
                }

                if ((!_authenticate) && (_headers != null) && _headers.ContainsKey("Authorization"))
                {
                    throw new Exception("Authenticate header is specified but Authenticate flag is not set");
                }


                // Url, query string and authenticate mode are assigned before CreateHubProxy and
                // Start, which rely on them.
                _hubConnectionProxy.Authenticate = _authenticate;
                _hubConnectionProxy.ConnectionQueryString = _queryStrings;
                _hubConnectionProxy.ConnectionUrl = _hubUrl;
                _hub = _hubConnectionProxy.CreateHubProxy(_hubName);

                // Entries are appended to whatever headers the connection already holds;
                // RefreshHeaders is the path that clears them first.
                if (_headers != null)
                {
                    foreach (KeyValuePair<String, String> item in _headers)
                    {
                        _hubConnectionProxy.Headers.Add(item);
                    }
                }

                // Callbacks are registered before Start, so an acknowledgement or message sent
                // right after connecting has a handler.
                ListenToServer();

                await _hubConnectionProxy.Start();

                _eventLogger.WriteEntry("Connected to Remote SignalR MessageHub successfully", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                _eventLogger.WriteEntry("ERROR in Dravonor.Synapse.Messaging.SignalRMessageHubProxy.StartHub: " + ex.ToString(), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Returns true on success; on failure it logs and rethrows, so it never returns false.
        /// </summary>
        public bool StopHub()
        {
            try
            {
                _hubConnectionProxy.Stop();
                return true;
            }
            catch (Exception e)
            {
                _eventLogger.WriteEntry("ERROR in Dravonor.Synapse.Messaging.SignalRMessageHubProxy.StopHub: " + e.ToString(), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Replaces every connection header with the given set. A null argument throws in the loop
        /// after the old headers have already been cleared.
        /// </summary>
        public void RefreshHeaders(IDictionary<string, string> headers)
        {
            _hubConnectionProxy.Headers.Clear();
            foreach (KeyValuePair<String, String> item in headers)
            {
                _hubConnectionProxy.Headers.Add(item);
            }
        }

        public Task Join(string id)
        {
            // The id is recorded before the join is tried, so it stays in the set even if
            // JoinAsync fails or times out.
            _rejoinSet.Add(id);
            return JoinAsync(id);
        }

        async private Task JoinAsync(string id)
        {
            var waitEvent = new ManualResetEvent(false);
            var setComplete = new EventHandler((o, ea) =>
            {
                waitEvent.Set();
            });

            try
            {
                // Subscribing before the request is sent means a fast OnJoin acknowledgement still
                // sets the wait handle.
                this.Joined += setComplete;

                // An exact comparison with the lowercase "connected". If the state is anything
                // else, the connection is started first.
                if (_hubConnectionProxy.State != "connected")
                {
                    await _hubConnectionProxy.Start();
                }

                // In production the request goes through the hub proxy's Invoke; otherwise the
                // connection proxy's own Join is called.
                if (_hubConnectionProxy.ProductionMode)
                {
                    await _hub.Invoke("Join", id);
                }
                else
                {
                    _hubConnectionProxy.Join(id);
                }

                //if we didn't see the joined event within 30 seconds, something must be wrong..
                if (!waitEvent.WaitOne(30 * 1000))
                {
                    if (_hubConnectionProxy.ProductionMode)
                    {
                        await _hub.Invoke("UnJoin", id);
                    }
                    else
                    {
                        _hubConnectionProxy.UnJoin(id);
                    }
                    throw new Exception("Timed out waiting for Join ack.");
                }


            }
            catch (Exception ex)
            {
                // Both the config hint and the full exception are logged, then the exception
                // propagates to the caller.
                _eventLogger.WriteEntry("Failed to connect to communication hub. Verify proper setting in Dravonor.Synapse.Messaging.config. ", EventLogEntryType.Error);
                _eventLogger.WriteEntry("ERROR in Dravonor.Synapse.Messaging.SignalRMessageHubProxy.Join: " + ex.ToString(), EventLogEntryType.Error);
                throw;
            }
            finally
            {
                // Removing the handler in finally stops a late acknowledgement from touching this
                // call's wait handle.
                this.Joined -= setComplete;
            }

            return;
        }


        public Task UnJoin(string id)
        {
            _rejoinSet.Remove(id);
            return UnJoinAsync(id);
        }

        /// <summary>
        /// When not connected, it logs and pre-sets the wait handle so the wait returns at once,
        /// but the UnJoin request is still sent.
        /// </summary>
        async private Task UnJoinAsync(string id)
        {
            var waitEvent = new ManualResetEvent(false);
            var setComplete = new EventHandler((o, ea) =>
            {
                waitEvent.Set();
            });

            try
            {
                if (_hubConnectionProxy.State != "connected")
                {
                    _eventLogger.WriteEntry("Disconnected from hub, could not UnJoin", EventLogEntryType.Information);
                    waitEvent.Set();
                }

                this.UnJoined += setComplete;

                if (_hubConnectionProxy.ProductionMode)
                {
                    await _hub.Invoke("UnJoin", id);
                }
                else
                {
                    _hubConnectionProxy.UnJoin(id);
                }

                // The wait's result is ignored, so a missing OnUnJoin acknowledgement is not an
                // error; the method just returns after 30 seconds.
                waitEvent.WaitOne(30 * 1000);
            }
            catch (Exception ex)
            {
                _eventLogger.WriteEntry("ERROR in Dravonor.Synapse.Messaging.SignalRMessageHubProxy.UnJoin: " + ex.ToString(), EventLogEntryType.Error);
                throw;
            }
            finally
            {
                this.UnJoined -= setComplete;
            }

            return;
        }

        public Task Notify(String data, String id, String key = null)
        {
            return NotifyAsync(data, id, key);
        }

        /// <summary>
        /// If the state, lowercased, is not "connected", it joins the target id first. That starts
        /// the connection and adds the id to _rejoinSet. A null key is sent as an empty string.
        /// </summary>
        async private Task NotifyAsync(String data, String id, String key = null)
        {
            try
            {
                if (_hubConnectionProxy.State.ToString().ToLower() != "connected")
                {
                    await Join(id);
                }

                if (_hubConnectionProxy.ProductionMode)
                {
                    await _hub.Invoke("Notify", id, key == null ? String.Empty : key, data);
                }
                else
                {
                    _hubConnectionProxy.Notify(id, key == null ? String.Empty : key, data);
                }
            }
            catch (Exception ex)
            {
                _eventLogger.WriteEntry("ERROR in Dravonor.Synapse.Messaging.SignalRMessageHubProxy.Notify: " + ex.ToString(), EventLogEntryType.Error);
                throw;
            }
        }

        public Task NotifyModality(String data, String id, String key = null, String modality = null, string procedure = null)
        {
            return NotifyModalityAsync(data, id, key, modality, procedure);
        }

        /// <summary>
        /// In production the hub receives id, key, modality and data, with no procedure; the
        /// non-production path also passes procedure. Null strings become empty strings.
        /// </summary>
        async private Task NotifyModalityAsync(String data, String id, String key = null, String modality = null, string procedure = null)
        {
            try
            {
                if (_hubConnectionProxy.State.ToString().ToLower() != "connected")
                {
                    await Join(id);
                }

                if (_hubConnectionProxy.ProductionMode)
                {
                    await _hub.Invoke("NotifyModality", id, key == null ? String.Empty : key, modality == null ? String.Empty : modality, data);
                }
                else
                {
                    _hubConnectionProxy.NotifyModality(id, key == null ? String.Empty : key, modality == null ? String.Empty : modality, procedure == null ? String.Empty : procedure, data);
                }
            }
            catch (Exception ex)
            {
                _eventLogger.WriteEntry("ERROR in Dravonor.Synapse.Messaging.SignalRMessageHubProxy.Notify: " + ex.ToString(), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Registration errors are logged and swallowed, so StartHubAsync goes on to Start even if
        /// handlers were not registered.
        /// </summary>
        private void ListenToServer()
        {
            try
            {
                if (_hubConnectionProxy.ProductionMode)
                {
                    _hub.On("OnJoin", RaiseOnJoin);
                    _hub.On("OnUnJoin", RaiseOnUnJoin);
                    // OnNotify carries key and data; OnNotifyModality carries key, data and
                    // modality, matching the two RaiseReceiveMessage overloads.
                    _hub.On<string, string>("OnNotify", RaiseReceiveMessage);
                    _hub.On<string, string, string>("OnNotifyModality", RaiseReceiveMessage);
                }
                else
                {
                    _hubConnectionProxy.On("OnJoin", RaiseOnJoin);
                    _hubConnectionProxy.On("OnUnJoin", RaiseOnUnJoin);
                    // The casts choose which RaiseReceiveMessage overload each callback is bound
                    // to.
                    _hubConnectionProxy.On("OnNotify", (Action<string, string>)RaiseReceiveMessage);
                    _hubConnectionProxy.On("OnNotifyModality", (Action<string, string, string>)RaiseReceiveMessage);
                }
            }
            catch (Exception ex)
            {
                _eventLogger.WriteEntry("ERROR in Dravonor.Synapse.Messaging.SignalRMessageHubProxy.ListenToServer: " + ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Private; only JoinAsync subscribes, to learn when the server acknowledges a join.
        /// </summary>
        private event EventHandler Joined;
        private void RaiseOnJoin()
        {
            OnJoined();
        }

        protected virtual void OnJoined()
        {
            // Copying the delegate to a local keeps the null check and the call on the same
            // invocation list.
            EventHandler handler = Joined;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private event EventHandler UnJoined;
        private void RaiseOnUnJoin()
        {
            OnUnJoined();
        }

        protected virtual void OnUnJoined()
        {
            EventHandler handler = UnJoined;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        private void RaiseReceiveMessage(string key, string data)
        {
            var args = new MessageReceivedEventArgs();
            args.key = key;
            args.data = data;

            OnMessageReceived(args);
        }

        /// <summary>
        /// A message whose modality is null is dropped and never reaches MessageReceived.
        /// </summary>
        private void RaiseReceiveMessage(string key, string data, string modality)
        {
            if (modality != null)
            {
                var args = new MessageReceivedEventArgs();
                args.key = key;
                args.modality = modality;
                args.data = data;

                OnMessageReceived(args);
            }
        }

        protected virtual void OnMessageReceived(MessageReceivedEventArgs e)
        {
            EventHandler<MessageReceivedEventArgs> handler = MessageReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }

    }
}
