using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Dravonor.Synapse.Messaging.Interfaces;
using Dravonor.Synapse.Messaging.Objects;
using Newtonsoft.Json;

namespace Dravonor.Synapse.Messaging.Defaults
{
    /// <summary>
    /// Send RESTORE_DISPLAY_STATE to Synapse and wait for the RESTORE_DISPLAY_STATE_ACK
    /// carrying the same GspsId.
    /// </summary>
    public class RequestRestoreDisplayState : Base, IRequestRestoreDisplayState
    {
        /// <summary>
        /// Request body: only GspsId is serialized.
        /// </summary>
        private class RestoreDisplayState
        {
            public string GspsId { get; set; }
        }

        private ISignalRMessageHubProxy _hubProxy;

        private IObserver _observer;

        private IEventLogger _eventLogger;

        private bool _disposed;

        private string _gspsId;

        private string _key = "RESTORE_DISPLAY_STATE";
        private string _keyAck = "RESTORE_DISPLAY_STATE_ACK";

        /// <summary>
        /// SignalR HubProxy to communicate with Synapse and call RequestRestoreDisplayState Method
        /// </summary>
        /// <param name="hubProxy">An instance of ISignalRMessageHubProxy which connected with Synapse</param>
        /// <param name="observer">An instance of IObserver to use to stop callback</param>
        /// <param name="eventLogger">An instance of IEventLogger to log errors</param>
        public RequestRestoreDisplayState(ISignalRMessageHubProxy hubProxy, IObserver observer, IEventLogger eventLogger)
        {
            _hubProxy = hubProxy;
            _observer = observer;
            _eventLogger = eventLogger;
        }

        /// <summary>
        /// Specifies the SopInstanceUid of the image for restoring the GSPS
        /// </summary>
        public string GspsId { set { _gspsId = value; } }

        #region IDisposable

        /// <summary>
        /// Dispose of unmanaged resource
        /// </summary>
        /// <param name="disposing">true when managed resource may be disposed, false otherwise</param>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // _observer and _eventLogger are not disposed here.
                    _hubProxy.Dispose();
                    _hubProxy = null;
                }
                _disposed = true;
            }
            base.Dispose(disposing);
        }

        #endregion IDisposable

        /// <summary>
        /// Send a message to Synapse to request the restoration of display state
        /// </summary>
        /// <param name="id">Unique id to identify this message; id is not automatically generated</param>
        /// <returns>Task</returns>
        public async Task SendMessage(string id)
        {
            Task<DisplayState> ackTask;
            TaskCompletionSource<DisplayState> tcs;

            try
            {
                tcs = new TaskCompletionSource<DisplayState>();
                ackTask = tcs.Task;

                // The callback ignores acknowledgements for other GspsIds and any that arrive
                // after the task has completed, so only the first match settles it.
                Action<string> callback = (string ack) =>
                {
                    if (!ackTask.IsCompleted)
                    {
                        // A null deserialization result would throw here, on the observer's thread
                        // rather than in SendMessage.
                        DisplayState displayState = Newtonsoft.Json.JsonConvert.DeserializeObject<DisplayState>(ack);
                        if(displayState.GspsId == _gspsId)
                        {
                            // Convert.ToBoolean throws when Success is not "True" or "False", and
                            // a null Success counts as false.
                            if (!Convert.ToBoolean(displayState.Success))
                            {
                                tcs.SetException(new Exception(displayState.ErrorMessage));
                            }
                            else
                            {
                                tcs.SetResult(displayState);
                            }
                        }
                    }
                };

                // The listener is registered before the request goes out, so a fast
                // acknowledgement is not missed.
                _observer.Listen(id, callback, new System.Collections.Generic.HashSet<string> { _keyAck });

                var restoreDisplayState = new RestoreDisplayState
                {
                    GspsId = _gspsId
                };

                var restoreDisplayStateTask = _hubProxy.Notify(Newtonsoft.Json.JsonConvert.SerializeObject(restoreDisplayState), id, _key);

                // There is no timeout, so this waits for as long as no matching acknowledgement
                // arrives.
                await Task.WhenAll(restoreDisplayStateTask, ackTask);

                // UnListen is skipped when the wait throws, such as on an error acknowledgement,
                // so the listener stays registered.
                _observer.UnListen(id, callback, _keyAck);
            }
            catch (Exception e)
            {
                _eventLogger.WriteEntry(@"ERROR inDravonor.Synapse.Messaging.Defaults.RequestRestoreDisplayState: " + e.ToString(), EventLogEntryType.Error);
                throw;
            }
        }
    }
}
