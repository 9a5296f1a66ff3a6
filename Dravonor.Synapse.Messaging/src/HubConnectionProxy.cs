/*
 * Wraps a SignalR client HubConnection. Setting ConnectionUrl creates the connection, so
 * Authenticate and ConnectionQueryString must be set first, and CreateHubProxy, Start and Stop
 * only afterwards. State changes from the connection are re-raised as ConnectionStateChanged, with
 * the SignalR states cast to the plugin ConnectionState type. Join, UnJoin, Notify, NotifyModality
 * and the On overloads have empty bodies.
 */
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Messaging.Interfaces;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Http;
using Microsoft.AspNet.SignalR.Client.Transports;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Messaging
{
    public class HubConnectionProxy : Base, IHubConnectionProxy, IDisposable
    {
        private HubConnection _hubConnection;
        private bool _disposed = false;

        public HubConnectionProxy()
        {
            // ServicePointManager is process-wide, so constructing any proxy sets TLS 1.0, 1.1 and
            // 1.2 for all HTTP traffic in the AppDomain.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            // With this no-op handler attached, ConnectionStateChanged has a subscriber from
            // construction until Dispose.
            this.ConnectionStateChanged += ConnectionStateChangedImpl;
        }

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_hubConnection != null)
                    {
                        _hubConnection.Dispose();
                        _hubConnection = null;
                    }
                }
                // Sits outside the disposing branch, so it runs on both the explicit and the
                // finalizer path.
                this.ConnectionStateChanged -= ConnectionStateChangedImpl;
                _disposed = true;
            }

            base.Dispose(disposing);
        }

        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        public bool Authenticate { get; set; }

        public string ConnectionQueryString { get; set; }

        public string ConnectionUrl
        {
            set
            {
                // Four cases: Authenticate with a query string gives a connection with that query;
                // neither gives a plain connection; Authenticate without a query string throws; a
                // query string without Authenticate throws. Each successful set replaces
                // _hubConnection.
                if (Authenticate && !String.IsNullOrEmpty(ConnectionQueryString))
                {
                    _hubConnection = new HubConnection(value, ConnectionQueryString);
                }
                else if (!Authenticate && String.IsNullOrEmpty(ConnectionQueryString))
                {
                    _hubConnection = new HubConnection(value);
                }
                else if (Authenticate)
                {
                    throw new Exception("Authenticate is specified but no connection query string wis set");
                }
                else
                {
                    throw new Exception("Query String is set but Authenticate is not");
                }

                // The transport connect timeout is four seconds.
                _hubConnection.TransportConnectTimeout = new TimeSpan(0, 0, 4);
                _hubConnection.StateChanged += OnHubConnectionStateChanged;
            }
        }

        private void ConnectionStateChangedImpl(object sender, ConnectionStateChangedEventArgs e)
        {
            //No implementation as this is just used as to call Unsubscribe in the Dispose method
        }

        private void OnHubConnectionStateChanged(StateChange obj)
        {
            var handler = this.ConnectionStateChanged;
            if (handler != null)
            {
                // States are cast by their underlying integer values, so both enums must keep
                // matching numbering.
                handler(this, new ConnectionStateChangedEventArgs((Agent.PlugIn.Models.ConnectionState)obj.OldState, (Agent.PlugIn.Models.ConnectionState)obj.NewState));
            }
        }

        public IDictionary<string, string> Headers
        {
            get
            {
                // Null until ConnectionUrl has been set.
                if (this._hubConnection == null)
                {
                    return null;
                }

                return this._hubConnection.Headers;
            }
        }

        public string State
        {
            get
            {
                if (this._hubConnection == null)
                {
                    return "disconnected";
                }

                // For example, Connected becomes "connected". With no connection the getter
                // reports "disconnected".
                return this._hubConnection.State.ToString().ToLower();
            }
        }

        public IHubProxy CreateHubProxy(string hubname)
        {
            // Requires ConnectionUrl to have been set, since _hubConnection is created there.
            return _hubConnection.CreateHubProxy(hubname);
        }

        public Task Start()
        {
            return this.StartAsync();
        }

        private async Task StartAsync()
        {
            DefaultHttpClient client = new DefaultHttpClient();

            if (Authenticate)
            {
                // Authenticated connections use AutoTransport, trying WebSockets, then server-sent
                // events, then long polling, all sharing one DefaultHttpClient; unauthenticated
                // ones use the client's default transport choice.
                await _hubConnection.Start(new AutoTransport(client, new IClientTransport[3] { new WebSocketTransport(client), new ServerSentEventsTransport(client), new LongPollingTransport(client) }));
            }
            else
            {
                await _hubConnection.Start();
            }
        }

        public bool Stop()
        {
            // Returns true whatever state the connection was in.
            _hubConnection.Stop();

            return true;
        }

        public bool ProductionMode
        {
            get { return true; }
        }

        public void Join(string id)
        { }

        public void UnJoin(string id)
        { }

        public void Notify(string id, string key, string data)
        { }

        public void NotifyModality(string id, string key, string data, string modality, string procedure)
        { }

        public void On(string eventName, Action callback)
        { }

        public void On(string eventName, Action<string, string > callback)
        { }

        public void On(string eventName, Action<string, string, string > callback)
        { }
    }
}
