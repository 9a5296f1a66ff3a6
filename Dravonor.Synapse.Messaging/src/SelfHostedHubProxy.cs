/*
 * Hosts a SignalR server in-process over OWIN and exposes it through ISignalRMessageHubProxy.
 * StartHub builds the URL from the static UseHttps, LocalHostServerName and PortNumber, so these
 * must be set before it runs, and starts WebApp with Startup; StopHub and Dispose dispose that
 * server. Notify and NotifyModality push to a group through the hub context. Join and UnJoin only
 * edit MessageHubAuth.JoinedIds, which decides whether client notifications come back through
 * OnMessageReceived as MessageReceived events.
 */
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Messaging.Interfaces;
using Dravonor.Synapse.Messaging.Objects;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Hosting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Messaging
{
    public class SelfHostedHubProxy : Base, ISignalRMessageHubProxy
    {
        /// <summary>
        /// Defines an IEventLogger to write to the log
        /// </summary>
        private IEventLogger eventLogger;

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        /// <summary>
        /// Port number. Default is 8080.
        /// </summary>
        public static int PortNumber { get; set; }
        public static bool UseHttps { get; set; }
        public string ServerName { get { return LocalHostServerName; } }
        public static string LocalHostServerName { get; set; }
        public static string OriginUrl { get; set; }
        private IDisposable SignalR;
        private IHubContext Hub;

        private void ConnectionStateChangedImpl(object sender, ConnectionStateChangedEventArgs e)
        {
            //Ignore
        }

        public SelfHostedHubProxy(IEventLogger eventLogger)
        {
            this.eventLogger = eventLogger;
            // PortNumber is static, so this default of 8080 also carries over to every later
            // instance.
            if (PortNumber == 0)
            {
                PortNumber = 8080;
            }
            // The hub context lets this class call clients from outside a hub invocation.
            Hub = GlobalHost.ConnectionManager.GetHubContext<MessageHubAuth>();
            // Subscribed here and removed again in Dispose.
            ConnectionStateChanged += ConnectionStateChangedImpl;
        }
        public Task Join(string id)
        {
            return Task.Run(() =>
            {
                // Join also copies UseHttps into the attribute's static PreferHttps flag.
                AuthorizeAuthBearerAttribute.PreferHttps = UseHttps;
                MessageHubAuth.JoinedIds.Add(id);
            });
        }

        /// <summary>
        /// Argument order is data, id, key, unlike the hub's Notify. No connection is excluded, so
        /// every member of the group receives it.
        /// </summary>
        public Task Notify(string data, string id, string key = null)
        {
            return Task.Run(() =>
            {
                Hub.Clients.Group(id).OnNotify(key, data);
            });
        }
        // Note. This is needed because the client only allows a specific group to receive data when its state changed.
        // system define modality below as a group e.g. OB, US, SR etc.
        // client implementation refer to SelfHostedHubClient
        public Task NotifyModality(string data, string id, string key, string modality = null, string procedure = null)
        {
            return Task.Run(() =>
            {
                Hub.Clients.Group(id).OnNotifyModality(key, data, modality, procedure);
            });
        }

        public void RefreshHeaders(IDictionary<string, string> headers)
        {
            //Nothing to do
        }

        public Task StartHub()
        {
            //Firstly, invoke connecting event
            ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(ConnectionState.Disconnected, ConnectionState.Connecting));
            string url = string.Format("{0}://{1}:{2}/", (UseHttps ? "https" : "http"), ServerName, PortNumber);
            try
            {
                // WebApp.Start throws synchronously, so the failure is logged, reported as
                // Connecting to Disconnected, and rethrown from StartHub itself rather than
                // through a task.
                SignalR = WebApp.Start<Startup>(url);
                // Connected is raised on a thread-pool task only after the server has started.
                return Task.Run(() =>
                {
                    ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(ConnectionState.Connecting, ConnectionState.Connected));
                });
            }
            catch (Exception e)
            {
                eventLogger.WriteEntry(string.Format("Failed to start local SignalR with \"{0}\".\n{1}", url, e), EventLogEntryType.Error);
                ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(ConnectionState.Connecting, ConnectionState.Disconnected));
                throw;
            }
        }
        public bool StopHub()
        {
            if (this.SignalR != null)
            {
                this.SignalR.Dispose();
            }
            // Returns true whether or not a server was running.
            return true;
        }

        public Task UnJoin(string id)
        {
            return Task.Run(() =>
            {
                MessageHubAuth.JoinedIds.Remove(id);
            });
        }
        /// <summary>
        /// Called by MessageHubAuth to raise MessageReceived for ids in JoinedIds.
        /// </summary>
        public void OnMessageReceived(MessageReceivedEventArgs e)
        {
            MessageReceived?.Invoke(this, e);
        }

        protected override void Dispose(bool disposing)
        {
            // Stops the server whatever the disposing flag says.
            StopHub();
            ConnectionStateChanged -= ConnectionStateChangedImpl;
        }
    }
}
