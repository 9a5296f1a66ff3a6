/*
 * Implements the message manager over a SignalR hub. NewMessageManager sets up the tracers and
 * stores the session id. InitializeAsync then sets the SSO URLs, registers IoC (self-hosted when a
 * host name and port are given), resolves the event logger, hub proxy and observer, starts the hub
 * and joins it with the session id; sending and listening work only after that. The static
 * signalRHubs bag holds hub definitions: a plain hub is added only when the bag is empty, while an
 * authenticated hub replaces whatever is there. The Request methods fill IoC-resolved message
 * objects and send them tagged with the session id.
 */
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Messaging.Interfaces;
using Dravonor.Synapse.Messaging.Objects;
using Dravonor.Synapse.Shared.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Messaging
{
    public class SignalRMessageManager : CommonMessageManager, ISignalRMessageManager
    {
        private ISignalRMessageHubProxy _proxyMessenger;
 
        private SignalRMessageManager(IMessageConsole messageConsole, string desktopSessionId = null)
        {
            this.messageConsole = messageConsole;
            // Runs on every construction, so each new manager replaces the shared tracers.
            MessageTracerInitializer.Initialise();
            // A null id overrides the base default of string.Empty.
            DesktopSessionID = desktopSessionId;
        }

        public override event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        public static SignalRMessageManager NewMessageManager(IMessageConsole messageConsole, string desktopSessionId)
        {
            return new SignalRMessageManager(messageConsole, desktopSessionId);
        }

        private void ConnectionStateChangedImpl(object sender, ConnectionStateChangedEventArgs e)
        {
        }

        /// <summary>
        /// A call with only a url binds to this overload rather than the three-parameter one,
        /// because C# prefers the candidate that needs no omitted optional arguments.
        /// </summary>
        public static void AddSignalRHub(string url)
        {
            // Don't add the Hub again if it is already there
            if (signalRHubs.Count > 0)
            {
                return;
            }
            else
            {
                signalRHubs.Add(new SignalR() { Authenticate = false, Name = "MessageHub", Url = url });
            }
        }

        public static void AddSignalRHub(string url, IDictionary<string, string> headers = null, string queryStrings = null)
        {
            // This Hub that requires authentication will replace the existing Hub without it
            if (signalRHubs.Count > 0)
            {
                // Clears every existing entry, so the bag ends up holding just the authenticated
                // hub.
                ResetSignalRHub();
            }
            signalRHubs.Add(new SignalR() { Authenticate = true, Name = "MessageHubAuth", Url = url, Headers = headers, QueryStrings = queryStrings });
        }

        public void RefreshHeaders(IDictionary<string, string> headers)
        {
            // Needs InitializeAsync to have assigned _proxyMessenger first.
            _proxyMessenger.RefreshHeaders(headers);
        }

        public static void ResetSignalRHub()
        {
            // Drains the bag by taking items one at a time until it reports empty.
            while(!signalRHubs.IsEmpty)
            {
                SignalR item;
                signalRHubs.TryTake(out item);
            }
        }

         public async Task InitializeAsync(string SsoUrlHttp = "", string SsoUrlHttps = "", string originUrl = "", string localHostServerName = "", int localHostPortNumber = 0, bool useLocalHttps = false)
        {
            // Static SSO URLs set here are the ones AuthorizeAuthBearerAttribute reads when
            // constructed, so attributes created after this call see these values.
            SsoUrls.Http = SsoUrlHttp;
            SsoUrls.Https = SsoUrlHttps;
            // Self-hosting needs both a non-empty name and a non-zero port: ("localhost", 0) takes
            // the plain Register path.
            if (!String.IsNullOrEmpty(localHostServerName) && localHostPortNumber != 0)
            {
                IoC.RegisterSelfHosted(localHostServerName, localHostPortNumber, useLocalHttps, originUrl, this.messageConsole);
            }
            else
            {
                IoC.Register(this.messageConsole);
            }

            _eventLogger = IoC.GetInstance<IEventLogger>();
            // The result is ignored; if the source is missing, later WriteEntry calls just return
            // false.
            _eventLogger.DiscoverEventSource();

            _proxyMessenger = IoC.GetInstance<ISignalRMessageHubProxy>();
            // The same object serves both fields: the base class sends through _messenger, and
            // hub-specific calls use _proxyMessenger.
            _messenger = _proxyMessenger;
            // Subscribed before StartHub, so state changes during startup are forwarded.
            _messenger.ConnectionStateChanged += OnHubProxyConnectionStateChanged;
            await _proxyMessenger.StartHub();

            // The observer is resolved only after the hub has started; Listen returns false until
            // this point.
            _observer = IoC.GetInstance<IObserver>();
            await _proxyMessenger.Join(this.DesktopSessionID);

            this.ConnectionStateChanged += ConnectionStateChangedImpl;

            // Logged only if every preceding step completed; a failure in StartHub or Join
            // propagates before reaching here.
            _eventLogger.WriteEntry("Connected to Local SignalR MessageHub successfully", EventLogEntryType.Information);
        }

        private void OnHubProxyConnectionStateChanged(object sender, ConnectionStateChangedEventArgs e)
        {
            // Nothing is raised if no one has subscribed yet, because the manager's own no-op
            // handler is attached only at the end of InitializeAsync.
            this.ConnectionStateChanged?.Invoke(this, e);
        }

        public string ServerName
        {
            get
            {
                // Tests _messenger but reads _proxyMessenger. InitializeAsync sets both together,
                // and Dispose clears only _messenger, so a disposed manager reports an empty name.
                if (_messenger == null)
                {
                    return string.Empty;
                }

                return _proxyMessenger.ServerName;
            }
        }

        protected override void Dispose(bool disposing)
        {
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

                // The disposing branch has already cleared _messenger, so this block runs only on
                // the finalizer path (disposing false) with a messenger still present.
                if (_messenger != null)
                {
                    _proxyMessenger.UnJoin(this.DesktopSessionID);
                    _proxyMessenger.StopHub();
                }

                // Drops the process-wide tracers, which also ends tracing for any other manager in
                // the process.
                MessageTracerInitializer.Dispose();
                this.ConnectionStateChanged -= ConnectionStateChangedImpl;
                _disposed = true;
            }

            base.Dispose(disposing);
        }

        public Task RequestUpdateSeriesPreview(string studyInstUid, string seriesInstUid, string sopInstUid = null, string accessionNum = null)
        {
            return this.RequestUpdateSeriesPreviewAsync(studyInstUid, seriesInstUid, sopInstUid, accessionNum);            
        }

        private async Task RequestUpdateSeriesPreviewAsync(string studyInstUid, string seriesInstUid, string sopInstUid = null, string accessionNum = null)
        {
            // The message object comes from IoC, is filled in, and then sends itself with the
            // session id.
            var message = IoC.GetInstance<IRequestUpdateSeriesPreview>();
            message.StudyInstUid = studyInstUid;
            message.SeriesInstUid = seriesInstUid;
            message.SopInstUid = sopInstUid;
            message.AccessionNum = accessionNum;
            await message.SendMessage(this.DesktopSessionID);
        }

        public Task<DisplayState> RequestSaveDisplayState(string studyInstUid = null, string category = null, string index = null, string name = null, string uid = null)
        {
            return RequestSaveDisplayStateAsync(studyInstUid, category, index, name, uid);
        }

        private async Task<DisplayState> RequestSaveDisplayStateAsync(string studyInstUid = null, string category = null, string index = null, string name = null, string uid = null)
        {
            var message = IoC.GetInstance<IRequestSaveDisplayState>();
            message.StudyInstUid = studyInstUid;
            message.Category = category;
            message.Index = index;
            message.Name = name;
            message.Uid = uid;
            // The returned DisplayState is whatever the message's SendMessage produces.
            return await message.SendMessage(this.DesktopSessionID);
        }

        public Task RequestRestoreDisplayState(string gspsId)
        {
            return RequestRestoreDisplayStateAsync(gspsId);
        }

        private async Task RequestRestoreDisplayStateAsync(string gspsId)
        {
            var message = IoC.GetInstance<IRequestRestoreDisplayState>();
            message.GspsId = gspsId;
            await message.SendMessage(this.DesktopSessionID);
        }

        /// <summary>
        /// Static, so hub definitions are shared by every manager in the process and by the static
        /// AddSignalRHub and ResetSignalRHub methods.
        /// </summary>
        internal static ConcurrentBag<SignalR> signalRHubs = new ConcurrentBag<SignalR>();
    }
}
