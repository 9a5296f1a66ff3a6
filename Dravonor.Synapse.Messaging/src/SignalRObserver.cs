/*
 * An Observer that takes incoming messages and connection-state changes from an
 * ISignalRMessageHubProxy and ties the proxy's lifetime to its own, handing its event logger to
 * the base class and keeping it locally.
 */
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Messaging.Interfaces;
using Dravonor.Synapse.Messaging.Objects;

namespace Dravonor.Synapse.Messaging
{
    public class SignalRObserver : Observer
    {
        private ISignalRMessageHubProxy _hubProxy;

        public SignalRObserver(ISignalRMessageHubProxy hubProxy, IEventLogger eventLogger) : base(eventLogger)
        {
            _hubProxy = hubProxy;
            _eventLogger = eventLogger;
            _hubProxy.MessageReceived += Observer.MessageReceived;
            _hubProxy.ConnectionStateChanged += OnHubProxyConnectionStateChanged;
        }

        /// <summary>
        /// On the disposing path the hub proxy is disposed and set to null, so StopHub runs only
        /// when disposing is false. The _disposed flag makes repeat calls skip to base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _hubProxy.Dispose();
                    _hubProxy = null;
                }

                if (_hubProxy != null)
                {
                    _hubProxy.StopHub();
                }

                _disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
